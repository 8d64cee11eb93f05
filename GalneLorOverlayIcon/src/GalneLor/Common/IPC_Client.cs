/*
 * Client-side proxy for the IPC contract, reached through the shared instance from GetInstance.
 * Each public call opens a fresh named-pipe channel through WCF_Client, forwards one request, and
 * closes the channel in finally through CloseChannel, which in turn closes the factory. Every
 * exception is swallowed and a fixed fallback is returned instead: an empty command array,
 * UInt32.MaxValue, or null.
 */
using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public class IPC_Client
    {
        /// <summary>
        /// Shared instance handed out by GetInstance; because the constructor is protected, only
        /// subclasses can create another one and install it through SetInstance.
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
            IPC ipc = null;
            try
            {
                // return all available commands for the given file
                ipc = WCF_Client();
                return ipc.GetAllowedCommands(selectedFile);
            }
            catch (Exception e)
            {
            }
            finally
            {
                // Runs after the remote result has been computed; ipc is still null if WCF_Client
                // threw, and CloseChannel then does nothing.
                CloseChannel(ipc);
            }
            return new ExtensionCommands[0];

        }

        public virtual UInt32 SendCommand(ExtensionCommands cmd, string selectedFile)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetStatus(cmd, selectedFile);
			}
			catch( Exception e) {}
			finally { CloseChannel(ipc); }
			// Failure value; the overlay helper treats any reply other than ICON_SYNCHRONIZED or
			// ICON_UNSYNCHRONIZED as null, so no overlay is drawn.
			return UInt32.MaxValue;
        }

        public virtual long? GetDowId(string path, bool isFile)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetDowId(path, isFile);
            }
            catch (Exception e)
            {
            }
            finally
            {
                CloseChannel(ipc);
            }
            // A failure cannot be told apart from a null that the service itself returned.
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
            catch (Exception e)
            {
            }
            finally
            {
                CloseChannel(ipc);
            }
            return null;
        }

        /// <summary>
        /// A new factory and channel are built on every call, so each request pays the connection
        /// setup cost; the factory closes when the caller closes the channel.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            ChannelFactory<IPC> pipeFactory =
              new ChannelFactory<IPC>(
                new NetNamedPipeBinding(),
                new EndpointAddress(IPC_Parameters.PIPE_URL));
            IPC channel = pipeFactory.CreateChannel();
            ((ICommunicationObject)channel).Closed += delegate { if (pipeFactory.State == CommunicationState.Opened) pipeFactory.Close(); };
            return channel;
        }

        /// <summary>
        /// Closes the channel of a call after use, or aborts it when it cannot close (e.g. faulted).
        /// </summary>
        private static void CloseChannel(object channel)
        {
            ICommunicationObject communication = channel as ICommunicationObject;
            if (communication == null)
                return;
            try
            {
                communication.Close();
            }
            catch (Exception)
            {
                communication.Abort();
            }
        }

    }
}
