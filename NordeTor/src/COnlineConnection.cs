using System;
using System.Collections.Generic;
using System.Linq;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Online;
using NordeTor.UserIPC;

namespace NordeTor
{
    /// <summary>
    /// The online connection: the server shown as the drive whose requests NordeTorDrive serves.
    /// </summary>
    public class COnlineConnection : OnlineConnectionImpl
    {
        /// <summary>
        /// FILETIME (UTC) of the last F5 pressed in Explorer; 0 when none is waiting.
        /// </summary>
        public static long lastTimeF5Clicked = 0;

        /// <summary>
        /// The open file objects of the drive, by the driver's file object.
        /// </summary>
        private readonly Dictionary<long, FileEntry> fileEntries = new Dictionary<long, FileEntry>();

        private System.Threading.Thread driverThread = null;

        public static void Init()
        {
            ConnectionFactory.GetInstance().RegisterConnection(ConnectionType.WEBDAV, new COnlineConnection());
        }

        /// <summary>
        /// The timeout argument is accepted but never passed on.
        /// </summary>
        public override Connection ConnectionBuilder(ICommunicationService communication, string connName,  string _login, string _pass, string _rootUrl, string _rootPath, int _timeout = 100000)
        {
            return new COnlineConnection(communication, connName, _login, _pass, _rootUrl, _rootPath);
        }

        /// <summary>
        /// Runs once before first use of the type, so the prototype is registered before the
        /// factory is asked for an online connection.
        /// </summary>
        static COnlineConnection()
        {
            // To Force Init.
            Init();
        }
        /// <summary>
        /// Used only for the registered prototype, which carries no credentials and exists just to
        /// call ConnectionBuilder.
        /// </summary>
        private COnlineConnection() { }
        private COnlineConnection(ICommunicationService communication, string connName, string _login, string _pass, string _rootUrl, string _rootPath) : base(communication, connName, _login, _pass, _rootUrl, _rootPath)
        {
            // The drive is taken from the root path given to the constructor.
            base.drive = _rootPath;
        }

        /// <summary>
        /// The drive's root in the online tree, e.g. "k:\Repo" (start path plus name).
        /// </summary>
        public string RootPath => GetPathFromUrl(rootUrl);

        /// <summary>
        /// The server url of a name of the drive, e.g. "\docs\a.txt" (the root is "\").
        /// </summary>
        public string GetUrlFromDriveName(string name) => rootUrl + name.TrimEnd('\\').Replace('\\', '/');

        /// <summary>
        /// The entries directly below a folder, in path order.
        /// </summary>
        public IEnumerable<DirEntry> GetChildren(DirEntry dir)
        {
            string prefix = dir.path.TrimEnd('\\') + "\\";
            return Upper_bound(prefix, true).Where(e => e.path.IndexOf('\\', prefix.Length) < 0);
        }

        /// <summary>
        /// True for a folder that the copy hook's event marked (MarkFolderToDelete), or one inside
        /// it: its content goes with the marked folder's own delete on the server.
        /// </summary>
        public bool IsMarkedToDelete(DirEntry dir) => foldersToDelete.Any(p => (dir.path.TrimEnd('\\') + "\\").StartsWith(p));

        /// <summary>
        /// Opens the database and the upload queue, mounts the drive and starts its thread;
        /// loaded is 1 while the drive runs. -1 when the driver refuses the drive.
        /// </summary>
        public override int Connect()
        {
            base.Connect();
            if (driverThread != null)
                return 0;
            driverThread = NordeTorDrive.StartDriverThread(this, Communication);
            if (driverThread == null)
            {
                base.Disconnect(true);
                return -1;
            }
            driverThread.Start();
            loaded = 1;
            return 0;
        }

        public override int Disconnect(bool hard)
        {
            if (driverThread != null)
            {
                NordeTorDrive.StopDriverService(this);
                driverThread.Join(10000);
                driverThread = null;
            }
            loaded = 0;
            ClearEntries();
            lock (fileEntries)
                fileEntries.Clear();
            return base.Disconnect(hard);
        }

        public override bool IsRoot(DirEntry dir)
        {
            return new ByPath().Compare(dir, new DirEntry(RootPath, false)) == 0;
        }

        /// <summary>
        /// Gives the driver the final status of a request that was answered STATUS_PENDING.
        /// </summary>
        public override uint EndOfTheClosePending(long lpirpValue, DirEntry dir, uint status)
        {
            return (uint)NordeTorDrive.AnswerPending(lpirpValue, (int)status);
        }

        public override uint ExecuteCommand(ExtensionCommands cmd, string path)
        {
            return UserCommandFactory.MakeCommand(Communication, cmd).Execute(GetUrlFromPath(path));
        }

        /// <summary>
        /// Tells Explorer that an entry changed or went; eventId 0 takes the shell event from the
        /// type and whether the entry is a file.
        /// </summary>
        public void PostMessageToExplorer(DirEntry dir, DirEntry.MessageType type, uint eventId)
        {
            if (eventId == 0)
            {
                eventId = type == DirEntry.MessageType.M_Deleted
                    ? (dir.isfile ? ExplorerMsgEH.SHCNE_DELETE : ExplorerMsgEH.SHCNE_RMDIR)
                    : (dir.isfile ? ExplorerMsgEH.SHCNE_UPDATEITEM : ExplorerMsgEH.SHCNE_UPDATEDIR);
            }
            string name = drive[0] + ":" + dir.path.Substring(RootPath.Length);
            ExplorerMsgEH.GetInstance().NewExplorerMsg(this, new ExplorerMsg { bShell = true, type = eventId, name = name.Length > 2 ? name : name + "\\", url = dir.url });
        }

        public void AddFE(FileEntry file)
        {
            lock (fileEntries)
                fileEntries[file.lFileObject] = file;
        }

        public FileEntry FindFE(long lFileObject)
        {
            lock (fileEntries)
                return fileEntries.TryGetValue(lFileObject, out FileEntry file) ? file : null;
        }

        public bool IsEmptyFE()
        {
            lock (fileEntries)
                return fileEntries.Count == 0;
        }

        public bool DeleteFEbyKey(long lFileObject)
        {
            lock (fileEntries)
                return fileEntries.Remove(lFileObject);
        }
    }
}
