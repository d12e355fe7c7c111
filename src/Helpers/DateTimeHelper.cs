/*
 * Formats and parses dates at full tick precision with the invariant culture. It treats 1900-01-01
 * UTC as the SQL Compact default, meaning no date. Dates can be checked against that value, shown
 * blank when they equal it, and raised to it when earlier.
 */
using System;
using System.Globalization;

namespace synchronizer.Helpers
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Seven fraction digits keep every 100 ns tick. There is no kind specifier, so parsing the
        /// text back returns an Unspecified date.
        /// </summary>
        public const string FullPrecisionDateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        public const string InitialSyncDateFormat = "yyyy-MM-ddTHH:mmK";

        private static DateTime sqlCompactDefault = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromFullPrecisionString(string str)
        {
            return DateTime.ParseExact(str, FullPrecisionDateFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime GetSqlCompactDefault()
        {
            return sqlCompactDefault;
        }
    }

    public static class DateTimeExtensions
    {
        public static DateTime TruncateToSeconds(this DateTime date)
        {
            // Subtracts the sub-second remainder of the ticks and keeps Kind, so 12:30:45.6789
            // becomes 12:30:45.0000000.
            return new DateTime(date.Ticks - (date.Ticks % TimeSpan.TicksPerSecond), date.Kind);
        }

        public static string ToFullPrecisionString(this DateTime date)
        {
            return date.ToString(DateTimeUtils.FullPrecisionDateFormat, CultureInfo.InvariantCulture);
        }

        public static bool IsSqlCompactDefault(this DateTime date)
        {
            // An Unspecified date is converted as if it were local time. DateTime equality
            // compares only ticks.
            return DateTimeUtils.GetSqlCompactDefault() == date.ToUniversalTime();
        }

        public static string GetDateAsString(this DateTime date, string format)
        {
            // Non-default dates use the current culture, because no provider is passed.
            return !IsSqlCompactDefault(date) ? date.ToString(format) : "";
        }

        public static DateTime CeilToSqlMinimum(this DateTime date)
        {
            // The comparison uses ticks only and ignores Kind.
            return date < DateTimeUtils.GetSqlCompactDefault() ? DateTimeUtils.GetSqlCompactDefault() : date;
        }
    }
}
