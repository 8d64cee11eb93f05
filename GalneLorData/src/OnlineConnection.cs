/*
 * Defines the abstract base for connections of type WEBDAV. Both constructors set ConType to
 * WEBDAV after the Connection constructor has run. GetOnlineExt returns this object and
 * GetOfflineExt returns null, so callers test the type through those accessors. Subclasses supply
 * folder deletion marking and ExecuteCommand, and GetPathExtension returns the connection name.
 */
using System;
using System.Runtime.Serialization;

namespace GalneLor.Data
{
    [DataContractAttribute(Namespace = "http://schemas.datacontract.org/2004/07/GalneLor.Data")]
    [KnownType(typeof(Connection))]
    [KnownType(typeof(OnlineConnection))]
    public abstract class OnlineConnection : Connection, IOnlineType
    {
        protected OnlineConnection()
        {
            // Set after the base constructor runs, so ConType is WEBDAV once construction ends.
            this.ConType = Common.ConnectionType.WEBDAV;
        }

        /// <summary>
        /// The default 100000 timeout matches ConnectionBuilder's default.
        /// </summary>
        protected OnlineConnection(Common.ICommunicationService communication, String connName, String _login, String _pass, String _rootUrl, String _rootPath, int _timeout = 100000)
            : base(communication, connName, _login, _pass, _rootUrl, _rootPath, _timeout)
        {
            ConType = Common.ConnectionType.WEBDAV;
        }

        public override String GetPathExtension()
        {
            return name;
        }

        public override IOfflineType GetOfflineExt()
        {
            return null;
        }

        public override IOnlineType GetOnlineExt()
        {
            return this;
        }


        public abstract void MarkFolderToDelete(String path);

        public abstract uint ExecuteCommand(Common.ExtensionCommands cmd, String path);
    }
}
