/*
 * Opens the folder tree view for the given path through the offline type and always replies SET.
 */
using GalneLor.Common;
using System;

namespace GalneLor.Offline.UserIPC
{
    internal class StartFolderMapping : AOfflinePath
    {
        public StartFolderMapping()
        {
        }

        public override UInt32 Execute(String path)
        {
            offtype.OpenTreeView(path);

            return (UInt32)ExtensionCommandReturnCodes.SET;
        }
    }
}
