/*
 * Hosts the IPC_Message service on PIPE_URL in a background thread for the life of the
 * application. Start first opens and closes a host synchronously through Test, so a failure to
 * open the pipe is thrown to the caller before any thread starts. The shared bStarted flag ties
 * the parts together. The listener keeps its host open while the flag is true, and Stop, which is
 * also wired to the application's exit event, clears it.
 */
using GalneLor.Common;
using GalneLor.Logging;
using System.ServiceModel;
using System.Threading;
using System;

namespace GalneLorCommunication.Communication
{
    public class IPC_Server
    {
        /// <summary>
        /// Set by Start, cleared by Stop, and polled by the listener thread; clearing it lets the
        /// thread close its host.
        /// </summary>
        private bool bStarted = false;

        static IPC_Server server = new IPC_Server();
        public static void Start()
        {
            // A second Start while already running does nothing.
            if (server.bStarted)
                return;

            Test();
            server.bStarted = true;
            try
            {
                // Start the thread that will listen to the WCF clients
                new Thread(new ThreadStart(server.ListenToTheClients)){ IsBackground = true }.Start();

                // Subscribes to the application's exit event so the listener winds down on exit.
                if (server.bStarted)
                    GalneLor.Common.Data.ExitEvent += server.Application_ApplicationExit;
            }
            catch (Exception ex)
            {
                Log.WriteError("IPC Server", "Exception:" + ex);
                // Reset so a later Start can try again.
                server.bStarted = false;
                throw new DOWException("IPC_Server:"+ex);
            }
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            Stop();
        }

        public static void Stop()
        {
            server.bStarted = false;

        }

        /// <summary>
        /// Opening and at once closing a host checks that the service and pipe endpoint can be
        /// created. Any failure propagates to Start's caller unwrapped, since Test runs outside
        /// Start's try block.
        /// </summary>
        public static void Test()
        {
            // Setup WCF
            using (ServiceHost myHost = new ServiceHost(typeof(IPC_Message),
                                                        new Uri(IPC_Parameters.PIPE_URL)))
            {
                myHost.AddServiceEndpoint(typeof(GalneLor.Common.IPC),
                                            new System.ServiceModel.NetNamedPipeBinding(),
                                            IPC_Parameters.PIPE_URL);

                // Start Server
                myHost.Open();
                myHost.Close();
            }
        }

        private void ListenToTheClients()
        {
            // Setup WCF
            using (ServiceHost myHost = new ServiceHost(typeof(IPC_Message),
                                                        new Uri(IPC_Parameters.PIPE_URL)))
            {
                myHost.AddServiceEndpoint(typeof(GalneLor.Common.IPC),
                                            new System.ServiceModel.NetNamedPipeBinding(),
                                            IPC_Parameters.PIPE_URL);
                                            
                // Start Server
                myHost.Open();
                // Polls the flag every millisecond, while the open host serves client calls on
                // WCF's own threads.
                while (bStarted)
                    Thread.Sleep(1);
      
                myHost.Close();
                bStarted = false;
            }
        }
    }
}
