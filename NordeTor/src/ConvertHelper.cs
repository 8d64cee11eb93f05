using System;

namespace NordeTor
{
    /// <summary>
    /// Dates as the driver's FILETIMEs (UTC, 100 ns since 1601).
    /// </summary>
    static class ConvertHelper
    {
        /// <summary>
        /// The UTC time of a FILETIME, or defaultValue when it is out of range.
        /// </summary>
        public static DateTime FromFileTime(long fileTime, DateTime defaultValue)
        {
            try
            {
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The FILETIME of a date (unspecified counts as UTC); 0 for dates before 1601.
        /// </summary>
        public static long ToFileTime(DateTime date)
        {
            if (date.Kind == DateTimeKind.Unspecified)
                date = DateTime.SpecifyKind(date, DateTimeKind.Utc);
            return date.ToUniversalTime().Year < 1601 ? 0 : date.ToFileTimeUtc();
        }
    }
}
