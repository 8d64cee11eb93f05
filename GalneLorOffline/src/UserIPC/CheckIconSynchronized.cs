using GalneLor.Common;
using System;
using System.IO;

namespace GalneLor.Offline.UserIPC
{
    internal class CheckIconSynchronized : AOfflinePath
    {
        private SynchronizedManager _manager;

        public CheckIconSynchronized(SynchronizedManager syncManager)
        {
            _manager = syncManager;
        }

        public override UInt32 Execute(String path)
        {
            // Lowercased to match the keys stored by SynchronizedManager. The separator keeps a
            // sibling folder that begins with the root's name out.
            path = path.ToLower();
            if (!_manager.IsRunning || !(path + Path.DirectorySeparatorChar).StartsWith(_manager.RootPath + Path.DirectorySeparatorChar))
            {
                return (UInt32)ExtensionCommandReturnCodes.UNSET;
            }

            SynchronizationState i = _manager.GetState(path);

            // A path with no entry has nothing pending, so it shows as synchronized.
            if (i == null || i.IsSynchronized)
            {
                return (UInt32)ExtensionCommandReturnCodes.SynchronizedIcon;
            }

            return (UInt32)ExtensionCommandReturnCodes.UnSynchronizedIcon;
        }
    }
}
