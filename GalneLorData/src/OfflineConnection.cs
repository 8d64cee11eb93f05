/*
 * Defines the abstract base for OFFLINE connections. Both constructors set ConType to OFFLINE
 * after the Connection constructor has run, and the typing accessors expose this object as the
 * offline extension with no online one. GetPathExtension returns the connection name, and
 * subclasses must supply ExecuteCommand.
 */
using System;
using System.Runtime.Serialization;

namespace GalneLor.Data
{
    [DataContractAttribute(Namespace = "http://schemas.datacontract.org/2004/07/GalneLor.Data")]
    [KnownType(typeof(Connection))]
    [KnownType(typeof(OfflineConnection))]
    public abstract class OfflineConnection : Connection, IOfflineType
    {
        /// <summary>
        /// Builds without a communication service, so no lock notices are relayed.
        /// </summary>
        protected OfflineConnection()
        {
            ConType = Common.ConnectionType.OFFLINE;
        }

        protected OfflineConnection(Common.ICommunicationService communication, String connName, String _login, String _pass, String _rootUrl, String _rootPath, int _timeout)
            : base(communication, connName, _login, _pass, _rootUrl, _rootPath, _timeout)
        {
            ConType = Common.ConnectionType.OFFLINE;
        }
        
        public override String GetPathExtension()
        {
            return name;
        }
        
        public override IOfflineType GetOfflineExt()
        {
            return this;
        }
        public override IOnlineType GetOnlineExt()
        {
            return null;
        }

        public abstract UInt32 ExecuteCommand(Common.ExtensionCommands cmd, String path);
    }
}
