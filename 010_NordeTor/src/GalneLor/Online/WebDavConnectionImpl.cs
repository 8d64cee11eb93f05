using System;
using GalneLor.Common;
using GalneLor.Data;

namespace GalneLor.Online
{
    public class WebDavConnectionImpl : OnlineConnectionImpl
    {
        public static void Init()
        {
            ConnectionFactory.GetInstance().RegisterConnection(ConnectionType.CNX_WEBDAV, new WebDavConnectionImpl());
        }

        /// <summary>
        /// The timeout argument is accepted but never passed on.
        /// </summary>
        public override Connection ConnectionBuilder(ICommunicationService communication, string connName,  string _login, string _pass, string _rootUrl, string _rootPath, int _timeout = 100000)
        {
            return new WebDavConnectionImpl(communication, connName, _login, _pass, _rootUrl, _rootPath);
        }

        /// <summary>
        /// Runs once before first use of the type, so the prototype is registered before the
        /// factory is asked for a WebDAV connection.
        /// </summary>
        static WebDavConnectionImpl()
        {
            // To Force Init.
            Init();
        }
        /// <summary>
        /// Used only for the registered prototype, which carries no credentials and exists just to
        /// call ConnectionBuilder.
        /// </summary>
        private WebDavConnectionImpl() { }
        private WebDavConnectionImpl(ICommunicationService communication, string connName, string _login, string _pass, string _rootUrl, string _rootPath) : base(communication, connName, _login, _pass, _rootUrl, _rootPath)
        {
            // The drive is taken from the root path given to the constructor.
            base.drive = _rootPath;
        }
        public override int Connect()
        {
            throw new DOWException("Not yet implemented");
        }
        public override int Disconnect(bool hard) 
        {
            throw new DOWException("Not yet implemented");
        }

        public override void MarkFolderToDelete(String path) {
            throw new DOWException("Not yet implemented");
        }

        public override String GetUrlFromPath(String path) 
        {
            throw new DOWException("Not yet implemented");
        }

        public override String GetPathFromUrl(String path) {
            throw new DOWException("Not yet implemented");
        }

        public override bool DoesPathBelongToConnection(String path)
        {
            return path.ToLower().StartsWith(rootUrl.ToLower());
        }
    }
}
