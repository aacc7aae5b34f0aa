/*
 * String extension methods: truncation to a maximum length, and splitting into a trimmed list with
 * empty entries removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace DriveExportLIB
{
    public static class MyExtMethods
    {
        /// <summary>
        /// Returns null for null input and the string itself when it is short enough;
        /// "abcdef".Left(3) gives "abc".
        /// </summary>
        public static string Left(this string s, int len)
        {
            if (s == null)
                return null;
            
            if (s.Length <= len)
                return s;
            
            return s.Substring(0, len);
        }

        /// <summary>
        /// Never returns null: " a, ,b " split on ',' gives ["a","b"], and null or empty input
        /// gives an empty list.
        /// </summary>
        public static List<string> SplitTrimToList(this string s, char separator)
        {
            var ret = new List<string>();

            // Check for nulls.
            if (!string.IsNullOrEmpty(s))
            {
                // Split.
                ret = s.Trim()
                        .Split(separator)
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrEmpty(x))
                        .ToList();
            }

            return ret;
        }
    }
}
