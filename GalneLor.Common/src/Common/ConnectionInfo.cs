/*
 * Holds the settings for one server connection: credentials, server root URL, display name, local
 * start path, drive, proxy settings and a timeout. Setting login or password raises
 * CredentialsChanged, so listeners can react to new credentials, and subclasses may override Crc
 * and GetPathExtension.
 */
using GalneLor.Common.Tools;
using GalneLor.Logging;
using System;
using System.Security.Cryptography;


namespace GalneLor.Common
{
    public class ConnectionInfo
    {
        public const string DB_FILE_EXTENSION = ".db";
        private string _login;
        private string _password;

        private string _startpath;

        public ConnectionInfo(ConnectionType conType)
        {
            ConType = conType;
        }

        /// <summary>
        /// Credentials go through the properties, but no handler can be subscribed yet, so
        /// CredentialsChanged raises nothing here; ConType keeps its default.
        /// </summary>
        public ConnectionInfo(String _login, String _pass, String connName, String _rootUrl, String startPath)
        {
            login = _login;
            password = _pass;
            rootUrl = _rootUrl;
            name = connName;
            this.startPath = startPath;
        }

        public ConnectionInfo()
        {
        }

        public ConnectionType ConType { get; set; }

        public String login
        {
            get
            {
                return _login;
            }
            set
            {
                _login = value;
                // Raised on every assignment, even when the value is unchanged, with null event
                // args.
                if (CredentialsChanged != null)
                {
                    this.CredentialsChanged(this, null);
                }
            }
        }

        public String password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                if (CredentialsChanged != null)
                {
                    this.CredentialsChanged(this, null);
                }
            }
        }

        public int timeout { get; set; }

        public bool useProxy { get; set; }

        public String proxyServer { get; set; }

        public int proxyPort { get; set; }

        public String proxyLogin { get; set; }

        public String proxyPassword { get; set; }

        public String rootUrl { get; set; }

        public String name { get; set; }

        public String startPath
        {
            get { return _startpath; }
            set
            {
                // Expects a non-empty value: the first character is lowercased and the rest kept,
                // e.g. C:\Sync becomes c:\Sync.
                _startpath = value.ToLower()[0] + value.Substring(1);
                // Each pair of backslashes collapses to one in a single pass, so d:\\Docs becomes
                // d:\Docs.
                _startpath = _startpath.Replace("\\\\", "\\");
            }
        }

        public String drive { get; set; }

        public virtual long Crc { get; set; }

        public event EventHandler CredentialsChanged;


        /// <summary>
        /// Returns an empty string here; subclasses override it.
        /// </summary>
        public virtual String GetPathExtension()
        {
            return "";
        }


        public void SetProxy(bool useProxy, String server, int port, String login = null, String password = null)
        {
            this.useProxy = useProxy;
            proxyServer = server;
            proxyPort = port;
            proxyLogin = login;
            proxyPassword = password;
        }
    }
}
