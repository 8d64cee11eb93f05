/*
 * Runs offline synchronization for one connection by taking its database, file-system and
 * communication components and building a SynchronizationManager worker plus a SynchronizedManager
 * around the connection root. Start fixes the root folder's capitalization, recreates the delete
 * directory, fills in a missing server id for the root entry, and then starts the SyncManager,
 * file events and worker thread in that order. Conflicts reported by the worker take the shared
 * Synchronizing semaphore, which is held until ResumeAfterConflicts releases it; ConflictSolving
 * serializes solve runs. Status events from the helpers are merged into the connection's
 * StatusInformation and raised again as StatusChanged. ConflictObject bundles the database,
 * file-system and server views of one conflicting entry with the chosen solution.
 */
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Data;
using GalneLor.Data.Database;
using GalneLor.Logging;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Offline.Synchronization;
using GalneLor.Common.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;


namespace GalneLor.Offline
{
        /// <summary>
        /// Coordinates the components of one offline connection. Most members need the
        /// connection-taking constructor, because they forward to objects that only that
        /// constructor assigns.
        /// </summary>
        public class OfflineManager : IOfflineManager
        {
                public const string GALNELOR_ID_FILE = ".galnelor";
                public const string GALNELOR_LOCK_FILE = ".galnelor.lock";
                
                /// <summary>
                /// 20971520 bytes is 20 × 1024 × 1024, that is 20 MiB.
                /// </summary>
                public const long MIN_FREE_BYTES = 20971520;
                /// <summary>
                /// 5242880 bytes is 5 × 1024 × 1024, that is 5 MiB.
                /// </summary>
                public const long DOWNLOAD_BUFFER_BYTES = 5242880;

                /// <summary>
                /// Raised with null event arguments by StartStartUpSynchronization.
                /// </summary>
                public event EventHandler StartUpSyncStarted;
                public event EventHandler StartUpSyncCompleted;

                /// <summary>
                /// Raised from SyncWorker_ConflictOccured only after Synchronizing has been taken,
                /// so handlers run while synchronization is held back.
                /// </summary>
                public event ConflictOccuredEventHandler ConflictOccured;

                public string LogSource { get; set; }

                /// <summary>
                /// Indicates if the local filesystem is synchronized with the server.
                /// </summary>
                public bool IsSynchronized { get; private set; }
                /// <summary>
                /// Indicates if there are unsolved conflicts in the filesystem that
                /// keep the filesystem from being synchronized 
                /// </summary>
                public bool HasConflicts { get; private set; }
                /// <summary>
                /// Indicates if the synchronization-module is running
                /// </summary>
                public bool IsSynchronizationRunning { get; private set; }
                /// <summary>
                /// Set to false by the constructor and by Stop; it is set to true only from outside
                /// through the public setter.
                /// </summary>
                public bool IsStartupDone { get; set; }

                /// <summary>
                /// Holds the constructor argument cast to OfflineConnectionImpl; StatusInfo and
                /// GetConnectionRoot read through it.
                /// </summary>
                public OfflineConnectionImpl Connection { get; private set; }

                /// <summary>
                /// TimeSpan in seconds on when files should be pushed.
                /// </summary>
                public int PushTime { get { return SyncWorker.PushTime; } set { SyncWorker.PushTime = value; } }
                /// <summary>
                /// TimeSpan in seconds on when files should be pulled.
                /// </summary>
                public int PullTime { get { return SyncWorker.PullTime; } set { SyncWorker.PullTime = value; } }

                /// <summary>
                /// References to the SynchronizationManager-component of the module
                /// </summary>
                public SynchronizationManager SyncWorker { get; private set; }
                /// <summary>
                /// References to the DatabaseHelper-component of the module
                /// </summary>
                public IDatabaseHelper DBHelper { get; private set; }
                /// <summary>
                /// References to the FileSystemGateway-component of the module
                /// </summary>
                public IFileSystemService FileSystemService { get; private set; }
                /// <summary>
                /// References to the FileSystemMonitor-component of the module
                /// </summary>
                public IFileSystemHelper FSHelper { get; private set; }

                /// <summary>
                /// Copied from the connection; Start empties this folder by deleting and recreating
                /// it as a hidden directory.
                /// </summary>
                public string DeleteDirectory { get; private set; }

