using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public class IPC_Client
    {
        /// <summary>
        /// Process-wide shared instance; subclasses can replace it through SetInstance, since every
        /// call is virtual.
        /// </summary>
        protected static IPC_Client client = new IPC_Client();

        protected IPC_Client() {}

        protected static void SetInstance(IPC_Client icl)
        {
            client = icl;
        }

        public static IPC_Client GetInstance()
        {
            return client;
        }

        /// <summary>
        /// Any failure, such as the client not running, yields an empty array, so callers never see
        /// an exception.
        /// </summary>
        public virtual ExtensionCommands[] ProcessServerResults(String selectedFile)
        {
            try
            {
                ExtensionCommands[] cmds = WCF_Client().GetAllowedCommands(selectedFile);
                return cmds;
            }
            catch (Exception) {}
            return new ExtensionCommands[] {};
        }

        /// <summary>
        /// uint.MaxValue marks a failed call; callers cannot tell it apart from a server reply of
        /// that same value.
        /// </summary>
        public virtual UInt32 SendCommand(ExtensionCommands cmd, string selectedFile)
        {
            try
            {
                uint result = WCF_Client().GetStatus(cmd, selectedFile);
                return result;
            }
            catch(Exception) { }
            return uint.MaxValue;
        }

        /// <summary>
        /// Null means the call failed, not only that the server had no id.
        /// </summary>
        public virtual long? GetDowId(string path, bool isFile)
        {
            try
            {
                return WCF_Client().GetDowId(path, isFile);
            }
            catch (Exception) { }
            return null;
        }

        public virtual string GetDowUsername(string path)
        {
            try
            {
                return WCF_Client().GetDowUsername(path);
            }
            catch (Exception) { }
            return null;
        }        

        /// <summary>
        /// Opens a new factory and channel on every call, and neither is closed or cached here.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            var pipeFactory = new ChannelFactory<IPC>(new NetNamedPipeBinding(), new EndpointAddress(IPC_Parameters.PIPE_URL));
            return pipeFactory.CreateChannel();            
        }
    }
}
