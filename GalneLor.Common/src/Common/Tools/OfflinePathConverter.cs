using System;
using System.Linq;
using System.IO;

namespace GalneLor.Common.Tools
{
    public class OfflinePathConverter
    {
        /// <summary>
        /// Stored with the caller's casing; AbsoluteToRelative compares case-sensitively while
        /// GetUrlFromPath ignores case, so both paths must use the same casing.
        /// </summary>
        public string OfflinePath { get; private set; }
        public string RootURL { get; private set; }

        /// <summary>
        /// Assumes OfflinePath is a drive-rooted path such as "D:\Sync", giving "D"; an empty
        /// OfflinePath throws here.
        /// </summary>
        public string DriveLetter { get { return this.OfflinePath.Substring(0, 1); } }

        public OfflinePathConverter(string offlinePath, string rootURL)
        {
            OfflinePath = offlinePath;
            RootURL = rootURL;
        }

        /// <summary>
        /// Only the local root changes; RootURL stays the same, so later conversions map the new
        /// folder to the same server address.
        /// </summary>
        public void UpdateOfflinePath(string newOfflinePath)
        {
            this.OfflinePath = newOfflinePath;
        }

        /// <summary>
        /// converts an absolute path to a path starting with "\"
        /// </summary>
        /// <param name="absolute">an absolute path on the path defined by the offlinepath</param>
        /// <returns>relative path from the offlinePath or null</returns>
        public String AbsoluteToRelative(String absolute)
        {
            String result = "";
            // Case-sensitive prefix test; "d:\sync\a" against OfflinePath "D:\Sync" returns null,
            // and so does the sibling "D:\Sync2\a".
            if (absolute.StartsWith(OfflinePath) && IsRootOrBelow(absolute))
            {
                // Replace removes every occurrence of OfflinePath, not just the leading one, so a
                // path that repeats the root text further on is shortened more than once.
                result = absolute.Replace(OfflinePath, "").Replace(Path.DirectorySeparatorChar, '\\');
            }
            else
                return null;
            // Makes sure the result always starts with a backslash whether or not OfflinePath ends
            // in one; "D:\Sync\" with "D:\Sync\a.txt" gives "a.txt", which becomes "\a.txt".
            if (!result.StartsWith("\\"))
            {
                result = "\\" + result;
            }
            return result;
        }

        /// <summary>
        /// True when the path, which starts with OfflinePath, is the root itself or goes on at a
        /// separator, not into a sibling whose name only begins the same.
        /// </summary>
        private bool IsRootOrBelow(string path)
        {
            string separators = "\\" + Path.DirectorySeparatorChar;
            return path.Length == OfflinePath.Length || OfflinePath.Length == 0
                || separators.IndexOf(OfflinePath[OfflinePath.Length - 1]) >= 0
                || separators.IndexOf(path[OfflinePath.Length]) >= 0;
        }

        /// <summary>
        /// opposite of AbsoluteToRelative
        /// </summary>
        /// <param name="rel"></param>
        /// <returns></returns>
        public String RelativeToAbsolute(String rel)
        {
            // The root itself comes back as OfflinePath unchanged, without a trailing separator
            // added by Path.Combine.
            if (rel.Equals("\\"))
            {
                return (OfflinePath);
            }
            // A leading backslash has to go because Path.Combine treats "\a.txt" as rooted and
            // would drop OfflinePath entirely.
            if (rel.StartsWith("\\"))
            {
                rel = rel.Substring( 1);
            }
            // Absolute paths use the platform's separator ("\" on Windows).
            return Path.Combine(OfflinePath, rel.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Converts an absolute Path to a URL
        /// </summary>
        /// <param name="path">the absolute path</param>
        /// <param name="replaceLastSlash">if the url shall end with trailing slash or not default true</param>
        /// <returns>url if path contained offlinePath,url without offlinePath or "" if error </returns>
        public String GetUrlFromPath( String path, bool replaceLastSlash = true)
        {
            String url = this.RootURL;
            // Paths outside OfflinePath (a sibling such as "D:\Sync2" too) are not rejected; the
            // result is then just RootURL, with no trailing slash by default.
            if(path.ToLower().StartsWith(OfflinePath.ToLower()) && IsRootOrBelow(path))
            {
                string rest = path.Substring(OfflinePath.Length).Replace('\\', '/');
                if(!url.EndsWith("/") && !rest.StartsWith("/"))
                {
                    url += "/";
                }
                url += rest;
            }

            // Strips only one trailing slash, so a folder URL and its file form compare the same.
            if(replaceLastSlash && url.EndsWith("/"))
            {
                url = url.Substring( 0, url.Length - 1);
            }
            return url;
        }

        /// <summary>
        /// Converts a relative Path to a URL
        /// </summary>
        /// <param name="path">the relative path</param>
        /// <param name="replaceLastSlash">if the url shall end with trailing slash or not default true</param>
        /// <returns>url if path contained offlinePath,url without offlinePath or "" if error </returns>
        public String GetUrlFromRelativePath(string path, bool replaceLastSlash = true)
        {
            path = RelativeToAbsolute(path);
            return GetUrlFromPath(path, replaceLastSlash);
        }



        /// <summary>
        /// converts an url to a absolute path
        /// </summary>
        /// <param name="url"></param>
        /// <returns>absolute path or null</returns>
        public String GetPathFromUrl(String url)
        {
            String result;
            char separator = Path.DirectorySeparatorChar;
            result = (this.OfflinePath + url.Substring(this.RootURL.Length)).Replace('/', '\\').Replace('\\', separator);
            if(result.EndsWith(separator.ToString()))
            {
                result = result.Substring(0, result.Length - 1);
            }
            // Collapses doubled separators that appear when OfflinePath ends with a separator and
            // the URL remainder starts with a slash.
            return result.Replace(new string(separator, 2), separator.ToString());
        }

        /// <summary>
        /// converts an url to a relative path
        /// </summary>
        /// <param name="url"></param>
        /// <returns>absolute path or null</returns>
        public String GetRelativePathFromUrl(String url)
        {
            return AbsoluteToRelative(GetPathFromUrl(url));
        }



        /// <summary>
        /// Cuts at the last backslash; "\a\b.txt" gives "\a", a top-level "\a.txt" gives an empty
        /// string, and a path without a backslash throws.
        /// </summary>
        public String GetRelativeParentPath(String path)
        {
			return path.Substring(0, path.LastIndexOf( '\\'));
        }

        /// <summary>
        /// Shortens a path so the total length is the given length or shorter. 
        /// The end of the path is kept, the beginning might be cut off.
        /// </summary>
        /// <param name="maxLength">total max length</param>
        /// <param name="path">path to shorten</param>
        /// <returns>the shortened path</returns>
        public String GetShortenedPathForMouseOver(int maxLength, string path)
        {
            // Keeps the tail, which holds the file name; maxLength 10 on "\folder\sub\file.txt"
            // gives "b\file.txt", with no ellipsis added.
            if(maxLength < path.Length)
            {
                path = path.Substring(path.Length - maxLength);
            }
            return path;
        }
    }
}