                /// <summary>
                /// References to the OfflinePathConverter-instance of the module
                /// </summary>
                public OfflinePathConverter PathConverter { get; private set; }

                /// <summary>
                /// Tracks the synchronized state under the connection root and reports changes
                /// through SyncStateChanged.
                /// </summary>
                public SynchronizedManager SyncManager { get; private set; }
                /// <summary>
                /// Taken from the connection, so every holder of that connection shares this gate.
                /// A conflict report takes one count and ResumeAfterConflicts returns it.
                /// </summary>
                public Semaphore Synchronizing { get; private set; }
                /// <summary>
                /// Count 1 of 1, used as a lock. A Semaphore has no owning thread, so
                /// SolveConflicts can take it on the caller's thread and release it on its worker
                /// thread.
                /// </summary>
                public Semaphore ConflictSolving { get; private set; }
                public ICommunicationService Communication { get; private set; }
                public IGuiHelper GuiHelper { get; set; }

                /// <summary>
                /// Lives on the connection and is also handed to every StartUp, so all of them
                /// update one shared object.
                /// </summary>
                public StatusInformation StatusInfo { get { return Connection.StatusInfo; } }
                public event StatusChangedEventHandler StatusChanged;

                /// <summary>
                /// Leaves every component null; PushTime, PullTime, StatusInfo and the other
                /// members that forward to components throw NullReferenceException until they are
                /// set.
                /// </summary>
                public OfflineManager()
                {
                }

                /// <summary>
                /// The connection must be an OfflineConnectionImpl; otherwise the cast yields null
                /// and reading offConn.Communication throws NullReferenceException.
                /// </summary>
                public OfflineManager(Connection offconn, int pushTime = 2, int pullTime = 30)
                {
                        IsStartupDone = false;

                        var offConn = offconn as OfflineConnectionImpl;
                        this.Connection = offconn as OfflineConnectionImpl;
                        this.Communication = offConn.Communication;
                        this.LogSource = offconn.LogSource;
                        this.Synchronizing = offConn.Synchronizing;
                        this.ConflictSolving = new Semaphore(1, 1);
                        DeleteDirectory = offConn.DeleteDirectory;
                        DBHelper = offConn.DBHelper;
                        FSHelper = offConn.FSHelper;
                        FileSystemService = offConn.FileSystemService;
                        PathConverter = offConn.PathConverter;

                        // Status from the file-system helper, the worker and every StartUp all
                        // flows into Internal_StatusChanged.
                        FSHelper.StatusChanged += Internal_StatusChanged;

                        // The worker must exist before SyncManager, which receives it, and it
                        // needs the fields set above because it is given this manager.
                        SyncWorker = new SynchronizationManager(this);
                        SyncWorker.ConflictOccured += SyncWorker_ConflictOccured;
                        SyncWorker.StatusChanged += Internal_StatusChanged;

                        SyncManager = new SynchronizedManager(GetConnectionRoot(), SyncWorker, FSHelper);
                        SyncManager.SyncStateChanged += new SynchronizedManager.SyncStateChangedEventHandler(SyncManager_SyncStateChanged);

                        // The manager starts out synchronized and without conflicts until the
                        // SyncManager or a conflict report says otherwise.
                        IsSynchronized = true;
                        HasConflicts = false;
                }

                /// <summary>
                /// Builds a StartUp that shares this manager's components, semaphore and
                /// StatusInfo, and hooks it into status forwarding and the SyncManager. Pair each
                /// call with ReleaseStartUp, which undoes both hookups.
                /// </summary>
                public StartUp getStartUp()
                {
                        StartUp result = new StartUp(this.Connection, this.DBHelper, this.FileSystemService, this.FSHelper, this.Synchronizing, this.PathConverter, this.StatusInfo);
                        result.StatusChanged += Internal_StatusChanged;
                        SyncManager.addStartupChangeEventHandler(result);
                        return result;
                }

                public void ReleaseStartUp(StartUp startup)
                {
                        startup.StatusChanged -= Internal_StatusChanged;
                        SyncManager.removeStartupChangeEventHandler(startup);
                }

