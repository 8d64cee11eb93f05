/*
 * Declares the WCF contracts carried over the local named pipes and the command codes passed
 * through them. IPC is the contract that IPC_Client calls on PIPE_URL, and ServiceIPC is a
 * separate contract with its own operations.
 */
using System;
using System.ServiceModel;
using System.IO.Pipes;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;

namespace GalneLor.Common
{
    /// <summary>
    /// Values are set explicitly and spaced apart, so adding a member does not renumber existing
    /// ones.
    /// </summary>
    public enum ExtensionCommands : int
    {
        RESERVED                        = 0,
        FOLDER_INVITE                   = 10,
        FOLDER_OFFLINE_AVAIL            = 20,
        FILE_LOCK                       = 30,
        FILE_UNLOCK                     = 40,
        FILE_RESTORE                    = 50,
        FILE_CHECKIN                    = 60,
        FILE_CHECKOUT                   = 70,
        FILE_UNCHECKOUT                 = 80,
        FILE_REPORT                     = 90,
        FILE_SHARE                      = 95,
        FILE_SHARE_MAIL                 = 96,
        FOLDER_OFFLINE_CHECK            = 100,
        FOLDER_OFFLINE_MAP              = 110,
        FOLDER_OFFLINE_UNMAP            = 120,
        FOLDER_OFFLINE_SYNCHRONIZE      = 130,
        ICON_SYNCHRONIZED               = 140,
        ICON_UNSYNCHRONIZED             = 150,
        SYNCHRONIZATIONRUNNING          = 160,
        FOLDER_OFFLINE_STARTMAPPING     = 190,
        FOLDER_PUBLISH                  = 200,
        FOLDER_DROPPOINTVALID           = 210,
        FOLDER_OPENWEBCLIENT            = 220,
        FOLDER_REMOVE_INVITATION        = 230,
        FOLDER_MARK_TO_SYNCHRONIZE      = 240,
        DELETE_FOLDER_EVENT             = 300,

        CLIENT_OPEN_DASHBOARD   =   500
    }



    /// <summary>
    /// Each OperationContract method is its own request and reply over the pipe, and one channel
    /// carries one call from IPC_Client.
    /// </summary>
    [ServiceContract]
    public interface IPC
    {
        [OperationContract]
        long? GetDowId(string path, bool isFile);

        [OperationContract]
        string GetDowUsername(string path);

        [OperationContract]
        ExtensionCommands[] GetAllowedCommands(string path);

        /// <summary>
        /// The copy hook reaches this through IPC_Client.SendCommand with DELETE_FOLDER_EVENT and
        /// the source path.
        /// </summary>
        [OperationContract]
        UInt32 GetStatus(ExtensionCommands operation, string path);
    }

    [ServiceContract]
    public interface ServiceIPC
    {
        [OperationContract]
        bool SetSynchronizationState(string sid, bool value);

        [OperationContract]
        bool SetSynchronizationPath(string sid, string path);

        [OperationContract]
        bool IsAlive();
    }
}
