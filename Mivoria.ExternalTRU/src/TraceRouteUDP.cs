/*
 * Wraps a native shared library: the static constructor calls its init routine, then main_func
 * cleans the caller's arguments, puts the executable path in argv[0] and calls the native entry
 * point with a timeout. On success the native output buffer becomes a string, and the result pairs
 * that string with a flag taken from the native exited value.
 */
using System;
using System.Runtime.InteropServices;
namespace Mivoria.ExternalTRU
{
    public class TraceRouteUDP
    {
        const string TraceRouteUdpLibrary = "libTraceRouteUdp.so";

        [DllImport(TraceRouteUdpLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int init_tru();

        [DllImport(TraceRouteUdpLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int main_function([In, MarshalAs(UnmanagedType.I4)] int argc, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)] string[] argv, [In, MarshalAs(UnmanagedType.I4)] int timeout, [In, Out, MarshalAs(UnmanagedType.U4)] ref uint length, [In, Out] ref IntPtr byteArray, [In, Out, MarshalAs(UnmanagedType.I4)] ref int exited);

        /// <summary>
        /// Runs once, before the first call to main_func, so the library is initialised before
        /// main_function is used.
        /// </summary>
        static TraceRouteUDP()
        {
            init_tru();
        }

        public static Tuple<string, bool> main_func(string[] argv, int timeout)
        {
            IntPtr outputBuffer = IntPtr.Zero;
            string programName = Environment.GetCommandLineArgs()[0]; // name of executable
            string output = string.Empty;
            // Starts nonzero so that if anything throws before the native call, the finally block
            // skips releasing the buffer.
            int retval = -4;
            int exited = 0;

            try
            {
                int len = 1 + argv.Length; // adding the program name
                string[] args = new string[len];

                int nextIndex = 1;
                for (int idx = 1; idx < len; idx++)
                {
                    // Removes every double quote, so an argument made only of quotes becomes empty
                    // and is skipped without taking a slot.
                    string argument = argv[idx - 1].Replace("\"", string.Empty);
                    if (argument == string.Empty)
                    {
                        continue;
                    }
                    else
                    {
                        args[nextIndex++] = argument;
                    }
                }
                // Slot 0 is left free by the loop, which starts at 1, and is filled here.
                args[0] = programName;
                // This trims unused slots. For example, three inputs with one empty give len 4 and
                // nextIndex 3, so the array shrinks to 3 entries.
                Array.Resize(ref args, nextIndex);
                uint length = 0;
                // argc is nextIndex, the count after empty arguments are dropped. SizeParamIndex 0
                // makes the marshaller size argv from it, so the two must match.
                retval = main_function(nextIndex, args, timeout, ref length, ref outputBuffer, ref exited);
                if (retval == 0)
                {
                    // The buffer is read as a null-terminated ANSI string and the returned length
                    // is not used; on a nonzero result output stays empty.
                    output = Marshal.PtrToStringAnsi(outputBuffer);
                }
            }
            finally
            {
                // Releases the buffer only when the native call reported success, matching the
                // sentinel above.
                if (retval == 0)
                {
                    Marshal.FreeHGlobal(outputBuffer);
                }
            }
            // Any nonzero exited value becomes true.
            return Tuple.Create(output, exited != 0);
        }
    }
}
