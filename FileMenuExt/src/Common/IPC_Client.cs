/*
 * Client side of the IPC pipe contract, kept as a replaceable singleton: GetInstance returns the
 * static instance, and a subclass can swap it through SetInstance. Each public call opens a fresh
 * channel with WCF_Client, makes one remote call, and closes the channel in finally, so no
 * connection outlives a call. Any exception is swallowed and replaced by a fallback: an empty
 * array, uint.MaxValue or null.
 */
using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public class IPC_Client
    {
        /// <summary>
        /// Created by the static initializer, so GetInstance never returns null unless SetInstance
        /// is given null.
        /// </summary>
        protected static IPC_Client client = new IPC_Client();

        protected IPC_Client() {}

        /// <summary>
        /// Protected, so only subclass code can replace the shared instance.
        /// </summary>
        protected static void SetInstance(IPC_Client icl)
        {
            client = icl;
        }

        public static IPC_Client GetInstance()
        {
            return client;
        }

        /// <summary>
        /// Returns an empty array on failure, not null, so callers that test Length treat an
        /// unreachable server as no commands.
        /// </summary>
        public virtual ExtensionCommands[] ProcessServerResults(String selectedFile)
        {
            IPC ipc = null;
            try
            {
                // Assigned inside try: if WCF_Client throws, ipc stays null and CloseChannel
                // returns at once.
                ipc = WCF_Client();
                return ipc.GetAllowedCommands(selectedFile);
            }
            catch (Exception) {}
            finally { CloseChannel(ipc); }
            return new ExtensionCommands[] {};
        }

        public virtual UInt32 SendCommand(ExtensionCommands cmd, string selectedFile)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetStatus(cmd, selectedFile);
            }
            catch(Exception) { }
            finally { CloseChannel(ipc); }
            // uint.MaxValue is the only failure signal, since GetStatus has no other error path.
            return uint.MaxValue;
        }

        public virtual long? GetDowId(string path, bool isFile)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetDowId(path, isFile);
            }
            catch (Exception) { }
            finally { CloseChannel(ipc); }
            return null;
        }

        public virtual string GetDowUsername(string path)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetDowUsername(path);
            }
            catch (Exception) { }
            finally { CloseChannel(ipc); }
            return null;
        }        

        /// <summary>
        /// Opens a new factory and channel on every call, neither cached here; the factory closes
        /// when the caller closes the channel.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            var pipeFactory = new ChannelFactory<IPC>(new NetNamedPipeBinding(), new EndpointAddress(IPC_Parameters.PIPE_URL));
            var channel = pipeFactory.CreateChannel();
            ((ICommunicationObject)channel).Closed += delegate { if (pipeFactory.State == CommunicationState.Opened) pipeFactory.Close(); };
            return channel;
        }

        /// <summary>
        /// Closes the channel of a call after use, or aborts it when it cannot close (e.g. faulted).
        /// </summary>
        private static void CloseChannel(object channel)
        {
            var communication = channel as ICommunicationObject;
            if (communication == null)
                return;
            try
            {
                communication.Close();
            }
            catch (Exception)
            {
                // Abort is the fallback because Close throws on a faulted channel.
                communication.Abort();
            }
        }
    }
}
