using System;
using System.Linq;

namespace GalneLorWebDav
{
    public static class HttpBase
    {
        /// <summary>
        /// Escapes each path segment of an unescaped url, so names with spaces, '#', '%' or other
        /// reserved characters reach the server as they are; scheme and host stay unchanged.
        /// </summary>
        public static string EncodeUri(string url)
        {
            int scheme = url.IndexOf("://", StringComparison.Ordinal);
            int pathStart = scheme < 0 ? 0 : url.IndexOf('/', scheme + 3);
            if (pathStart < 0)
                return url;
            return url.Substring(0, pathStart) + String.Join("/", url.Substring(pathStart).Split('/').Select(Uri.EscapeDataString));
        }
    }
}
