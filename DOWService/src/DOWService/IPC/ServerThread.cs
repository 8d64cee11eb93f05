/*
 * Hosts Server on a named-pipe endpoint from one background thread. Start launches that thread
 * only while the flag is clear. The thread keeps the host open and polls the flag, then closes the
 * host once Stop clears it.
 */
using System;
using System.ServiceModel;
using System.Threading;
using GalneLor.Common;
using System.ServiceModel.Description;

namespace DOWService.IPC
{
	internal class ServerThread
	{

		bool bStarted;
		private static Thread thread = null;
        private static ServerThread server = new ServerThread();

		static public void Start()
		{
			if (server.bStarted == true)
				return;
			
			server.bStarted = true;
			try 
            {
                thread = new Thread(server.ListenToTheClients);
                // As a background thread, it does not keep the process alive when the service
                // exits.
                thread.IsBackground = true;
                thread.Start();
			}
			catch(Exception ex){}
		}
		static public void Stop()
		{
			server.bStarted = false;
		}

		private void ListenToTheClients()
		{
            using (ServiceHost host = new ServiceHost(typeof(Server), new Uri(IPC_Parameters.SERVICE_PIPE_URL)))
            {
                host.AddServiceEndpoint(typeof(ServiceIPC), new NetNamedPipeBinding(), IPC_Parameters.SERVICE_PIPE_URL);
                host.Open();
                // The loop polls every millisecond; Stop only clears the flag, and the host is
                // closed later on this thread.
                while (bStarted == true)
                {
                    Thread.Sleep(1);
                }
                host.Close();
                bStarted = false;
            }
		}
	}
}
