/*
 * Implements the service contract by passing each client call about a user's synchronization to
 * the shared SynchronizationStates list; IsAlive lets a client check that the pipe answers.
 */
using GalneLor.Common;
using DOWService;

namespace DOWService.IPC
{
    public class Server : ServiceIPC
    {
        public bool SetSynchronizationState(string sid, bool value)
        {
            SynchronizationStates.SetSyncState(sid, value);  
            return true;
        }

        public bool SetSynchronizationPath(string sid, string path)
        {
            return SynchronizationStates.SetSyncPath(sid, path);
        }

        public bool IsAlive()
        {
            return true;
        }
    }
}
