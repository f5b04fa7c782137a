using System;
using System.Runtime.InteropServices;
namespace Mivoria.ExternalTRU
{
    public class TraceRouteUDP
    {
        const string m_TRU = "libTraceRouteUdp.so";

        [DllImport(m_TRU, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int init_tru();

        [DllImport(m_TRU, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int main_function([In, MarshalAs(UnmanagedType.I4)] int argc, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)] string[] argv, [In, MarshalAs(UnmanagedType.I4)] int timeout, [In, Out, MarshalAs(UnmanagedType.U4)] ref uint length, [In, Out] ref IntPtr byteArray, [In, Out, MarshalAs(UnmanagedType.I4)] ref int exited);

        static TraceRouteUDP()
        {
            // The static constructor runs this once, before the first call to main_func.
            init_tru();
        }

        public static Tuple<string, bool> main_func(string[] argv, int timeout)
        {
            IntPtr out_string = IntPtr.Zero;
            string program_name = Environment.GetCommandLineArgs()[0]; // name of executable
            string in_string = string.Empty;
            int retval = -4;
            int exited = 0;

            try
            {
                int len = 1 + argv.Length; // adding the program_name
                string[] args = new string[len];

                int nxtidx = 1;
                for (int idx = 1; idx < len; idx++)
                {
                    // Quotes are stripped, and an argument left empty is skipped, so an input of
                    // "\"\"" never reaches the library.
                    string modInput = argv[idx - 1].Replace("\"", string.Empty);
                    if (modInput == string.Empty)
                    {
                        continue;
                    }
                    else
                    {
                        args[nxtidx++] = modInput;
                    }
                }
                args[0] = program_name;
                // This trims unused slots. For example, three inputs with one empty give len 4 and
                // nxtidx 3, so the array shrinks to 3 entries.
                Array.Resize<string>(ref args, nxtidx);
                uint ln = 0;
                // argc is nxtidx, the count after empty arguments are dropped. SizeParamIndex 0
                // makes the marshaller size argv from it, so the two must match.
                retval = main_function(nxtidx, args, timeout, ref ln, ref out_string, ref exited);
                if (retval == 0)
                {
                    in_string = Marshal.PtrToStringAnsi(out_string);
                }
            }
            finally
            {
                // retval starts at -4, so an exception thrown before the native call skips
                // freeing.
                if (retval == 0)
                {
                    Marshal.FreeHGlobal(out_string);
                }
            }
            // If the call did not return 0, the text stays empty.
            return Tuple.Create(in_string, exited != 0);
        }
    }
}
