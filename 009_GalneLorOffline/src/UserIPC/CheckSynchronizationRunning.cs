using GalneLor.Common;
using System;

namespace GalneLor.Offline.UserIPC
{
    internal class CheckSynchronizationRunning : AOfflinePath
    {
        private SynchronizedManager _manager;

        public CheckSynchronizationRunning(SynchronizedManager syncManager)
        {
            _manager = syncManager;
        }

        public override UInt32 Execute(String path)
        {
            path = path.ToLower();
            // Both checks use lowercase text, and the manager's RootPath is already lowercase.
            if (!_manager.IsRunning || !path.StartsWith(_manager.RootPath))
            {
                return (UInt32)ExtensionCommandReturnCodes.UNSET;
            }

            return (UInt32)ExtensionCommandReturnCodes.SynchronizationRunning;
        }
    }
}
