using System;
using System.Linq;
using System.ComponentModel;

namespace GalneLor.Common.Synchronization
{
    #region synchro enums

    /// <summary>
    /// Order matters if values are stored as numbers; the setting comment lists MANUAL, CLIENT,
    /// SERVER in this order.
    /// </summary>
    public enum ConflictSolvingMode
    {
        Manual,
        Client,
        Server
    }

    public enum SyncProcess
    {
        None,
        Pull,
        Push,
        LocalDBSync
    }
    #endregion
}

namespace GalneLor.Common
{
    public enum ConnectionType
    {
        WEBDAV,
        OFFLINE
    }

    /// <summary>
    /// The numbers are codes for the user; the values at 400 and above reuse the HTTP status
    /// numbers, and the lower ranges group causes: 9–14 access and connection, 20–22 naming, 30
    /// local disk, 40 the application itself.
    /// </summary>
    public enum WarningEnum
    {
        //UserEnum
        UnexpectedError = 0,
        Unauthorized = 9,
        ConnectionLost = 10,
        MissingPrivileges = 11,
        ConflictsOccurred = 12,
        ElementInUse = 13,
        NotAllowed = 14,

        PathTooLong = 20,
        SpacesInElement = 21,
        InvalidFileCharacter = 22,

        NotEnoughDiskSpace = 30,

        ApplicationUpdateFailed = 40,

        //from http://de.wikipedia.org/wiki/HTTP-Statuscode
        ElementLocked = 423,
        QuotaExceeded = 507,
        NotFound = 404
    }



    /// <summary>
    /// The values equal HTTP status codes, so a response status can be cast to this type directly;
    /// any status not listed here is outside the named members.
    /// </summary>
    public enum ServerExceptionType
    {
        /// <summary>
        /// Unknown error
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The request was invalid. For example, the HTTP POST method was invoked with a bad Content-Type.
        /// </summary>
        BadRequest = 400,

        Unauthorized = 401,

        /// <summary>
        /// The server supports the requested operation, but the user does not have 
        /// sufficient access rights to perform it. 
        /// </summary>
        Forbidden = 403,

        /// <summary>
        /// The resource specified in the request URI was not present on the server. 
        /// </summary>
        NotFound = 404,

        /// <summary>
        /// The server supports the requested operation, but the verb or command used is not allowed. 
        /// </summary>
        NotAllowed = 405,

        /// <summary>
        /// A conflict was detected between the request and the current state of the server. For example, when an Overwrite request header was set to false and the request 
        /// destination was an existing file or collection.
        /// </summary>
        Conflict = 409,

        /// <summary>
        /// The client sent a conditional request and the condition was not met.
        /// </summary>
        PreconditionFailed = 412,

        /// <summary>
        /// The resource cannot be locked/unlocked because it is already locked. 
        /// </summary>
        Locked = 423,

        InternalServerError = 500,
        BadGateway = 502,
        ServiceNotAvailable = 503,
        QuotaExceeded = 507
    }
    //suppress warning because of the spelling of the used constants
#pragma warning disable 1591

    /// <summary>
    /// options listed in the collection returned by the OPTIONS command on a file
    /// </summary>
    public enum ComEntryOptions
    {
        /// <summary>
        /// Member names presumably match the option strings from the server by text, so renaming
        /// one may stop it matching.
        /// </summary>
        OPTIONS,
        CREATE,
        MOVE,
        DELETE,
        DOWNLOAD,
        EXISTS,
        DIR,
        MKDIR,
        LOCK,
        UNLOCK,
        COPY,
        SETPROPERTIES,
        POST,
        VERSIONCONTROL,
        CHECKIN,
        CHECKOUT,
        UNCHECKOUT,
        RESTORE,
        /// <summary>
        /// Version 3
        /// </summary>
        PUBLISH,
        /// <summary>
        /// Version 3
        /// </summary>
        DROPPOINTVALID,
        /// <summary>
        /// Version 3
        /// </summary>
        INVITE,
        /// <summary>
        /// Version 4
        /// </summary>
        REMOVEINVITATION,
        /// <summary>
        /// POST and UPDATE listed together
        /// </summary>
        UPDATE
    }
#pragma warning restore 1591


    /// <summary>
    /// registry keys used for configuration
    /// </summary>
    public enum DOWRegistryKeys
    {
        // credentials
        [Description("Name")]
        Name,
        /// <summary>
        /// The Description text is the registry value name; changing it orphans values already
        /// stored on user machines.
        /// </summary>
        [Description("Login")]
        Login,
        [Description("Password")]
        Password,
        [Description("PasswordEncrypted")]
        PasswordEncrypted,

        // drive data
        [Description("Url")]
        Url,
        [Description("OfflinePath")]
        OfflinePath,
        [Description("OfflineFilterElements")]
        OfflineFilterElements,
        [Description("Drive")]
        Drive,

        // automation settings
        [Description("AutoconnectDAM")]
        AutoconnectDAM,
        [Description("AutoconnectSync")]
        AutoconnectSync,
        [Description("AutoConflictSolving")]
        AutoConflictSolving,
        // MANUAL, CLIENT, SERVER
        [Description("SynchronizationUpload")]
        SynchronizationUpload,
        [Description("SynchronizationDownload")]
        SynchronizationDownload,
        [Description("ShowDeleteConfirmation")]
        ShowDeleteConfirmation,

