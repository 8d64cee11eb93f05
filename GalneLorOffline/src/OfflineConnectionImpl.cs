/*
 * Keeps a local folder under startPath in step with a server folder tree, storing per-element
 * metadata in a database file named after the connection inside DatabaseFolder. Init registers a
 * prototype with ConnectionFactory, and the factory calls ConnectionBuilder to make real
 * instances, whose constructor builds PathConverter, DBHelper, FSHelper and OfflineManager through
 * InitHelper. Connect checks the root folder and the login, rebuilds those helpers, hooks the
 * manager's events, starts it and holds a lock file; Disconnect undoes these steps. Mapping and
 * unmapping run under the DBHelper.Updating lock. Unmapping also holds the Synchronizing
 * semaphore, which is handed to FSHelper and user commands, so these edits do not overlap a
 * synchronization pass.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Data.Database;
using GalneLor.Logging;
using System.Threading;
using GalneLor.Offline.UserIPC;
using GalneLor.Offline.Helper;

namespace GalneLor.Offline
{
    public class OfflineConnectionImpl : OfflineConnection
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER with one subkey per connection;
        /// ShowDeleteConfirmation finds this connection's subkey by its "Name" value.
        /// </summary>
        private static String CONNECTIONS = "SOFTWARE\\velvaza\\GalneLor Client\\Connections";

        /// <summary>
        /// One instance is handed to FSHelper and also used by CreateDirectories, so both take
        /// "now" from the same object.
        /// </summary>
        private readonly SynchronizationHelper _synchronizationHelper=new SynchronizationHelper();
        
        /// <summary>
        /// Registers a prototype built with the parameterless constructor; it never runs
        /// InitHelper, so its helper properties stay null and it is only used for
        /// ConnectionBuilder.
        /// </summary>
        public static void Init()
        {
            ConnectionFactory.GetInstance().RegisterConnection(ConnectionType.OFFLINE, new OfflineConnectionImpl());
        }

        /// <summary>
        /// Runs once per process, before the program's start calls Init, which registers a
        /// prototype instance; ConnectionFactory later uses that instance's ConnectionBuilder to
        /// create real connections.
        /// </summary>
        static OfflineConnectionImpl()
        {
            // GetDatabasePath and Rename build "<connection name>.db" inside this folder, and
            // CreateRequiredSyncFolders creates it on demand.
            DatabaseFolder = Path.Combine(Common.Data.MainDirectory, "SyncDBs");
        }

        #region properties

        /// <summary>
        /// A public static field shared by every connection in the process; changing it moves where
        /// all later database paths point.
        /// </summary>
        public static string DatabaseFolder;

        //Stream of the lock file to block other instances from synchronizing against same home folder
        private FileStream _lockFileStream;
        /// <summary>
        /// Backing value for SynchronizationUpload; the setter also copies it to
        /// OfflineManager.PushTime, and Connect passes it to OfflineManager.Start.
        /// </summary>
        private int _syncUpload;
        /// <summary>
        /// Backing value for SynchronizationDownload, mirrored to OfflineManager.PullTime and
        /// passed to OfflineManager.Start.
        /// </summary>
        private int _syncDownload;

        protected bool bThereisSymbLink;
        
        public IOfflineManager OfflineManager { get; internal set; }

        /// <summary>
        /// Used only for the prototype in Init: it sets no semaphore or helpers, so calling
        /// connection members on it would hit null properties.
        /// </summary>
        internal OfflineConnectionImpl()
        {

        }

        /// <summary>
        /// Builds a working connection: the semaphore comes first because InitHelper passes it to
        /// FSHelper, and the helpers exist right away so properties such as SynchronizationUpload
        /// can be set before Connect.
        /// </summary>
        public OfflineConnectionImpl(ICommunicationService communication, string connName, string _login, string _pass, string _rootUrl, string _rootPath, int _timeout = 100000)
            : base(communication, connName, _login, _pass, _rootUrl, _rootPath, _timeout)
        {
            // Initial and maximum count of 1, so only one holder at a time; unlike a Mutex, a
            // Semaphore may be released by a thread other than the one that waited.
            Synchronizing = new Semaphore(1, 1);
            NeedsStartUpSynch = true;
            InitHelper();
        }

        public override string GetPathExtension()
        {
            return base.GetPathExtension();
        }

        public override string GetUrlFromPath(string path)
        {
            return OfflineManager.GetUrlFromPath(path, true);
        }

        public override string GetPathFromUrl(string path)
        {
            return OfflineManager.GetPathFromUrl(path);
        }

        public string GetFullPathFromPath(string folder_path)
        {
            // Path.Combine returns folder_path unchanged when it is already rooted, so an absolute
            // argument ignores ConnectionRoot.
            return Path.Combine(ConnectionRoot, folder_path);
        }

        public bool HasMappedElements
        {
            // Queries the database on each read; nothing is cached here.
            get { return DBHelper.GetHasMappedElements(); }
        }

        #region things to move from init to initial connection

        public OfflinePathConverter PathConverter { get; internal set; }
        public IDatabaseHelper DBHelper { get; internal set; }
        public MetaDataEvent.IFileSystemHelper FSHelper { get; internal set; }

        #endregion

        /// <summary>
        /// The order matters: DatabaseFolder must exist before DatabaseHelper gets its file path,
        /// PathConverter is passed to both DBHelper and FSHelper, and OfflineManager is built last
        /// so every other helper is already set on this instance.
        /// </summary>
        private void InitHelper()
        {
            CreateRequiredSyncFolders();

            PathConverter = new OfflinePathConverter(ConnectionRoot, rootUrl);
            // UnmapPath and RemoveUnmappedChildren first move an element to a temp name in this
            // folder, then delete it there.
            DeleteDirectory = Path.Combine(startPath, "TMP");
            StatusInfo = new StatusInformation();
            // The database is also given ConnectionRoot in its relative form.
            DBHelper = new DatabaseHelper(GetDatabasePath(), PathConverter.AbsoluteToRelative(ConnectionRoot));
            // FileSystemService is already set here because property initializers run before any
            // constructor body.
            FSHelper = new MetaDataEvent.FileSystemHelper(LogSource, ConnectionRoot, Synchronizing,
                DBHelper, FileSystemService, PathConverter, StatusInfo, _synchronizationHelper);
            // Replaces any earlier manager; Connect calls InitHelper again, so subscriptions
            // always go to the newest instance.
            OfflineManager = new OfflineManager(this, 2, 30);
        }

        /// <summary>
        /// Only StatusInfo is replaced; FSHelper keeps the StatusInformation it was given in
        /// InitHelper.
        /// </summary>
        public void CreateStatusInfoForTest()
        {
            StatusInfo = new StatusInformation();
        }

        public StatusInformation StatusInfo { get; private set; }


        public Semaphore Synchronizing { get; private set; }

        /// <summary>
        /// Defaults to the process-wide service from Common.Data; the internal setter lets code in
        /// the same assembly swap it, but helpers built earlier keep the instance they were given.
        /// </summary>
        public IFileSystemService FileSystemService { get; internal set; } = Common.Data.FileSystemService;

        public int SynchronizationUpload
        {
            get { return _syncUpload; }
            // OfflineManager must be set, so this throws on the prototype instance from Init.
            set
            {
                _syncUpload = value;
                OfflineManager.PushTime = value;
            }
        }

        public int SynchronizationDownload
        {
            get { return _syncDownload; }
            // Same as the upload setter: the value is forwarded to OfflineManager.PullTime, which
            // must be non-null.
            set
            {
                _syncDownload = value;
                OfflineManager.PullTime = value;
            }
        }

        private ConflictSolvingMode _autoConflictSolving;


        /// <summary>
        /// Read in OfflineManager_ConflictOccured: Client or Server makes conflicts resolve
        /// automatically, and any other mode passes them to ConflictOccured subscribers.
        /// </summary>
        public ConflictSolvingMode AutoConflictSolving
        {
            get { return _autoConflictSolving; }
            set
            {
                _autoConflictSolving = value;
            }
        }

        /// <summary>
        /// Reads the registry on every access. It returns the stored flag for the first subkey
        /// whose Name equals this connection's name, and true when the key, a matching subkey or
        /// its Name is missing.
        /// </summary>
        public bool ShowDeleteConfirmation
        {
            get
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(CONNECTIONS);
                if (regKey != null)
                {
                    var subNames = regKey.GetSubKeyNames();
                    foreach (var subName in subNames)
                    {
                        using (var connectionKey = regKey.OpenSubKey(subName))
                        {
                            if (connectionKey != null)
                            {
                                var name = connectionKey.GetValue("Name");
                                if (name != null)
                                {
                                    // An ordinal, case-sensitive comparison; the first matching
                                    // subkey wins even if others share the name.
                                    if (name.ToString() == this.name)
                                    {
                                        // A missing value defaults to 1, so confirmation stays on
                                        // unless it is explicitly set.
                                        var showDeleteConfirmation = connectionKey.GetValue("ShowDeleteConfirmation", 1).ToString();
                                        int showDelVal;
                                        // A failed parse leaves 0: "0" gives false, "1" or "2"
                                        // gives true, and "abc" gives false.
                                        int.TryParse(showDeleteConfirmation, out showDelVal);
                                        return showDelVal != 0;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
        }

        public String ConnectionRoot
        {
            get
            {
                // Combines startPath with the path extension and strips one trailing backslash,
                // e.g. "C:\Sync\Conn\" becomes "C:\Sync\Conn", so later Combine and prefix checks
                // see no trailing separator.
                var root = MetaData.ConvertPath(Path.Combine(startPath, GetPathExtension()));
                if (root.EndsWith("\\"))
                    root = root.Substring(0, root.Length - 1);
                return root;
            }
        }

        public String DeleteDirectory { get; internal set; }

        /// <summary>
        /// Raised only when AutoConflictSolving is neither Client nor Server; with no subscriber,
        /// this class leaves those conflicts unresolved.
        /// </summary>
        public event OfflineManager.ConflictOccuredEventHandler ConflictOccured;
        public event EventHandler StartUpSyncStarted;
        public event EventHandler StartUpSyncCompleted;


        #endregion


        /// <summary>
        /// Deletes any existing lock file, then creates it again and keeps the stream open until
        /// UnlockSyncFolder. If the delete or create fails, for example while another process holds
        /// the file, the error is only logged and Connect goes on.
        /// </summary>
        private void LockSyncFolder()
        {
            try
            {
                var filename = Path.Combine(ConnectionRoot, ".galnelor.lock");
                if (FileSystemService.ExistsFile(filename))
                    FileSystemService.DeleteFile(filename, false);

                _lockFileStream = FileSystemService.CreateFile(filename);
                // The file is hidden so it does not show up as normal content of the sync folder.
                FileSystemService.AddFileAttribute(filename, System.IO.FileAttributes.Hidden);
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "Could not create lock-file: " + e);
            }
        }

        /// <summary>
        /// Does nothing when no lock is held, so Disconnect can call it after a Connect that failed
        /// before locking.
        /// </summary>
        private void UnlockSyncFolder()
        {
            try
            {
                if (_lockFileStream == null)
                    return;
                _lockFileStream.Close();
                _lockFileStream = null;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "Error releasing lock-filestream: " + e);
            }
        }

        /// <summary>
        /// Moves the sync folder first and then the database file, moving the folder back if the
        /// database move fails. Both old paths come from the current name, so this must run before
        /// the connection's name changes; the in-memory name and PathConverter are not updated
        /// here.
        /// </summary>
        public bool Rename(string newName)
        {
            var oldOfflinePath = Path.Combine(startPath, GetPathExtension());
            var newOfflinePath = Path.Combine(startPath, newName);
            var oldDatabasePath = GetDatabasePath();
            var newDatabasePath = Path.Combine(DatabaseFolder, newName + ".db");
            try
            {
                // Makes sure the source folder exists (no effect if it does) so the move has
                // something to move.
                Directory.CreateDirectory(oldOfflinePath);
                FileSystemService.MoveSecure(true, oldOfflinePath, newOfflinePath);
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "Could not rename sync folder: " + e);
                return false;
            }

            try
            {
                FileSystemService.MoveSecure(false, oldDatabasePath, newDatabasePath);
            }
            catch (Exception e)
            {
                // Undoes the folder move so folder and database stay paired under the old name.
                FileSystemService.MoveSecure(true, newOfflinePath, oldOfflinePath);
                Log.WriteError(LogSource, "Could not rename sync database: " + e);
                return false;
            }
            return true;
        }

        public void UpdateOfflinePathInPathConverter(string newName)
        {
            // Rename only moves files; this is the separate step that points PathConverter at the
            // new folder.
            PathConverter.UpdateOfflinePath(Path.Combine(startPath, newName));
        }

        public string GetDatabasePath()
        {
            // The file name comes from name at call time, so it changes as soon as the
            // connection's name changes.
            return Path.Combine(DatabaseFolder, name + ".db");
        }

        /// <summary>
        /// Creates or updates database entries for every parent of toMap and for toMap itself, then
        /// marks toMap as a mapped folder. Everything runs in one transaction under
        /// DBHelper.Updating, and any exception is logged and swallowed, so the caller gets no sign
        /// of failure.
        /// </summary>
        public void MapPath(ComEntry toMap, List<ComEntry> parents)
        {
            lock (DBHelper.Updating)
            {
                Log.Trace(OfflineManager.LogSource, "Mapping path", toMap.url);

                using (var ctx = DBHelper.GetNewContext())
                {
                    DBHelper.OpenConnection(ctx);
                    try
                    {

                        using (var transaction = DBHelper.BeginTransaction(ctx))
                        {
                            // Reverses the caller's list in place, so parents are handled in the
                            // opposite order to how they were passed, and the caller sees the
                            // reversed list afterwards.
                            parents.Reverse();

                            foreach (var parent in parents)
                            {
                                var relPath = PathConverter.AbsoluteToRelative(parent.url);
                                var mdata = DBHelper.GetMetaDataByPath(ctx, relPath);
                                // A missing parent gets directories and unmapped entries created;
                                // an existing one only gets its DowId updated, and an id of 0
                                // leaves the stored value as is.
                                if (mdata == null)
                                {
                                    Log.Trace(OfflineManager.LogSource, "Parent does not exist, creating new entry", parent.url, parent.id);
                                    CreateDirectories(ctx, parent.url, parent.id, false);
                                }
                                else
                                {
                                    if (parent.id != 0)
                                    {
                                        Log.Trace(OfflineManager.LogSource, "Parent exists, setting id", parent.url, parent.id);
                                        mdata.DowId = parent.id;
                                    }
                                }
                            }
                            // Saved before looking up the target, so the target lookup and its
                            // creation work against the parent entries just added.
                            DBHelper.SaveChanges(ctx, true);

                            //also map target directory
                            var newRelPath = PathConverter.AbsoluteToRelative(toMap.url);
                            var newMData = DBHelper.GetMetaDataByPath(ctx, newRelPath);

                            if (newMData == null)
                            {
                                Log.Trace(OfflineManager.LogSource, "MetaData-entry does not exist, creating new one", toMap.url, toMap.id);
                                // Creates any missing directories up to the target and marks the
                                // new entries as mapped with toMap.id.
                                CreateDirectories(ctx, toMap.url, toMap.id, true);
                                DBHelper.SaveChanges(ctx, true);
                                Crc = 0; //force folder tree to be resent to server & loaded from server
                                transaction.Commit();
                            }
                            else
                            {
                                // A folder that is already mapped is left untouched; only the
                                // parents' entries saved above are committed.
                                if (!newMData.IsMappedFolder)
                                {
                                    Log.Trace(OfflineManager.LogSource, "MetaData-entry exists, marking as mapped", toMap.url, toMap.id);
                                    newMData.IsMappedFolder = true;
                                    // Clearing the remote sync time and the children's mapping,
                                    // then saving, all happens inside the same transaction as the
                                    // parents.
                                    newMData.LastSynchronizationRemote = null;
                                    if (toMap.id != 0)
                                    {
                                        newMData.DowId = toMap.id;
                                    }
                                    DBHelper.UnmapChildren(ctx, newRelPath);
                                    DBHelper.SaveChanges(ctx, true);
                                    Crc = 0; //force folder tree to be resent to server & loaded from server
                                    transaction.Commit();
                                }
                                else
                                {
                                    // Commits the parent changes even though the target was
                                    // already mapped.
                                    transaction.Commit();
                                }
                            }

                            // Runs in every branch once the transaction is committed; it is
                            // skipped when the manager has no SyncWorker, e.g. before Start.
                            if (OfflineManager.SyncWorker != null)
                            {
                                OfflineManager.SyncWorker.OnElementChanged(toMap.url);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Log.WriteError(OfflineManager.LogSource, "Mapping path" + toMap.url + " Exception: " + e);
                    }
                    finally
                    {
                        DBHelper.CloseConnection(ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the mapping for path: with deleteFolder false it only clears the flag; otherwise
        /// it deletes the entries for the path and its children and moves the folder away. Pass
        /// stopSynchThread false only if the caller already holds Synchronizing, because the
        /// semaphore has a count of 1 and a second WaitOne on it would block forever.
        /// </summary>
        public bool UnmapPath(string path, bool deleteFolder = true, bool stopSynchThread = true)
        {
            if (stopSynchThread)
                Synchronizing.WaitOne();

            Log.Trace(OfflineManager.LogSource, "Unmapping path",path);
            try
            {
                // Always taken after the semaphore, the same order as RemoveUnmappedChildren.
                lock (DBHelper.Updating)
                {
                    using (var ctx = DBHelper.GetNewContext())
                    {
                        DBHelper.OpenConnection(ctx);
                        try
                        {
                            var relPath = PathConverter.AbsoluteToRelative(path);
                            var mdata = DBHelper.GetMetaDataByPath(ctx, relPath);
                            if (mdata != null)
                            {
                                using (var transaction = DBHelper.BeginTransaction(ctx))
                                {

                                    // The quick path keeps all child entries and files and only
                                    // flags the folder as no longer mapped.
                                    if (!deleteFolder)
                                    {
                                        try
                                        {
                                            mdata.IsMappedFolder = false;
                                            DBHelper.SaveChanges(ctx, true);
                                            transaction.Commit();
                                            return true;
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(OfflineManager.LogSource, LogLevel.Error, "Error unmapping directory: " + e, path);
                                            Log.WarnUser(new Warning(WarningEnum.ElementInUse, e.ToString(), path));
                                            transaction.Rollback();
                                            return false;
                                        }
                                    }


                                    // Child entries are deleted before the folder's own entry is
                                    // handled.
                                    var subElements = DBHelper.GetChildrenFrom(ctx, relPath);
                                    foreach (var element in subElements)
                                    {
                                        DBHelper.DeleteMetaData(ctx, element);
                                    }


                                    Crc = 0; //zero out crc
                                    // The root entry "\" is kept but flagged as unmapped, and path
                                    // is switched to OfflinePath so the whole offline folder is
                                    // moved away below.
                                    if (relPath.Equals("\\"))
                                    {
                                        Log.Trace(OfflineManager.LogSource, "Resetting ROOT while unmapping", mdata.PathString);
                                        path = PathConverter.OfflinePath;
                                        mdata.IsMappedFolder = false;
                                        mdata.LastSynchronizationRemote = null;
                                    }
                                    else
                                    {
                                        Log.Trace(OfflineManager.LogSource, "Deleting element while unmapping", mdata.PathString);
                                        DBHelper.DeleteMetaData(ctx, mdata);
                                    }
                                    DBHelper.SaveChanges(ctx, true);

                                    // Registered before the move, so the move itself is not picked
                                    // up as a user deletion.
                                    FSHelper.AddIgnoreEvent(MetaDataEvent.MetaDataEventType.Delete, path);


                                    // The folder is moved to a temp name in DeleteDirectory and
                                    // the transaction commits only after the move succeeds; a
                                    // failed move rolls back the database and warns the user that
                                    // the element is in use.
                                    var delDirName = FileSystemService.GetTempNameInDirectory(true, DeleteDirectory);
                                    try
                                    {
                                        FileSystemService.Move(true, path, delDirName);
                                        transaction.Commit();
                                        FileSystemService.DeleteDirectory(delDirName, true);
                                        Log.Trace(OfflineManager.LogSource, "Directory deleted successfully", path);
                                        //but still recreate the root directory if it was unmapped (needed for start-upsync crc)
                                        if (relPath.Equals("\\"))
                                            FileSystemService.CreateDirectory(PathConverter.OfflinePath);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(OfflineManager.LogSource, LogLevel.Error, "Error deleting directory: " + e,
                                            path);
                                        Log.WarnUser(new Warning(WarningEnum.ElementInUse, e.ToString(), path));
                                        transaction.Rollback();
                                        return false;
                                    }
                                }


                            } else  //unmapping path might not be existing (ex: unamapped elements)
                                return false;
                        }
                        catch (Exception e)
                        {
                            Log.WriteError(OfflineManager.LogSource, "Unmapping path" + path + " Exception: " + e);
                            return false;
                        }
                        finally
                        {
                            DBHelper.CloseConnection(ctx);
                        }
                    }
                    // Also reached on the deleteFolder false path, whose early return skips it,
                    // and whenever no exception or early return happened.
                    return true;
                }
            }
            finally
            {
                // Released only if this call waited, which keeps the semaphore count balanced.
                if (stopSynchThread)
                    Synchronizing.Release();
            }
        }

        /// <summary>
        /// Deletes, from disk and database, the children of path that are neither mapped nor have a
        /// mapped descendant. Each one is handled in its own transaction, so a failure returns
        /// false with earlier deletions already committed. Unlike UnmapPath it always takes
        /// Synchronizing, so the caller must not hold it.
        /// </summary>
        public bool RemoveUnmappedChildren(string path)
        {
            Synchronizing.WaitOne();
            Log.Trace(OfflineManager.LogSource, "Deleting unmapped children in path", path);
            try
            {
                lock (DBHelper.Updating)
                {
                    using (var context = DBHelper.GetNewContext())
                    {
                        DBHelper.OpenConnection(context);
                        try
                        {
                            var relPath = PathConverter.AbsoluteToRelative(path);
                            // Evaluated once up front against the current database state, then
                            // consumed by the loop below.
                            var elementsToDelete =
                                DBHelper.GetChildrenFrom(context, relPath)
                                    .Where(c => !DBHelper.IsMapped(context, c.PathString, false)
                                        && !DBHelper.IsChildMapped(context, c.PathString))
                                    .ToList();
                            // Elements leave the list only after a successful move, or as children
                            // of a deleted folder; any failure returns. For example, folder A
                            // holding A\x plus file B: the first pass removes A and A\x, and the
                            // second handles B.
                            while (elementsToDelete.Count > 0)
                            {
                                var element = elementsToDelete[0];
                                var elementToDeleteAbsolutePath = PathConverter.RelativeToAbsolute(element.PathString);
                                using (var transaction = DBHelper.BeginTransaction(context))
                                {
                                    DBHelper.DeleteMetaData(context, element);
                                    if (element.IsFolder)
                                    {
                                        // A folder's children are deleted along with it and
                                        // dropped from the list, since their files leave with the
                                        // folder's move.
                                        foreach (var childElement in DBHelper.GetChildrenFrom(context, element.PathString))
                                        {
                                            DBHelper.DeleteMetaData(context, childElement);
                                            elementsToDelete.Remove(childElement);
                                        }
                                    }
                                    DBHelper.SaveChanges(context, true);

                                    FSHelper.AddIgnoreEvent(MetaDataEvent.MetaDataEventType.Delete, elementToDeleteAbsolutePath);


                                    var delDirName = FileSystemService.GetTempNameInDirectory(element.IsFolder, DeleteDirectory);
                                    try
                                    {
                                        // The move must succeed before the commit; TryDelete
                                        // afterwards only cleans the temp copy.
                                        FileSystemService.MoveSecure(element.IsFolder, elementToDeleteAbsolutePath, delDirName);
                                        transaction.Commit();
                                        FileSystemService.TryDelete(element.IsFolder, delDirName);
                                        Log.Trace(OfflineManager.LogSource, "Element deleted successfully", elementToDeleteAbsolutePath);
                                        elementsToDelete.Remove(element);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(OfflineManager.LogSource, LogLevel.Error, "Error deleting element: " + e,
                                            elementToDeleteAbsolutePath);
                                        Log.WarnUser(new Warning(WarningEnum.ElementInUse, e.ToString(), elementToDeleteAbsolutePath));
                                        transaction.Rollback();
                                        return false;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteError(OfflineManager.LogSource, "Deleting unmapped children in " + path + " Exception: " + e);
                            return false;
                        }
                        finally
                        {
                            DBHelper.CloseConnection(context);
                        }
                    }
                    return true;
                }
            }
            finally
            {
                Synchronizing.Release();
            }
        }

        /// <summary>
        /// Creates the database if needed before the query, so this works before Connect.
        /// </summary>
        public bool IsMapped(string path)
        {
            string relPath = PathConverter.AbsoluteToRelative(path);
            DBHelper.CheckCreateDatabase(FileSystemService);
            return DBHelper.IsMapped(relPath, true);
        }

        /// <summary>
        /// Unlike IsMapped, this does not call CheckCreateDatabase first.
        /// </summary>
        public bool IsChildMapped(string path)
        {
            string relPath = PathConverter.AbsoluteToRelative(path);
            return DBHelper.IsChildMapped(relPath);
        }

        public String AbsoluteToRelative(String path)
        {
            return PathConverter.AbsoluteToRelative(path);
        }

        public List<MetaData> GetMappedFolders()
        {
            return DBHelper.GetMappedFolders();
        }

        public void SynchronizeFolder(string url)
        {
            // Queues a sync request with FSHelper; the work runs on its schedule, not in this
            // call.
            FSHelper.AddSynchEvent(url);
        }

        /// <summary>
        /// Walks up from path collecting directories missing on disk, then creates them top-down
        /// and adds an entry for each one not in the database, every entry getting the same dowId
        /// and isMapped. E.g. for C:\R\a\b with only C:\R present, the list is [C:\R\a\b, C:\R\a]
        /// and a is created before b. If path already exists, nothing is created or recorded. New
        /// entries are only added to ctx, so the caller must SaveChanges.
        /// </summary>
        private void CreateDirectories(IDOWContext ctx, string path, long dowId, bool isMapped)
        {
            var toCreate = new List<string>();
            var curPath = path;
            while (!FileSystemService.ExistsDirectory(curPath))
            {
                toCreate.Add(curPath);
                curPath = Path.GetDirectoryName(curPath);
            }

            //lock for syncing; ignore if on connection-thread
            try
            {
                FSHelper.QueueSemaphore.WaitOne();
                foreach (var dir in Enumerable.Reverse(toCreate))
                {
                    // Registered before the directory is created, so the file watcher does not
                    // report the creation back as a local change.
                    FSHelper.AddIgnoreEvent(MetaDataEvent.MetaDataEventType.Create, dir);

                    var relPath = PathConverter.AbsoluteToRelative(dir);

                    OfflineFileHelper.CreateDirectory(dowId, dir);

                    var now = _synchronizationHelper.GetNow();

                    // This lookup uses the overload without ctx, so entries added to ctx earlier
                    // in this call are not part of it.
                    var mdata = DBHelper.GetMetaDataByPath(relPath);
                    if (mdata == null)
                    {
                        mdata = new MetaData
                        {
                            IsDeleted = false,
                            PathString = relPath,
                            IsMappedFolder = isMapped,
                            IsFolder = true,
                            DowId = dowId,
                            LastSynchronizationRemote = DateTime.MinValue.ToUniversalTime(),
                            LastModified = now,
                            LastSynchronizationLocal = now,
                            LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(true, dir)
                        };
                        ctx.AddToMetaData(mdata);
                    }
                }
            }
            finally
            {
                FSHelper.QueueSemaphore.Release();
            }

        }

        /// <summary>
        /// Called by ConnectionFactory on the prototype registered in Init; each call returns a
        /// fully built instance.
        /// </summary>
        public override Connection ConnectionBuilder(ICommunicationService communication, string connName,
            string _login, string _pass, string _rootUrl, string _rootPath, int _timeout = 100000)
        {
            return new OfflineConnectionImpl(communication, connName, _login, _pass, _rootUrl, _rootPath, _timeout);
        }

        /// <summary>
        /// Only an Unauthorized server error counts as a failed login; any other result, including
        /// other server errors, returns true.
        /// </summary>
        public bool CheckLogin()
        {
            var entry = new ComEntry(rootUrl, false);
            var ret = Communication.Exists(entry);
            if (ret.ServerEx != null && ret.ServerEx.Code == ServerExceptionType.Unauthorized)
            {
                Log.Write(OfflineManager.LogSource, LogLevel.Error, "Login failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns -1 if already running, the root cannot be created or start-up throws; 5 if the
        /// root is missing but its database exists; -5 on a failed login; 0 on success. The order
        /// matters: folder checks come before the login, and loaded is set and the connection
        /// registered only after the manager has started.
        /// </summary>
        public override int Connect()
        {
            if (loaded == 1)
            {
                Log.WriteWarning(OfflineManager.LogSource, "Synchronization already running!");
                return -1;
            }

            if (!FileSystemService.ExistsDirectory(ConnectionRoot))
            {
                // ConnectionRoot does not exists.
                // check if connection database exists => Show error that 
                // mappings are lost and have to be redone.
                if (FileSystemService.ExistsFile(GetDatabasePath()))
                {
                    Log.WriteWarning(LogSource,
                        "No sync folder existing, but database file exists!");
                    return 5;
                }

                // ConnectionRoot and connection database does not exists.
                // It will be created afterwards anyway.

                // Wait and always check if ConnectionRoot is accessible - if not error.
                if (!CheckConnectionRoot())
                {
                    return -1;
                }
            }


            Crc = 0; // zero out crc, force full refresh

            if (!CheckLogin())
            {
                return -5;
            }
            try
            {
                // Rebuilds every helper, replacing those made in the constructor, so the handlers
                // below attach to fresh instances.
                InitHelper();

                DBHelper.CheckCreateDatabase(FileSystemService);
                FSHelper.FullRefreshNeeded += FSHelper_FullRefreshNeeded;
                OfflineManager.ConflictOccured += OfflineManager_ConflictOccured;
                OfflineManager.StartUpSyncStarted += OfflineManager_StartUpSyncStarted;
                OfflineManager.StartUpSyncCompleted += OfflineManager_StartUpSyncCompleted;
                OfflineManager.Start(SynchronizationUpload, SynchronizationDownload);

                // Taken after the manager starts; a failure to lock is only logged.
                LockSyncFolder();
            }
            catch (Exception e)
            {
                Log.WriteError(OfflineManager.LogSource, "Error starting OfflineManager: " + e);
                try
                {
                    // Undoes any partial start; removing handlers that were never added is a no-op
                    // in C#, and any exception from Disconnect is swallowed.
                    Disconnect(true);
                }
                catch { }
                return -1;
            }

            // Set only after success, so a failed Connect can be retried.
            loaded = 1;

            ConnectionFactory.GetInstance().Add(this);

            if (!DBHelper.GetHasMappedElements())
            {
                Log.WriteInfo(OfflineManager.LogSource, "No folders mapped for synchronization, showing mapping window...");
                // Nothing is mapped yet, so the mapping window is opened at the root.
                OpenTreeView(ConnectionRoot);
            }
            return 0;
        }

        /// <summary>
        /// Tries up to 3 times to create ConnectionRoot, sleeping 1 second after each failure, so
        /// it can block for about 3 seconds before returning false.
        /// </summary>
        private bool CheckConnectionRoot()
        {
            var dirCreated = false;
            var tryCreateConnectionRoot = 0;
            while (!dirCreated && tryCreateConnectionRoot < 3)
            {
                try
                {
                    if (!FileSystemService.ExistsDirectory(ConnectionRoot))
                    {
                        FileSystemService.CreateDirectory(ConnectionRoot);
                    }
                    dirCreated = true;
                }
                catch (System.Exception e)
                {
                    Log.WriteError(LogSource, "Error creating sync direcotry " + ConnectionRoot + Environment.NewLine + e);
                    tryCreateConnectionRoot++;
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return dirCreated;
        }

        /// <summary>
        /// Only the database folder is made here; ConnectionRoot is created in Connect through
        /// CheckConnectionRoot.
        /// </summary>
        private void CreateRequiredSyncFolders()
        {
            if (!FileSystemService.ExistsDirectory(DatabaseFolder))
            {
                FileSystemService.CreateDirectory(DatabaseFolder);
            }
        }


        void FSHelper_FullRefreshNeeded(object sender, EventArgs e)
        {
            // A zero Crc is also what MapPath, UnmapPath and Connect set, so all of them lead the
            // same way to a full refresh.
            Crc = 0;
        }

        /// <summary>
        /// Unlocks, stops the manager, removes the handlers Connect added, clears loaded and
        /// unregisters from the factory; it returns 0 whatever the hard flag is.
        /// </summary>
        public override int Disconnect(bool hard)
        {
            UnlockSyncFolder();

            OfflineManager.Stop();
            OfflineManager.ConflictOccured -= OfflineManager_ConflictOccured;
            OfflineManager.StartUpSyncStarted -= OfflineManager_StartUpSyncStarted;
            OfflineManager.StartUpSyncCompleted -= OfflineManager_StartUpSyncCompleted;
            FSHelper.FullRefreshNeeded -= FSHelper_FullRefreshNeeded;

            loaded = 0;

            ConnectionFactory.GetInstance().Delete(this);
            return 0;
        }

        public override uint ExecuteCommand(ExtensionCommands cmd, string path)
        {
            // Builds a new command object on each call from the current helpers; note that it
            // takes the PathConverter from OfflineManager, not this class's property.
            return UserCommandFactory.MakeCommand(
                    this, cmd, FSHelper, DBHelper, Communication, Synchronizing, OfflineManager.PathConverter, OfflineManager.SyncWorker, OfflineManager.SyncManager)
                    .Execute(path);
        }

        public override bool DoesPathBelongToConnection(String path)
        {
            // A case-insensitive prefix match against the offline path, up to a separator, so a
            // sibling folder that begins with the same name does not match.
            path = path.ToLower();
            // With OfflinePath "C:\Sync\Docs", "c:\sync\docs\a.txt" and "C:\Sync\Docs" itself
            // match because of the appended separator, but "C:\Sync\Docs2\x" does not.
            if ((path + Path.DirectorySeparatorChar).StartsWith(PathConverter.OfflinePath.ToLower() + Path.DirectorySeparatorChar))
            {
                return true;
            }
            return false;
        }

        void OfflineManager_ConflictOccured(object sender, List<ConflictObject> conflicts)
        {
            // Every conflict is logged and shown to the user, whatever the solving mode.
            foreach (var conflict in conflicts)
            {
                var warning = new Warning(WarningEnum.ConflictsOccurred, "Conflict occured: " + conflict, null, dowId: conflict.GetDowId());
                warning.Identifier = conflict.ToString();
                Log.Write(OfflineManager.LogSource, LogLevel.Warning, warning);
                Log.WarnUser(warning);
            }

            // Client pushes and Server pulls, giving every conflict the same solution, then
            // resolution runs and the manager resumes without asking the user.
            if (AutoConflictSolving == ConflictSolvingMode.Client || AutoConflictSolving == ConflictSolvingMode.Server)
            {
                Log.WriteInfo(OfflineManager.LogSource, "Auto-solving of conflicts active: " + AutoConflictSolving);
                var solveAction = ConflictObject.SolveAction.PushToServer;
                if (AutoConflictSolving == ConflictSolvingMode.Server)
                {
                    solveAction = ConflictObject.SolveAction.PullFromServer;
                }

                foreach (var conflict in conflicts)
                {
                    conflict.Solution = solveAction;
                }
                OfflineManager.SolveConflicts(conflicts);
                OfflineManager.ResumeAfterConflicts();
            }
            else
            {
                if (ConflictOccured != null)
                {
                    // With no subscriber, nothing here resolves the conflicts or resumes the
                    // manager.
                    ConflictOccured(sender, conflicts);
                }
            }
        }

        void OfflineManager_StartUpSyncCompleted(object sender, EventArgs e)
        {
            // Forwards the manager's event with its original sender and arguments.
            if (StartUpSyncCompleted != null)
            {
                StartUpSyncCompleted(sender, e);
            }
        }

        void OfflineManager_StartUpSyncStarted(object sender, EventArgs e)
        {
            // Forwards the manager's event with its original sender and arguments.
            if (StartUpSyncStarted != null)
            {
                StartUpSyncStarted(sender, e);
            }
        }

    }
}
