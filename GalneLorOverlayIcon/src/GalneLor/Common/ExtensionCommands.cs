/*
 * Numeric command codes shared with the IPC service, which returns them as a path's allowed
 * commands and receives them in status requests. Values are widened to UInt32 when compared with a
 * status reply.
 */
namespace GalneLor.Common
{
    public enum ExtensionCommands : int
    {
        RESERVED = 0,
        FOLDER_INVITE = 10,
        FOLDER_OFFLINE_AVAIL = 20,
        FILE_LOCK = 30,
        FILE_UNLOCK = 40,
        FILE_RESTORE = 50,
        FILE_CHECKIN = 60,
        FILE_CHECKOUT = 70,
        FILE_UNCHECKOUT = 80,
        FILE_REPORT = 90,
        FILE_SHARE = 95,
        FILE_SHARE_MAIL = 96,
        FOLDER_OFFLINE_CHECK = 100,
        FOLDER_OFFLINE_MAP = 110,
        FOLDER_OFFLINE_UNMAP = 120,
        FOLDER_OFFLINE_SYNCHRONIZE = 130,
        /// <summary>
        /// The overlay helper sends this as its status query and reads this value back as
        /// synchronized, or ICON_UNSYNCHRONIZED as needing synchronization.
        /// </summary>
        ICON_SYNCHRONIZED = 140,
        ICON_UNSYNCHRONIZED = 150,
        SYNCHRONIZATIONRUNNING = 160,
        FOLDER_OFFLINE_STARTMAPPING = 190,
        FOLDER_PUBLISH = 200,
        FOLDER_DROPPOINTVALID = 210,
        FOLDER_OPENWEBCLIENT = 220,
        FOLDER_REMOVE_INVITATION = 230,
        FOLDER_MARK_TO_SYNCHRONIZE = 240,
        DELETE_FOLDER_EVENT = 300,
        CLIENT_OPEN_DASHBOARD = 500,
    }
}
