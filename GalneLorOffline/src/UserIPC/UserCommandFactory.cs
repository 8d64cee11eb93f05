/*
 * Builds the command object for a requested extension command and initializes it with the database
 * helper and offline type before returning it.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Data.Database;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Offline.Synchronization;
using System.Threading;

namespace GalneLor.Offline.UserIPC
{
    public class UserCommandFactory
    {
        /// <summary>
        /// No instances can be created outside the class; MakeCommand is static.
        /// </summary>
        private UserCommandFactory()
        {
        }

        /// <summary>
        /// pathConverter is needed for FOLDER_OFFLINE_CHECK and syncManager for the icon and
        /// running checks; both default to null, which those commands would store as is.
        /// </summary>
        public static IExCommand MakeCommand(IOfflineType offtype, ExtensionCommands cmd, IFileSystemHelper FSHelper, IDatabaseHelper dbhelper, ICommunicationService comm,
            Semaphore SyncSemaphore, OfflinePathConverter pathConverter = null, SynchronizationManager syncWorker = null, SynchronizedManager syncManager = null)
        {
            AOfflinePath ret = null;
            switch (cmd)
            {
                case ExtensionCommands.FOLDER_OFFLINE_CHECK:
                    {
                        ret = new CheckOfflinePath(comm, pathConverter);
                        break;
                    }
                // Both icon requests use one command, which picks the synchronized or
                // unsynchronized icon from the tracked state.
                case ExtensionCommands.ICON_SYNCHRONIZED:
                case ExtensionCommands.ICON_UNSYNCHRONIZED:
                    {
                        ret = new CheckIconSynchronized(syncManager);
                        break;
                    }
                case ExtensionCommands.SYNCHRONIZATIONRUNNING:
                    {
                        ret = new CheckSynchronizationRunning(syncManager);
                        break;
                    }
                case ExtensionCommands.FOLDER_OFFLINE_STARTMAPPING:
                    {
                        ret = new StartFolderMapping();
                        break;
                    }
                default:
                    // Unknown commands throw before Init, so no database context is opened for
                    // them.
                    throw new GalneLor.Common.DOWException("Not implemented");
            }
            ret.Init(dbhelper, offtype);

            return ret;
        }
    }
}
