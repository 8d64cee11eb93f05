/*
 * Client side of two named-pipe WCF contracts, plus a holder for proxy settings read from the
 * registry. IPC_Client and ServiceIPC_Client are shared instances. Each public method opens a
 * fresh channel through WCF_Client, makes one remote call and closes the channel in a finally
 * block via CloseChannel. Closing the channel in turn closes its factory through the Closed
 * handler. Any exception in a call is swallowed and a fixed fallback value is returned instead.
 * ProxySingleton reads the proxy server, port and credentials from the current user's registry
 * once and applies them to a web proxy on request.
 */
using System;
using System.ServiceModel;
using GalneLor.Logging;

namespace GalneLor.Common
{
    public class IPC_Client
    {

        /// <summary>
        /// Shared instance returned by GetInstance. A derived class can swap it through
        /// SetInstance, and because the public methods are virtual, a substitute can override the
        /// remote calls.
        /// </summary>
        protected static IPC_Client client = new IPC_Client();

        protected IPC_Client()
        { 
        }

        /// <summary>
        /// Replaces the instance seen by every later GetInstance caller; no lock is taken around
        /// the swap.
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
        /// On any failure, including no server listening on the pipe, the result is an empty array
        /// rather than null.
        /// </summary>
        public virtual ExtensionCommands[] ProcessServerResults(string selectedFile)
        {

            IPC ipc = null;
            try{
                ipc = WCF_Client();
                return ipc.GetAllowedCommands(selectedFile);
            }catch(Exception){}
            finally{ CloseChannel(ipc); }

            return new ExtensionCommands[]{};

        }

        /// <summary>
        /// uint.MaxValue is returned on any failure. The server's GetStatus also returns
        /// uint.MaxValue for the dashboard command and for a null path, so the value alone does not
        /// show which case happened.
        /// </summary>
        public virtual uint SendCommand(ExtensionCommands cmd, string selectedFile)
        {

            IPC ipc = null;
            try{
                ipc = WCF_Client();
                return ipc.GetStatus(cmd, selectedFile);
            }catch(Exception){}
            finally{ CloseChannel(ipc); }

            return uint.MaxValue;
        }

        /// <summary>
        /// Null here means either the call failed or the server found no id.
        /// </summary>
        public virtual long? GetDowId(string path, bool isFile)
        {

            IPC ipc = null;
            try{
                ipc = WCF_Client();
                return ipc.GetDowId(path, isFile);
            }catch(Exception){}
            finally{ CloseChannel(ipc); }

            return null;
        }

        public virtual string GetDowUsername(string path)
        {

            IPC ipc = null;
            try{
                ipc = WCF_Client();
                return ipc.GetDowUsername(path);
            }catch(Exception){}
            finally{ CloseChannel(ipc); }

            return null;
        }
        
        /// <summary>
        /// A new factory and channel for one call; the factory closes when the caller closes the channel.
        /// </summary>
        protected virtual IPC WCF_Client()
        {
            // Uses a NetNamedPipeBinding with default settings. IPC_Server hosts the same contract
            // with the same binding and PIPE_URL, so both sides must stay matched for calls to
            // connect.
            ChannelFactory<IPC> myNamedPipeFactory = new ChannelFactory<IPC>(
                                new NetNamedPipeBinding(),
                                new EndpointAddress(IPC_Parameters.PIPE_URL));
            IPC channel = myNamedPipeFactory.CreateChannel();
            ((ICommunicationObject)channel).Closed += delegate { if (myNamedPipeFactory.State == CommunicationState.Opened) myNamedPipeFactory.Close(); };
            return channel;
        }

        /// <summary>
        /// Closes the channel of a call after use, or aborts it when it cannot close (e.g. faulted).
        /// </summary>
        internal static void CloseChannel(object channel)
        {
            // Takes object so both IPC and ServiceIPC proxies can use it. A null channel, left
            // when WCF_Client threw before assignment, just returns.
            ICommunicationObject communication = channel as ICommunicationObject;
            if (communication == null)
                return;
            try{
                communication.Close();
            }catch(Exception){
                // Abort also ends in the Closed state and raises Closed, so the factory handler
                // attached in WCF_Client still runs.
                communication.Abort();
            }
        }
    }


    /// <summary>
    /// Follows the same per-call channel pattern as IPC_Client but talks to the service pipe. It
    /// has no SetInstance, so only a derived class assigning the protected client field can replace
    /// the shared instance.
    /// </summary>
    public class ServiceIPC_Client
    {

