/*
 * Formats each key-value pair of a string dictionary with one composite format and joins them with
 * no separator, so format "{0}={1};" over a=1 and b=2 gives "a=1;b=2;", and an empty dictionary
 * gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace MivoRia.Hawk.Agent.Service.Api.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>Joins string.Format(format, key, value) for each pair.</summary>
        public static string ItemsToString(this IDictionary<string, string> items, string format) =>
            string.Concat(items.Select(pair => string.Format(format, pair.Key, pair.Value)));
    }
}
