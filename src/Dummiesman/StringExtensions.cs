/*
 * Tabs become spaces, then double spaces are halved repeatedly until none remain, and the ends are
 * trimmed.
 */
using System;

namespace Dummiesman
{
    public static class StringExtensions
    {
        public static string Clean(this string str)
        {
            string r = str.Replace('\t',' ');

            while (r.Contains("  "))
                r = r.Replace("  ", " ");

            return r.Trim();
        }
    }
}
