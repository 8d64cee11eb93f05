using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public class IPC_Client
    {
        /// <summary>
        /// Shared by all callers; subclasses can replace it through SetInstance, since every public
        /// call goes through the virtual methods.
        /// </summary>
        protected static IPC_Client client = new IPC_Client();

        protected IPC_Client()
        {
        }

        protected static void SetInstance(IPC_Client icl)
        {
            client = icl;
        }

        public static IPC_Client GetInstance()
        {
            return client;
        }

        public virtual ExtensionCommands[] ProcessServerResults(string selectedFile)
        {
            // Any failure, including no listening client, yields an empty array rather than an
            // exception.
            try
            {
                // return all available commands for the given file
                return WCF_Client().GetAllowedCommands(selectedFile);
            }
            catch (Exception e)
            {
            }
            return new ExtensionCommands[0];

        }

        /// <summary>
        /// Returns UInt32.MaxValue when the call fails, which matches no command value, so callers
        /// treat it as no answer.
        /// </summary>
        public virtual UInt32 SendCommand(ExtensionCommands cmd, string selectedFile)
        {
            try
            {
                return WCF_Client().GetStatus(cmd, selectedFile);
			}
			catch( Exception e) {}
			return UInt32.MaxValue;
        }

        public virtual long? GetDowId(string path, bool isFile)
        {
            try
            {
                return WCF_Client().GetDowId(path, isFile);
            }
            catch (Exception e)
            {
            }
            return null;
        }

        public virtual string GetDowUsername(string path)
        {
            try
            {
                return WCF_Client().GetDowUsername(path);
            }
            catch (Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// A new factory and channel are built on every call, so each request pays the connection
        /// setup cost.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            ChannelFactory<IPC> pipeFactory =
              new ChannelFactory<IPC>(
                new NetNamedPipeBinding(),
                new EndpointAddress(IPC_Parameters.PIPE_URL));
            return pipeFactory.CreateChannel();
        }

    }
}
