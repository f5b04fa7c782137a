/*
 * Searches an array for the first occurrence of a sub-sequence within an optional window and
 * returns both the match index and the elements that precede it from the window start.
 */
using System;
using System.Linq;

namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    /// <summary>
    /// Set of extensions to find a sequence within array.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// https://stackoverflow.com/questions/283456/byte-array-pattern-search
        /// </summary>
        public static Tuple<int, T[]> FindIndexOfSequence<T>(this T[] searchArray, T[] sequence, int startIdx = 0, int length = -1)
        {
            // Null inputs yield (-1, null) rather than throwing.
            if (searchArray == null || sequence == null)
            {
                return Tuple.Create(-1, (T[])null);
            }

            if (length == -1)
            {
                length = searchArray.Length;
            }
            var matchLength = sequence.Length;

            int index = startIdx;
            // This is the last start position where the whole sequence still fits; for example,
            // array length 10, startIdx 2, length -1 and a 3-element sequence give min(12, 10) - 3
            // = 7.
            int endIndex = Math.Min(startIdx + length, searchArray.Length) - matchLength;

            // Find the first potential match
            while ((index = Array.IndexOf(searchArray, sequence[0], index)) != -1 && index <= endIndex)
            {
                //Check if the sequence has been found
                if (new ArraySegment<T>(searchArray, index, matchLength).SequenceEqual(sequence))
                {
                    break;
                }
                // Step past a failed candidate so IndexOf does not find it again.
                index++;
            }
            if (index != -1 && index <= endIndex)
            {
                var searchSegment = new ArraySegment<T>(searchArray, startIdx, index - startIdx);
                return Tuple.Create(index, searchSegment.ToArray());
            }
            return Tuple.Create(-1, (T[])null);
        }
    }
}
