/*
 * Holds the named-pipe addresses and registry names for the client side, and a client that calls
 * the IPC contract over a local pipe. Each IPC_Client call builds a fresh channel in WCF_Client,
 * invokes one operation, and closes the channel in CloseChannel whether the call succeeded or
 * threw. Exceptions never reach the caller; each call returns a fixed fallback instead.
 * GetInstance returns one shared instance, which subclasses can replace through SetInstance.
 */
using System;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Management;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.ServiceModel;
using Microsoft.Win32;

namespace GalneLor.Common
{
    public class IPC_Parameters
    {
        public static readonly string SERVER_ADDRESS = "net.pipe://localhost";
        public static readonly string URL            = "PipeIPC";
        public static readonly string PIPE_URL       = SERVER_ADDRESS + "/" + URL;

        public static readonly string SERVICE_SERVER_ADDRESS    = "net.pipe://localhost";
        public static readonly string SERVICE_URL               = "DOWService";
        public static readonly string SERVICE_PIPE_URL          = SERVICE_SERVER_ADDRESS + "/" + SERVICE_URL;

        /// <summary>
        /// Subkey path with no hive, so the root key must be chosen wherever it is opened.
        /// </summary>
        public const string OFFLINE_KEY_PATH = @"SOFTWARE\velvaza\GalneLor Client";
        public const string OFFLINE_KEY_NAME = "OfflinePath";
        public const string OFFLINE_SYNC_FLAG = "NeedsStartupSync";
        public const string OFFLINE_KEY_SYMLINK = "SymbolicLink";
    }

    public class IPC_Client
    {
        /// <summary>
        /// Created when the type loads; after SetInstance swaps it, GetInstance returns the
        /// replacement.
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

        /// <summary>
        /// An empty array comes back on any failure, including no listening server, so callers
        /// cannot tell failure from having no allowed commands.
        /// </summary>
        public virtual ExtensionCommands[] ProcessServerResults(string selectedFile)
        {
            // Starts as null so that CloseChannel has nothing to close if WCF_Client itself
            // throws.
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetAllowedCommands(selectedFile);
            }
            catch (Exception) { }
            finally { CloseChannel(ipc); }
            return new ExtensionCommands[] { };
        }

        public virtual UInt32 SendCommand(ExtensionCommands cmd, string selectedFile)
        {
            IPC ipc = null;
            try
            {
                ipc = WCF_Client();
                return ipc.GetStatus(cmd, selectedFile);
            }
            catch (Exception) { }
            finally { CloseChannel(ipc); }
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
        /// A new factory and channel are built on every call. Nothing is cached between calls; the
        /// factory closes when the caller closes the channel.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            // The factory is only a local; the Closed handler below keeps it reachable and closes
            // it once the channel closes, but only if the factory is in the Opened state.
            ChannelFactory<IPC> pipeFactory =
                new ChannelFactory<IPC>(
                  new NetNamedPipeBinding(),
                  new EndpointAddress(
                    IPC_Parameters.PIPE_URL));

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
                // Close throws on a faulted channel; Abort tears it down without the closing
                // handshake, so the finally block that calls this cannot throw.
                communication.Abort();
            }
        }
    }
}
