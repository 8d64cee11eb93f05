using System;
using System.Globalization;
using System.IO;
using GalneLor.Common;
using GalneLor.Common.Tools;

namespace GalneLor.WebCommunication
{
    /// <summary>
    /// Formats the server uses: RFC 1123 ("GMT") for modification times, ISO 8601 for creation
    /// dates. Times are UTC; one of unspecified kind is taken as UTC.
    /// </summary>
    public static class DavConverHelper
    {
        private const string ISO_FORMAT = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public static DateTime GetDateTimeFromGMT(string value)
        {
            return DateTime.ParseExact(value.Trim(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public static DateTime GetDateTimeFromISO(string value)
        {
            return DateTime.Parse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public static string GetGMTStringFromDateTime(DateTime date)
        {
            return ToUniversal(date).ToString("r", CultureInfo.InvariantCulture);
        }

        public static string GetISOStringFromDateTime(DateTime date)
        {
            return ToUniversal(date).ToString(ISO_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The local path of a server url below the connection's folder (start path and the
        /// connection's path extension), e.g. root "https://host/probdav", start path "c:\Sync"
        /// and no extension give "c:\Sync\docs\a.txt" for "https://host/probdav/docs/a.txt".
        /// </summary>
        public static string GetFileNameFromUrl(ConnectionInfo connInfo, string url)
        {
            return new OfflinePathConverter(Path.Combine(connInfo.startPath, connInfo.GetPathExtension()), connInfo.rootUrl).GetPathFromUrl(url);
        }

        private static DateTime ToUniversal(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }
    }
}
