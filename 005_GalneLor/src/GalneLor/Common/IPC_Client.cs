using System;
using System.ServiceModel;
using GalneLor.Logging;

namespace GalneLor.Common
{
    public class IPC_Client
    {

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

            try{
                return WCF_Client().GetAllowedCommands(selectedFile);
            }catch(Exception){}

            return new ExtensionCommands[]{};

        }

        public virtual uint SendCommand(ExtensionCommands cmd, string selectedFile)
        {

            try{
                return WCF_Client().GetStatus(cmd, selectedFile);
            }catch(Exception){}

            return uint.MaxValue;
        }

        public virtual long? GetDowId(string path, bool isFile)
        {

            try{
                return WCF_Client().GetDowId(path, isFile);
            }catch(Exception){}

            return null;
        }

        public virtual string GetDowUsername(string path)
        {

            try{
                return WCF_Client().GetDowUsername(path);
            }catch(Exception){}

            return null;
        }
        
        protected virtual IPC WCF_Client()
        {
            ChannelFactory<IPC> myNamedPipeFactory = new ChannelFactory<IPC>(
                                new NetNamedPipeBinding(),
                                new EndpointAddress(IPC_Parameters.PIPE_URL));
            return myNamedPipeFactory.CreateChannel();
        }
    }


    public class ServiceIPC_Client
    {

        protected static ServiceIPC_Client client = new ServiceIPC_Client();

        public static ServiceIPC_Client GetInstance()
        {
            return client;
        }

        public virtual bool SetSynchronizationState(bool value)
        {
            try{
       
                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();

                return WCF_Client().SetSynchronizationState(sid, value);
            }catch(Exception){}

            return false;
        }

        public virtual bool SetSynchronizationPath(string path)
        {
            try{

                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();
                return WCF_Client().SetSynchronizationPath(sid, path);
            }catch(Exception){}

            return false;
        }

        protected virtual ServiceIPC WCF_Client()
        {
            ChannelFactory<ServiceIPC> myNamedPipeFactory = new ChannelFactory<ServiceIPC>(
                                new NetNamedPipeBinding(),
                                new EndpointAddress(IPC_Parameters.SERVICE_PIPE_URL));
            return myNamedPipeFactory.CreateChannel();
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
                instance = new ProxySingleton();

                // Open the DOW key
                Microsoft.Win32.RegistryKey dowKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DOW_KEY, false);

                if (dowKey != null)
                {
                    instance.ReadProxySettings(dowKey);

                    // Close the key

                    dowKey.Close();
                }

                return instance;
            }
        }

        public string server { get; set;}
        public string login { get; set; }
        public string password { get; set; }
        public int port { get; set; }

        public void SetProxy(System.Net.IWebProxy proxy)
        {
            if (server == null || "".Equals(server))
                return;

            proxy = new System.Net.WebProxy(server + ":" + port);

            // Set proxy credentials
            if (login != null)
            {
                proxy.Credentials = new System.Net.NetworkCredential(login, password);
            }
        }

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
                port = GetKeyValue(dowKey, "ProxyPort") == null ? 0: (int)GetKeyValue(dowKey, "ProxyPort");
            }catch(Exception ex)
            {
                Log.Trace("Proxy", "ProxyException:"+ex);
            }
        }

    }
}
