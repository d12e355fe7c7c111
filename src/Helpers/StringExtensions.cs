/*
 * Adds small string helpers: tag stripping, slash trimming, lenient int parsing, null-tolerant
 * conversion, truncation and case-insensitive search.
 */
using System;
using System.Text.RegularExpressions;

namespace synchronizer.Helpers
{
    public static class StringExtensions
    {
        public static string StripHtmlTags(this string text)
        {
            // The lazy +? ends each match at the first '>'. The (.|\n) part lets a tag span lines,
            // so "<b>hi</b>" becomes "hi".
            var re = new Regex("<(.|\\n)+?>");
            return re.Replace(text, "");
        }

        public static string TrimEndingSlash(this string text)
        {
            // Null passes through, and every trailing slash goes: "a//" becomes "a".
            return text?.TrimEnd('/');
        }

        public static int? ToNullableInt32(this string s)
        {
            // Null, empty or non-numeric input yields null instead of throwing.
            if (int.TryParse(s, out var toReturn))
                return toReturn;
            return null;
        }

        public static string NullableToString(this object item)
        {
            return item != null ? item.ToString() : "";
        }

        public static string Truncate(this string value, int maxLength)
        {
            // Null or empty input returns "", never null. A negative maxLength makes Substring
            // throw.
            if (String.IsNullOrEmpty(value)) return ("");
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static bool IsNull(this string text)
        {
            return text == null;
        }

        public static bool IsNotNull(this string text)
        {
            return text != null;
        }

        public static bool ContainsIgnoreCase(this string source, string toCheck)
        {
            // Returns false if either argument is null. An empty toCheck matches at index 0, so it
            // returns true.
            return source != null && toCheck != null &&
                   source.IndexOf(toCheck, System.StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static string ToLowerSafe(this string s)
        {
            // ToLower uses the current culture.
            return s?.ToLower();
        }
    }
}
