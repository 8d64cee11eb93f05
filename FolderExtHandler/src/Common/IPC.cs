/*
 * Declares the WCF contracts for the named-pipe link between the shell extension and its host
 * processes. ExtensionCommands numbers the menu actions and status queries. IPC lets a client ask
 * about a path: an ID, a user name, the allowed commands, or a status for one command. ServiceIPC
 * is a separate contract with two synchronization setters and a liveness check.
 */
using System.ServiceModel;

namespace GalneLor.Common
{
    //IPC Overview:
    //1. implement IPC interface in server
    //2. implement IPC in client
    //3. get client if a server is running
    //4. get status via client


	public enum ExtensionCommands : int
	{
		/// <summary>
		/// When GetAllowedCommands returns RESERVED, DOWFolderContextMenu.CanShowMenu hides the
		/// whole menu.
		/// </summary>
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
		ICON_SYNCHRONIZED = 140,
		ICON_UNSYNCHRONIZED = 150,
		SYNCHRONIZATIONRUNNING = 160,
		FOLDER_OFFLINE_STARTMAPPING = 190,
		FOLDER_PUBLISH = 200,
		FOLDER_DROPPOINTVALID = 210,
		FOLDER_OPENWEBCLIENT = 220,
		FOLDER_REMOVE_INVITATION = 230,
		FOLDER_MARK_TO_SYNCHRONIZE  = 240,
		DELETE_FOLDER_EVENT = 300,
		CLIENT_OPEN_DASHBOARD = 500
		
	}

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
		/// Menu actions are sent through this call too: the handlers pass their command and path,
		/// and IPC_Client turns any failure into uint.MaxValue.
		/// </summary>
		[OperationContract]
		uint GetStatus(ExtensionCommands operation, string path);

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