                /// <summary>
                /// Returns true whenever it finishes without an exception. pushTime and pullTime
                /// reach only the worker thread and are used only when synchronization is not
                /// stopped.
                /// </summary>
                public bool Start(int pushTime = 2, int pullTime = 30)
                {
                        this.IsSynchronizationRunning = true;
                        //Check Casesensitivity change of Rootfolder
                        string properRootCapitalization = FileSystemService.GetProperDirectoryCapitalization(new DirectoryInfo(Connection.startPath));
                        if (Connection.startPath.EndsWith("\\"))
                                properRootCapitalization += "\\";
                        if (!properRootCapitalization.Equals(Connection.startPath))
                        {
                                //StartPath is not in proper capitalization
                                string oldRoot = Connection.startPath;
                                // The registry, the in-memory start path and the database root
                                // paths are all moved to the new spelling; the database update
                                // needs the old root to find the rows to change.
                                RegistryHelper.ChangeValue(DOWRegistryKeys.OfflinePath, properRootCapitalization);
                                Connection.startPath = properRootCapitalization;
                                DBHelper.UpdateRootPath(oldRoot, properRootCapitalization);
                        }

                        // Failures while deleting are swallowed. If the folder survives, it is
                        // kept as it is and is not recreated.
                        if (FileSystemService.ExistsDirectory(DeleteDirectory))
                        {
                                //delete folder if it exists
                                try
                                {
                                        FileSystemService.DeleteDirectory(DeleteDirectory, recursive: true);
                                }
                                catch (Exception)
                                {
                                }
                        }
                        if (!FileSystemService.ExistsDirectory(DeleteDirectory))
                        {
                                // The folder is marked hidden only when it is newly created here.
                                FileSystemService.CreateDirectory(DeleteDirectory).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                        }
                        using (var context = DBHelper.GetNewContext())
                        {
                                // "\\" is the relative path of the connection root; a null or zero
                                // DowId means its server id is not known yet.
                                MetaData rootMetaData = DBHelper.GetMetaDataByPath(context, "\\");
                                if (rootMetaData != null && (rootMetaData.DowId == null || rootMetaData.DowId == 0))
                                {
                                        Log.Trace(LogSource, "Root-ID unknown!");
                                        // GetComEntry maps a null DowId to 0, so info.id starts at
                                        // 0. A non-zero id after Exists therefore comes from that
                                        // server call.
                                        var info = GetComEntry(rootMetaData);
                                        //get id
                                        if (Communication.Exists(info).ServerEx == null)
                                                if (info.id != 0)
                                                {
                                                        Log.Trace(LogSource, "Setting Root-ID to " + info.id);
                                                        rootMetaData.DowId = info.id;
                                                        DBHelper.SaveChanges(context, false);
                                                }
                                }
                        }

                        Log.Trace(LogSource, "Starting Offline manager");

                        // The stop flag is cleared before SyncManager.Start, so a stop set during
                        // that call is seen by the check below.
                        SyncStatusNotifier.SetStop(false);
                        
                        SyncManager.Start();

                        // File events and the worker thread start only if nothing requested a stop
                        // while SyncManager was starting. Events are registered before the worker
                        // thread starts.
                        if (!SyncStatusNotifier.SyncStop)
                        {
                                SyncStatusNotifier.SetStop(false);
                                FSHelper.RegisterEvents();
                                SyncWorker.StartThread(pushTime, pullTime);
                        }
                        return true;
                }

                /// <summary>
                /// Reports completion to listeners first, then shuts the parts down in reverse of
                /// Start.
                /// </summary>
                public void Stop()
                {
                        Log.Trace(LogSource, "Stopping Offline manager"); 
                        
                        // send notification to GUI on completion
                        StatusInfo.Complete();
                        if (this.StatusChanged != null)
                        {
                                StatusChanged(this, this.StatusInfo);
                        }

                        IsStartupDone = false;
                        // This runs before SyncManager.Stop because ResumeAfterConflicts releases
                        // Synchronizing only while SyncManager.IsRunning; if it ran later, the
                        // gate taken for the conflicts would stay held.
                        if (HasConflicts)
                                ResumeAfterConflicts();
                        SyncWorker.StopThread();
                        FSHelper.DeregisterEvents();
                        SyncManager.Stop();
                        // Once cleared, GetSynchronizationStates returns an empty dictionary until
                        // new changes are counted.
                        SyncManager.ChangeCounter.Clear();
                }

