/*
 * Defines the command codes and the two WCF service contracts that the shell extension and its
 * pipe server share. The codes travel over the pipe as enum values. GetAllowedCommands returns
 * them as the list of actions a path permits. IPC answers per-path queries for the context menu,
 * and ServiceIPC sets a synchronization flag and path for a given sid.
 */
using System;
using System.ServiceModel;

namespace GalneLor.Common
{
    public enum ExtensionCommands
    {
        /// <summary>
        /// Zero is the default value, and GalneLorFileMenuExt hides its menu when the allowed list
        /// starts with it.
        /// </summary>
        RESERVED                    =  0,
        FOLDER_INVITE               = 10,
        FOLDER_OFFLINE_AVAIL        = 20,
        FILE_LOCK                   = 30,
        FILE_UNLOCK                 = 40,
        FILE_RESTORE                = 50,
        FILE_CHECKIN                = 60,
        FILE_CHECKOUT               = 70,
        FILE_UNCHECKOUT             = 80,
        FILE_REPORT                 = 90,
        /// <summary>
        /// The menu enables both share items from FILE_SHARE alone. FILE_SHARE_MAIL is only ever
        /// sent, never checked in the allowed list.
        /// </summary>
        FILE_SHARE                  = 95,
        FILE_SHARE_MAIL             = 96,
        FOLDER_OFFLINE_CHECK        = 100,
        FOLDER_OFFLINE_MAP          = 110,
        FOLDER_OFFLINE_UNMAP        = 120,
        FOLDER_OFFLINE_SYNCHRONIZE  = 130,
        ICON_SYNCHRONIZED           = 140,
        ICON_UNSYNCHRONIZED         = 150,
        SYNCHRONIZATIONRUNNING      = 160,
        FOLDER_OFFLINE_STARTMAPPING = 190,       
        FOLDER_PUBLISH              = 200,
        FOLDER_DROPPOINTVALID       = 210,
        FOLDER_OPENWEBCLIENT        = 220,
        FOLDER_REMOVE_INVITATION    = 230,
        FOLDER_MARK_TO_SYNCHRONIZE  = 240,
        DELETE_FOLDER_EVENT         = 300,
        CLIENT_OPEN_DASHBOARD       = 500,
    }

    [ServiceContract]
    public interface IPC
    {
        /// <summary>
        /// Nullable result: IPC_Client also returns null when the call fails.
        /// </summary>
        [OperationContract]
        long? GetDowId(String path, bool isFile);

        [OperationContract]
        String GetDowUsername(String path);

        [OperationContract]
        ExtensionCommands[] GetAllowedCommands(string path);

        /// <summary>
        /// IPC_Client substitutes uint.MaxValue for this result when the call throws.
        /// </summary>
        [OperationContract]
        UInt32 GetStatus(ExtensionCommands operation, string path);
    }

    [ServiceContract]
    public interface ServiceIPC
    {
        [OperationContract]
        bool SetSynchronizationState(String sid, bool value);

        [OperationContract]
        bool SetSynchronizationPath(String sid, String path);

        [OperationContract]
        bool IsAlive();
    }
}