        // proxy settings
        [Description("UseProxy")]
        UseProxy,
        [Description("ProxyServer")]
        ProxyServer,
        [Description("ProxyPort")]
        ProxyPort,
        [Description("ProxyLogin")]
        ProxyLogin,
        [Description("ProxyPassword")]
        ProxyPassword,
        [Description("Timeout")]
        Timeout,

        // other settings
        [Description("SavePassword")]
        SavePassword,
        [Description("NeedsStartupSync")]
        NeedsStartupSync,
        [Description("ShowWizard")]
        ShowWizard,

        // advanced
        [Description("DisableUpdateCheck")]
        DisableUpdateCheck,
        [Description("DisableVersionCheck")]
        DisableVersionCheck,
        [Description("DeveloperMode")]
        DeveloperMode,
        // overlay options, need registry settings because Extension is no .Net Process
        // and requirement - no overlays for synchronized files. This masks out
        // if the user enables DAM after sync.
        [Description("CRC")]
        CRC,
        [Description("SymbolicLink")]
        SymbolicLink,
        // Localisation
        [Description("Language")]
        Language,
        // set when the offline folder's thumbnails cache is to be rebuilt
        [Description("DOWOfflineUpdateThumbnailsCache")]
        DOWOfflineUpdateThumbnailsCache
    }

    /// <summary>
    /// commands for the php extension
    /// </summary>
    public enum ExtensionCommands
    {
        /// <summary>
        /// Numbers are part of the protocol with the shell extension and have gaps, so new commands
        /// need unused values and existing ones must not be renumbered.
        /// </summary>
        RESERVED = 0,

        /// <summary>
        /// Invite people to join a folder
        /// </summary>
        FOLDER_INVITE = 10,

        /// <summary>
        /// map a folder as offline resource
        /// </summary>
        FOLDER_OFFLINE_AVAIL = 20,

        ///<summary>
        ///lock a file (show padlock icon in contextmenu)
        ///</summary>
        FILE_LOCK = 30,

        ///<summary>
        ///unlock a file
        ///</summary>
        FILE_UNLOCK = 40,

        ///<summary>
        ///restore a file version
        ///</summary>
        FILE_RESTORE = 50,

        ///<summary>
        ///check a file in
        ///</summary>
        FILE_CHECKIN = 60,

        ///<summary>
        ///check a file out
        ///</summary>
        FILE_CHECKOUT = 70,

        ///<summary>
        ///cancel the check-out of a file
        ///</summary>
        FILE_UNCHECKOUT = 80,

        ///<summary>
        ///open a file version report
        ///</summary>
        FILE_REPORT = 90,

        ///<summary>
        ///get a link for a file
        ///</summary>
        FILE_SHARE = 95,

        ///<summary>
        ///share a file via mail
        ///</summary>
        FILE_SHARE_MAIL = 96,

        //offline folder

        /// <summary>
        /// checkhow many files are going to be synchronized
        /// </summary>
        FOLDER_OFFLINE_CHECK = 100,

        /// <summary>
        /// goes online
        /// </summary>
        FOLDER_OFFLINE_MAP = 110,

        /// <summary>
        /// goes offline
        /// </summary>
        FOLDER_OFFLINE_UNMAP = 120,

        /// <summary>
        /// start synchronsiation for folder
        /// </summary>
        FOLDER_OFFLINE_SYNCHRONIZE = 130,

        /// <summary>
        /// folder is in synchronisation
        /// </summary>
        ICON_SYNCHRONIZED = 140,

        /// <summary>
        /// folder is not in synchronisation
        /// </summary>
        ICON_UNSYNCHRONIZED = 150,

        /// <summary>
        /// synchronisation is running / do not allow restarting
        /// </summary>
        SYNCHRONIZATIONRUNNING = 160,

        /// <summary>
        /// FOLDER_OFFLINE_MAP ohne oeffnen der synchronisations dialogs
        /// </summary>
        FOLDER_OFFLINE_STARTMAPPING = 190,

        /// <summary>
        /// publish a folder so that it can be used as backup or distribution folder
        /// </summary>
        FOLDER_PUBLISH = 200,

        /// <summary>
        /// check is drop point is reachable
        /// </summary>
        FOLDER_DROPPOINTVALID = 210,

        /// <summary>
        /// open online dashboard
        /// </summary>
        FOLDER_OPENWEBCLIENT = 220,

        /// <summary>
        /// remove invitation
        /// </summary>
        FOLDER_REMOVE_INVITATION = 230,

        /// <summary>
        /// mark the current folder for mirroring
        /// </summary>
        FOLDER_MARK_TO_SYNCHRONIZE = 240,

        /// <summary>
        /// user deleted a folder from windows
        /// </summary>
        DELETE_FOLDER_EVENT = 300,

        /// <summary>
        /// open online dashboard (version 2)
        /// </summary>
        CLIENT_OPEN_DASHBOARD = 500
    }

    /// <summary>
    /// Replies to the shell extensions' queries; an icon reply is the number of its command.
    /// </summary>
    public enum ExtensionCommandReturnCodes : uint
    {
        UNSET = 0,
        SET = 1,
        SynchronizedIcon = ExtensionCommands.ICON_SYNCHRONIZED,
        UnSynchronizedIcon = ExtensionCommands.ICON_UNSYNCHRONIZED,
        SynchronizationRunning = ExtensionCommands.SYNCHRONIZATIONRUNNING
    }
}