                /// <summary>
                /// Returns at once. The pull runs on a new STA thread at below-normal priority, and
                /// it runs only if the worker is running when that thread starts. Nothing waits for
                /// the thread to finish.
                /// </summary>
                public void RunPull()
                {
                        var thread = new Thread(
                        () =>
                        {
                                if (SyncWorker != null && SyncWorker.IsRunning)
                                {
                                        SyncWorker.Pull();
                                }
                        });
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Priority = ThreadPriority.BelowNormal;
                        thread.Start();
                }

                /// <summary>
                /// Runs on the thread that raised the worker's event. If no one subscribes to
                /// ConflictOccured, the conflicts are dropped and Synchronizing is not taken.
                /// </summary>
                private void SyncWorker_ConflictOccured(List<ConflictObject> conflicts)
                {
                        if (ConflictOccured != null)
                        {
                                //Wait until every pending thread can fire away its event
                                Synchronizing.WaitOne();
                                HasConflicts = true;
                                ConflictOccured(this, conflicts);
                        }
                }

                public void ResumeAfterConflicts()
                {
                        // Taking and at once releasing ConflictSolving waits for any
                        // SolveConflicts thread still running to finish before synchronization
                        // resumes. The flag is read and cleared while it is held, so of two
                        // resumes for the same conflicts (Stop during an automatic solve) only
                        // one releases Synchronizing.
                        ConflictSolving.WaitOne();
                        bool hadConflicts = HasConflicts;
                        HasConflicts = false;
                        ConflictSolving.Release();
                        // hadConflicts ensures that at most one Release answers each WaitOne in
                        // SyncWorker_ConflictOccured.
                        if (hadConflicts && SyncManager.IsRunning)
                        {
                                Synchronizing.Release();
                        }
                }

                /// <summary>
                /// Waits on the caller's thread until any earlier solve has finished, then solves
                /// on a new thread. The finally block frees ConflictSolving even if solving throws.
                /// Synchronization resumes only when ResumeAfterConflicts is called.
                /// </summary>
                public void SolveConflicts(List<ConflictObject> conflicts)
                {
                        ConflictSolving.WaitOne();
                        Thread thread = new Thread(
                        () =>
                        {
                                try
                                {
                                        Log.Trace(LogSource, "Start solving conflicts...");
                                        SyncWorker.Synchronizer.SolveConflicts(conflicts);
                                }
                                finally
                                {
                                        ConflictSolving.Release();
                                }
                        });
                        thread.Start();
                }

                /// <summary>
                /// Describes a local entry the way the server API expects: its URL is built from
                /// the current relative path, or from the old one when withOldPath is set. A null
                /// DowId or FileSize becomes 0.
                /// </summary>
                public ComEntry GetComEntry(MetaData data, bool withOldPath = false)
                {
                        string path = "";
                        if (withOldPath)
                                path = data.OldPathString;
                        else
                                path = data.PathString;
                        string localFolder = PathConverter.RelativeToAbsolute(path);
                        ComEntry result = new ComEntry(
                                  GetUrlFromRelativePath(path)
                                , isFile: !data.IsFolder);

                        result.id = data.DowId == null ? 0 : (long)data.DowId;
                        result.fileSize = data.FileSize == null ? 0 : (long)data.FileSize;
                        // The change date is the last remote synchronization time if there is one,
                        // otherwise the last modification time.
                        result.changeDate = data.LastSynchronizationRemote.HasValue ? data.LastSynchronizationRemote.Value : data.LastModified;
                        result.lastWriteTime = data.LastWriteTime.HasValue ? data.LastWriteTime.Value : data.LastModified;

                        // The path is checked as a file first, then as a directory. If neither
                        // exists, creationDate keeps the ComEntry's default value.
                        if (FileSystemService.ExistsFile(localFolder))
                        {
                                result.creationDate = FileSystemService.GetCreationTimeUtc(isDirectory: false, path: localFolder);
                        }
                        else if (FileSystemService.ExistsDirectory(localFolder))
                        {
                                result.creationDate = FileSystemService.GetCreationTimeUtc(isDirectory: true, path: localFolder);
                        }

                        return result;
                }

