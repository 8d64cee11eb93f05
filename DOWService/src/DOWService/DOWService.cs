using System.ServiceProcess;
using DOWService.IPC;

namespace DOWService
{
    /// <summary>
    /// The Windows service: while it runs it serves the ServiceIPC pipe, through which each
    /// user's client says which folder it syncs and whether it is syncing.
    /// </summary>
    public class DOWService : ServiceBase
    {
        public DOWService()
        {
            // The name the client looks for among the installed services.
            ServiceName = "GalneLor Client Service";
        }

        protected override void OnStart(string[] args)
        {
            ServerThread.Start();
        }

        protected override void OnStop()
        {
            ServerThread.Stop();
            SynchronizationStates.Clear();
        }
    }
}
