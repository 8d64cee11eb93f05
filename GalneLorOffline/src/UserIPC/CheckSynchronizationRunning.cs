using GalneLor.Common;
using System;
using System.IO;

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
            // Both checks use lowercase text, and the manager's RootPath is already lowercase. The
            // separator keeps a sibling folder that begins with the root's name out.
            if (!_manager.IsRunning || !(path + Path.DirectorySeparatorChar).StartsWith(_manager.RootPath + Path.DirectorySeparatorChar))
            {
                return (UInt32)ExtensionCommandReturnCodes.UNSET;
            }

            return (UInt32)ExtensionCommandReturnCodes.SynchronizationRunning;
        }
    }
}