                /// <summary>
                /// Converts a local filepath into a url-path
                /// e.g.: 
                /// I:\workspaces\test\subfolder\subfile.txt 
                /// results in 
                /// http://localhost:8080/file/subfolder/subfile.txt
                /// </summary>
                /// <param name="path">local absolute path</param>
                /// <returns>url of the path</returns>
                public string GetUrlFromPath(string path, bool replaceLastSlash = true)
                {
                        return PathConverter.GetUrlFromPath(path, replaceLastSlash);
                }

                /// <summary>
                /// Converts a relative path, e.g. subfolder/subfile.txt into an url 
                /// e.g.: 
                /// subfolder/subfile.txt
                /// results in 
                /// http://localhost:8080/file/subfolder/subfile.txt
                /// </summary>
                /// <param name="path">relative path of the file, a"\" or "/" as seperator</param>
                /// <returns>url of the relative path</returns>
                public string GetUrlFromRelativePath(string path, bool replaceLastSlash = true)
                {
                        return PathConverter.GetUrlFromRelativePath(path, replaceLastSlash);
                }

                /// <summary>
                /// Converts an url-path into a local absolute path
                /// e.g.: 
                /// http://localhost:8080/file/subfolder/subfile.txt 
                /// results in 
                /// I:\workspaces\test\subfolder\subfile.txt 
                /// </summary>
                /// <param name="url">url-path</param>
                /// <returns>local absolute path of the file</returns>
                public string GetPathFromUrl(string url)
                {
                        return PathConverter.GetPathFromUrl(url);
                }

                /// <summary>
                /// Converts an url-path into a relative path
                /// e.g.: 
                /// http://localhost:8080/file/subfolder/subfile.txt 
                /// results in 
                /// subfolder/subfile.txt  
                /// </summary>
                /// <param name="url">url-path</param>
                /// <returns>relative path of the file, with "\" as seperator</returns>
                public string GetRelativePathFromUrl(string url)
                {
                        return PathConverter.GetRelativePathFromUrl(url);
                }

                /// <summary>
                /// Provides the path to the root of the connection.
                /// Useful for the FileSystemMonitor to know the directory 
                /// to be observed
                /// </summary>
                /// <returns></returns>
                public string GetConnectionRoot()
                {
                        return Connection.ConnectionRoot;
                }

                /// <summary>
                /// Looks the service up by exact name among the installed services; both
                /// StartPending and Running count as running. A missing service and a stopped one
                /// log the same warning.
                /// </summary>
                private bool CheckIfServiceIsRunning()
                {
                        if (ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals("GalneLor Client Service")) == null)
                        {
                                Log.Write(LogSource, LogLevel.Warning, "GalneLor Client Service is not running");
                                return false;
                        }
                        else
                        {
                                ServiceController controller = new ServiceController("GalneLor Client Service");
                                if (controller.Status == ServiceControllerStatus.StartPending
                                  || controller.Status == ServiceControllerStatus.Running)
                                {
                                        Log.Trace(LogSource, "GalneLor Client Service running");
                                        return true;
                                }
                                else
                                {
                                        Log.Write(LogSource, LogLevel.Warning, "GalneLor Client Service is not running");
                                        return false;
                                }
                        }
                }


                public Dictionary<string, SynchronizationState> GetSynchronizationStates()
                {
                        // Stop clears this dictionary.
                        return SyncManager.ChangeCounter;
                }

                /// <summary>
                /// Informs the updateRunner that a StartUp-Synchronization is running
                /// </summary>
                public void StartStartUpSynchronization()
                {
                        if (StartUpSyncStarted != null)
                                StartUpSyncStarted(this, null);
                }

                /// <summary>
                /// Informs the updateRunner that the StartUp-Synchronization completed
                /// </summary>
                public void CompleteStartUpSynchronization()
                {
                        if (StartUpSyncCompleted != null)
                                StartUpSyncCompleted(this, null);
                }

                /// <summary>
                /// The new state is always stored, but StatusChanged is raised only when it differs
                /// from what StatusInfo already shows.
                /// </summary>
                private void SyncManager_SyncStateChanged(bool state)
                {
                        IsSynchronized = state;
                        if (StatusInfo.IsSynchronized != IsSynchronized)
                        {
                                StatusInfo.IsSynchronized = IsSynchronized;

                                if (StatusChanged != null)
                                {
                                        StatusChanged(this, StatusInfo);
                                }
                        }
                }