        protected static ServiceIPC_Client client = new ServiceIPC_Client();

        public static ServiceIPC_Client GetInstance()
        {
            return client;
        }

        public virtual bool SetSynchronizationState(bool value)
        {
            ServiceIPC ipc = null;
            try{
       
                // The caller's Windows SID tells the service whose setting to change. Any
                // exception here, such as a null User, lands in the catch and yields false.
                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();

                ipc = WCF_Client();
                return ipc.SetSynchronizationState(sid, value);
            }catch(Exception){}
            finally{ IPC_Client.CloseChannel(ipc); }

            return false;
        }

        public virtual bool SetSynchronizationPath(string path)
        {
            ServiceIPC ipc = null;
            try{

                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();
                ipc = WCF_Client();
                return ipc.SetSynchronizationPath(sid, path);
            }catch(Exception){}
            finally{ IPC_Client.CloseChannel(ipc); }

            return false;
        }

        protected virtual ServiceIPC WCF_Client()
        {
            ChannelFactory<ServiceIPC> myNamedPipeFactory = new ChannelFactory<ServiceIPC>(
                                new NetNamedPipeBinding(),
                                new EndpointAddress(IPC_Parameters.SERVICE_PIPE_URL));
            ServiceIPC channel = myNamedPipeFactory.CreateChannel();
            ((ICommunicationObject)channel).Closed += delegate { if (myNamedPipeFactory.State == CommunicationState.Opened) myNamedPipeFactory.Close(); };
            return channel;
        }
    }

    public class ProxySingleton
    {
        private const string DOW_KEY = @"SOFTWARE\velvaza\GalneLor Client";
        protected static ProxySingleton instance;

        private static object lockObj = new object();

        protected ProxySingleton()
        {

        }
        /// <summary>
        /// Double-checked lazy creation. The lock makes first-time construction happen once, so the
        /// registry is read at most once per process.
        /// </summary>
        public static ProxySingleton GetInstance()
        {
            // 1) check the instance (the outside if)
            if (instance != null)
                return instance; 

            lock (lockObj) // threads protect
            {
                // 2) check the instance (the inside if)
                if (instance != null)
                    return instance;
                
                // Create instance
                ProxySingleton created = new ProxySingleton();

                // Open the DOW key
                Microsoft.Win32.RegistryKey dowKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DOW_KEY, false);

                // A missing key leaves every property at its default (null strings, port 0), so
                // SetProxy then does nothing.
                if (dowKey != null)
                {
                    created.ReadProxySettings(dowKey);

                    // Close the key

                    dowKey.Close();
                }

                // published only with its settings read, as the outside if takes it unlocked
                instance = created;
                return instance;
            }
        }

        public string server { get; set;}
        public string login { get; set; }
        public string password { get; set; }
        public int port { get; set; }

        /// <summary>
        /// Replaces proxy only when a server is configured; otherwise the caller's proxy is left as
        /// passed in. Example: server "host" with port 8080 gives WebProxy("host:8080"); an unset
        /// port gives "host:0".
        /// </summary>
        public void SetProxy(ref System.Net.IWebProxy proxy)
        {
            if (server == null || "".Equals(server))
                return;

            proxy = new System.Net.WebProxy(server + ":" + port);

            // Set proxy credentials
            if (login != null)
            {
                // Credentials are attached only when a user name exists; the password may still be
                // null.
                proxy.Credentials = new System.Net.NetworkCredential(login, password);
            }
        }

        /// <summary>
        /// Virtual so a derived class can supply values without reading the registry.
        /// </summary>
        protected virtual object GetKeyValue(Microsoft.Win32.RegistryKey dowKey, string key)
        {
            return dowKey.GetValue(key);
        }

        protected void ReadProxySettings(Microsoft.Win32.RegistryKey dowKey)
        {
            try
            {
                password = (string)GetKeyValue(dowKey, "ProxyPassword");
                login = (string)GetKeyValue(dowKey, "ProxyUser");
                server = (string)GetKeyValue(dowKey, "ProxyServer");
                // A cast throws if a value is stored with another registry type, for example
                // ProxyPort saved as a string. The catch then keeps whichever properties were
                // assigned before the failing line, in the order password, login, server, port.
                port = GetKeyValue(dowKey, "ProxyPort") == null ? 0: (int)GetKeyValue(dowKey, "ProxyPort");
            }catch(Exception ex)
            {
                Log.Trace("Proxy", "ProxyException:"+ex);
            }
        }

    }
}
