using GalneLor.Common.Tools;
using GalneLor.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace GalneLor.Common
{
    /// <summary>
    /// One synced entry. Equality and hash code use url only, so url must be non-null and entries
    /// with equal url but different ids count as equal.
    /// </summary>
    [Serializable]
    public class ComEntry : EventArgs
    {
        //server id consists of 2 parts (because webdav-path cannot be chached)
        //1. the real id on server, e.g. /100.
        //  in some cases, this part may be empty (then id = -1)
        //  e.g. when deleting a tmp file that shall never be created on server
        //  some functions do not accept ids, the url must be sent (which is always set)
        public long id { get; set; }
        //2. the server side path for this entry, e.g. /folder1/folder2/folder3/
        //  url contains NOT the full url, as decribed in DataSet.baseUrl
        //  url has no / at the end of a folder
        public String url { get; set; }

        public String locktoken { get; set; }

        public DateTime creationDate { get; set; }
        /// <summary>
        /// don't use this data, this is a server date
        /// </summary>
        public DateTime changeDate { get; set; }
        /// <summary>
        /// this is the date from the local file
        /// </summary>
        public DateTime lastWriteTime { get; set; }
        public long fileSize { get; set; }

        public String hash { get; set; }
        
        public virtual bool isfile { get; protected set; }

        public string oldname { get; set; }     // used with Rename job 

        public string fullPath { get; set; }    // full path of this element used in order to get last path element that is separated by "/"

        public string label { get; set; }       // short name that is used for display in notifications
            
        /// <summary>
        /// Text after the last "/", e.g. "/folder1/report.pdf" gives "report.pdf"; an empty string
        /// when url has no "/".
        /// </summary>
        public string Name
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(url) && url.Contains("/"))
                {
                    return url.Substring(url.LastIndexOf("/") + 1);
                }
                return "";
            }
        }

        public ComEntry(long id, String url, bool isFile)
        {
            this.id = id;
            this.url = url;
            this.isfile = isFile;
        }

        /// <summary>
        /// id keeps its default of 0 here.
        /// </summary>
        public ComEntry(String url, bool isFile)
        {
            this.url = url;
            this.isfile = isFile;
        }

        public ComEntry(String url, bool isFile, DateTime crd, DateTime chd, DateTime lwt, long fs)
            : this(url, isFile)
        {
            creationDate = crd;
            changeDate = chd;
            lastWriteTime = lwt;
            fileSize = fs;
        }

        /// <summary>
        /// Copies id and hash as well, but not locktoken, oldname, fullPath or label; ce.url must
        /// be non-null.
        /// </summary>
        public ComEntry(ComEntry ce)
            : this(ce.url.ToString(), ce.isfile, ce.creationDate, ce.changeDate, ce.lastWriteTime, ce.fileSize)
        {
            id = ce.id;
            hash = ce.hash;
        }

        public override bool Equals(Object _obj)
        {
            if (_obj == null)
                return false;
           
            ComEntry p = _obj as ComEntry;
            if ((Object)p == null)
                return false;

            return url.Equals(p.url);
        }

        public DateTime TryGetLastWriteTime()
        {
            return lastWriteTime;
        }

        public DateTime TryGetChangeDate()
        {
            return changeDate;
        }

        public bool Equals(ComEntry p)
        {
            return this.Equals((object)p);
        }

        public override int GetHashCode()
        {
            return this.url.GetHashCode();
        }

        public override string ToString()
        {
            return "id=" + id + " path=" + url;
        }
    }

    /// <summary>
    /// Application-wide events plus the log level read once from the registry at startup.
    /// </summary>
    public static class Data
    {
        #region OfflineExitEvent

        /* The client's start (App) listens and Data.OnOfflineExit() raises it, for consistent shutdown of application.
         * Two parts assure that offline mode, or online mode if username or password have changed, are exited correctly. */
        /* The event sending a message to the client's listener, which runs its action, when offline mode is exited. */
        public static event EventHandler<OfflineExitArgs> OfflineExitEvent;

        /* Method called when Offline mode is exited. */
        public static void OnOfflineExit(object obj, OfflineExitArgs exa)
        {
            // The local copy keeps the handler from becoming null between the check and the call.
            var handler = OfflineExitEvent;
            if (handler != null)
                handler(obj, exa);
        }
        #endregion

        #region Shutdown
        public static event EventHandler<EventArgs> ExitEvent;
        public static event EventHandler OpenDashboardEvent;

        /// <summary>
        /// Raised with null sender and null args, so handlers must not use either.
        /// </summary>
        public static void OnShutdown()
        {
            if (ExitEvent != null)
            {
                ExitEvent(null, null);
            }
        }

        public static void OnOpenDashboard()
        {
            OpenDashboardEvent?.Invoke(null, null);
        }
        #endregion
        public static int logLevel
        {
            get;
            private set;
        }

        public static IFileSystemService FileSystemService { get; }

        static Data()
        {
            FileSystemService = new FileSystemService();
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\velvaza\\GalneLor Client");
            // Without the key logLevel stays 0.
            if (regKey == null)
            {
                return;
            }
            try
            {
                // The cast throws when the value is not stored as a DWORD; the catch then falls
                // back to 0.
                logLevel = (int)regKey.GetValue("LogLevel");
            }
            catch (Exception)
            {
                logLevel = 0;
            }
            regKey.Close();
        }

        public static void DbgPrintCli(string format, object[] args)
        {
        }

        /// <summary>
        /// Creates the folder under local application data on first access, so callers can write
        /// into it at once.
        /// </summary>
        public static String MainDirectory
        {
            get
            {
                String result = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GalneLor");

                if (!FileSystemService.ExistsDirectory(result))
                {
                    FileSystemService.CreateDirectory(result);
                }
                return result;
            }
        }

    }
    public class OfflineExitArgs : EventArgs
    {
        public object obj { get; set; }
        public Action<Object> action { get; set; }
    }
}