                /// <summary>
                /// Copies the sender's progress fields into the shared StatusInfo, raises
                /// StatusChanged with it, and then derives IsSynchronizationRunning from the
                /// result.
                /// </summary>
                private void Internal_StatusChanged(object sender, StatusInformation progress)
                {
                        // consolidate information in progress and pass it on
                        StatusInfo.IsSynchronized = IsSynchronized;
                        StatusInfo.CurrentElement = progress.CurrentElement;
                        StatusInfo.CurrentProgress = progress.CurrentProgress;
                        StatusInfo.HasProgress = progress.HasProgress;

                        if (StatusChanged != null)
                        {
                                StatusChanged(this, StatusInfo);
                        }

                        // While synchronized, the running flag follows the progress: HasProgress
                        // false means not running. While not synchronized, the flag is always
                        // true, whatever the progress says.
                        if (IsSynchronized == true)
                        {
                                IsSynchronizationRunning = progress.HasProgress;
                        }
                        else
                        {
                                IsSynchronizationRunning = true;
                        }
                }

                /// <summary>
                /// These delegates are nested in OfflineManager, so callers name them as
                /// OfflineManager.ConflictOccuredEventHandler and
                /// OfflineManager.StatusChangedEventHandler.
                /// </summary>
                public delegate void ConflictOccuredEventHandler(object sender, List<ConflictObject> conflicts);
                public delegate void StatusChangedEventHandler(object sender, StatusInformation progress);
        }


        /// <summary>
        /// Any of the three views may be null; ToString and GetDowId both allow for that.
        /// </summary>
        public class ConflictObject
        {
                /// <summary>
                /// refers to the element in the local database 
                /// </summary>
                public MetaData MetaData { get; private set; }
                /// <summary>
                /// refers to the element in the local filesystem 
                /// </summary>
                public FileSystemInfo FileSystemInfo { get; private set; }
                /// <summary>
                /// refers to the element in the server 
                /// </summary>
                public ComEntry ComEntry { get; private set; }
                /// <summary>
                /// defines the solution for the conflict 
                /// </summary>
                public SolveAction Solution { get; set; }

                /// <summary>
                /// Creates a new conflict-object for one file
                /// With this object it is possible to define a solution for the conflict
                /// while providing all 3 relevant objects of the concerning entry
                /// meta-data, file-system-entry and server-entry (so the conflict is not only 
                /// considdered to the filesystem
                /// </summary>
                /// <param name="fsi">the filesystem-entry of the conflict</param>
                /// <param name="md">the database-object of the conflict</param>
                /// <param name="ce">the server-object of the conflict</param>
                public ConflictObject(FileSystemInfo fsi, MetaData md, ComEntry ce)
                {
                        this.FileSystemInfo = fsi;
                        this.MetaData = md;
                        this.ComEntry = ce;
                        this.Solution = SolveAction.None;
                }

                /// <summary>
                /// Builds one line with "null" standing in for each missing view, for example
                /// "Local metaData: \docs\a.txt Local filesystem: null Server element: 42
                /// &lt;url&gt;".
                /// </summary>
                public override string ToString()
                {
                        string result = "Local metaData: ";
                        if (MetaData == null)
                                result += "null";
                        else
                        {
                                result += MetaData.PathString;
                        }
                        result += " Local filesystem: ";
                        if (FileSystemInfo == null)
                                result += "null";
                        else
                        {
                                result += FileSystemInfo.FullName;
                        }
                        result += " Server element: ";
                        if (ComEntry == null)
                                result += "null";
                        else
                        {
                                result += ComEntry.id + " " + ComEntry.url;
                        }
                        return result;
                }

                /// <summary>
                /// Prefers the server's id over the local one. A present ComEntry returns its id
                /// even when that id is 0; the result is null only when both views are null.
                /// </summary>
                public long? GetDowId()
                {
                        if (ComEntry != null)
                                return ComEntry.id;
                        else if (MetaData != null)
                                return MetaData.DowId;
                        else
                                return null;
                }

                public enum SolveAction
                {
                        /// <summary>
                        /// The constructor sets this value, so a new conflict starts with no
                        /// solution chosen.
                        /// </summary>
                        None,
                        PushToServer,
                        PullFromServer,
                        PullAndKeep
                }
        }

}
