using System;

namespace GalneLor.Common.Tools
{
    /// <summary>
    /// Conversions for the REST API, which sends times as milliseconds since 1970-01-01 UTC.
    /// </summary>
    public static class DateTimeTools
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A local time is converted to UTC first; any other is taken as UTC.
        /// </summary>
        public static long DateTimeToEpochMilliseconds(DateTime date)
        {
            if (date.Kind == DateTimeKind.Local)
                date = date.ToUniversalTime();
            return (date.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Null stays null; the result is in UTC.
        /// </summary>
        public static DateTime? EpochMillisecondsToDateTime(long? milliseconds)
        {
            if (milliseconds == null)
                return null;
            return Epoch.AddMilliseconds((long)milliseconds);
        }
    }
}
