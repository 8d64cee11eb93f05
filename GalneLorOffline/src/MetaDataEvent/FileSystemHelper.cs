/*
 * Watches the synchronization root for file and directory changes and keeps the local metadata
 * database in step with them. Three FileSystemWatcher instances feed raw notifications into a
 * concurrent buffer, and a 500 ms one-shot timer, restarted on each new notification or queue
 * change, later drains that buffer. While draining, a Created and a Deleted notification with
 * equal Name that arrive within MOVETIME ms of each other are merged into a single move. The
 * results go to the base class's Add…Event methods, and the EventQueue is then processed while the
 * sync semaphore and the queue semaphore are held. The CreateEntry, ChangeEntry, DeleteEntry,
 * MoveEntry and SynchEntry overrides apply single metadata events to MetaData rows, and
 * directories touched by change events are rescanned at the end of each pass for entries that have
 * no row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Logging;
using GalneLor.Offline.Helper;

namespace GalneLor.Offline.MetaDataEvent
{
    /// <summary>
    /// Watcher callbacks run on pool threads and write only to fsEventList, while the timer
    /// callback reads it. ChangedDirectories is written by ChangeEntry during a queue pass and is
    /// read at the end of that same pass.
    /// </summary>
    public class FileSystemHelper : MDEventHelper, IFileSystemHelper
    {
        //Max time in ms until two event are considered as either a move or a create+delete
        private static int MOVETIME = 200;
        /// <summary>
        /// Each watcher's InternalBufferSize is set to this value times 1024, which is 65536 bytes
        /// with the value shown.
        /// </summary>
        private static int FSWBUFFERSIZE_IN_KB = 64;

        /// <summary>
        /// Raw watcher notifications wait here until the timer callback runs. It is a concurrent
        /// queue because the watchers enqueue from their own threads while FillQueue dequeues on
        /// the timer thread.
        /// </summary>
        private ConcurrentQueue<FSEvent> fsEventList = new ConcurrentQueue<FSEvent>();
        /// <summary>
        /// Serialises the first FillQueue call in Timer_Elapsed, so two timer callbacks do not
        /// drain and pair the buffer at the same moment.
        /// </summary>
        private readonly object Locker = new object();
        private readonly object EventLocker = new object();

        /// <summary>
        /// Holds the absolute paths of directories whose change events were applied during the
        /// current pass. The list is cleared when a pass starts and is walked by
        /// CheckDirectoryForChanges when the pass ends.
        /// </summary>
        private List<String> ChangedDirectories { get; set; }

        /// <summary>
        /// A one-shot timer that never repeats by itself. Each SetTimer call gives it a fresh 500
        /// ms due time.
        /// </summary>
        private Timer collectionChangedTimer { get; set; }
        /// <summary>
        /// While this is false, SetTimer does nothing, so notifications pile up in fsEventList
        /// until a later SetTimer call runs with processing enabled.
        /// </summary>
        public bool ProcessingEnabled { get; set; }

        #region Constructors

        public FileSystemHelper(string logSource, string rootPath, Semaphore syncSemaphore, IDatabaseHelper dbHelper,
            IFileSystemService fsService,
            OfflinePathConverter pathConverter, StatusInformation statusInfo, SynchronizationHelper synchronizationHelper)
            : base(logSource, rootPath, syncSemaphore, dbHelper, fsService, pathConverter, statusInfo,
                synchronizationHelper)
        {
            ProcessingEnabled = true;
            // The timer is created with both due time and period set to Timeout.Infinite, so it
            // stays idle until the first SetTimer call.
            collectionChangedTimer = new Timer(Timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
            // Every add to or removal from the EventQueue pushes the timer back to 500 ms,
            // including the removals made while a pass is running.
            EventQueue.CollectionChanged += EventQueue_CollectionChanged;
            ChangedDirectories = new List<string>();
        }

        #endregion

        private void EventQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetTimer();
        }

        /// <summary>
        /// Calling Change again restarts the countdown, so a burst of notifications fires the
        /// callback only once. For example, calls at 0, 100 and 300 ms make it fire at 800 ms.
        /// </summary>
        public void SetTimer()
        {
            if (ProcessingEnabled)
            {
                collectionChangedTimer.Change(500, Timeout.Infinite);
            }
        }

        /// <summary>
        /// All buffered notifications are first copied into a local list, so the pairing search
        /// sees every event collected so far. Notifications that arrive during the loop wait for
        /// the next call. Events are handled in arrival order, and a matched partner is flagged
        /// Cancelled so that it is skipped when the loop reaches it.
        /// </summary>
        public void FillQueue()
        {
            var eventList = new List<FSEvent>();
            FSEvent fsEvent;
            while (fsEventList.TryDequeue(out fsEvent))
            {
                eventList.Add(fsEvent);
            }

            foreach (var currentEvent in eventList)
            {
                // An event is dropped here if its path is on the ignore list, if it was already
                // used as a move partner, or if it matches an ignore entry registered for its
                // mapped type and timestamp.
                if (OfflineFileHelper.CheckPathIgnore(currentEvent.FullPath)) continue;
                if (currentEvent.Cancelled) continue;
                if (IsIgnored(GetMetaDataEventType(currentEvent.EventType), currentEvent.FullPath, currentEvent.Timestamp)) continue;
                switch (currentEvent.EventType)
                {
                    case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                        break;
                    case WatcherChangeTypes.Changed:
                        AddChangeEvent(currentEvent.FullPath, currentEvent.IsFile);
                        break;
                    case WatcherChangeTypes.Renamed:
                        AddMoveEvent(currentEvent.FullPath, currentEvent.OldPath, currentEvent.IsFile);
                        break;
                    case WatcherChangeTypes.Created:
                        // A delete and a create of the same Name close together are treated as a
                        // move. For example, a delete of a\x.txt at 0 ms and a create of b\x.txt
                        // at 120 ms differ by less than 200 ms, so one move is queued from a\x.txt
                        // to b\x.txt and the delete is cancelled.
                        var deleteEvent = GetCorrespondingFSEvent(eventList, currentEvent, WatcherChangeTypes.Deleted);
                        if (deleteEvent != null)
                        {
                            deleteEvent.Cancelled = true;
                            // When both notifications carry the same full path, the
                            // delete-and-recreate cancels out and no event is queued for either
                            // one.
                            if (!currentEvent.FullPath.Equals(deleteEvent.FullPath))
                            {
                                Log.WriteInfo(LogSource,
                                    "Handling CREATE and DELETE as MOVE to " + currentEvent.FullPath + " from " +
                                    deleteEvent.FullPath);
                                AddMoveEvent(currentEvent.FullPath, deleteEvent.FullPath, currentEvent.IsFile);
                            }
                        }
                        else
                        {
                            AddCreateEvent(currentEvent.FullPath, currentEvent.IsFile);
                        }
                        break;
                    case WatcherChangeTypes.Deleted:
                        // This mirrors the Created case. When the delete comes first in the list,
                        // it finds the later create, and the move is still recorded from the
                        // deleted path to the created path.
                        var createEvent = GetCorrespondingFSEvent(eventList, currentEvent, WatcherChangeTypes.Created);
                        if (createEvent != null)
                        {
                            createEvent.Cancelled = true;
                            if (!currentEvent.FullPath.Equals(createEvent.FullPath))
                            {
                                Log.WriteInfo(LogSource,
                                    "Handling CREATE and DELETE as MOVE to " + createEvent.FullPath + " from " +
                                    currentEvent.FullPath);
                                AddMoveEvent(createEvent.FullPath, currentEvent.FullPath, currentEvent.IsFile);
                            }
                        }
                        else
                        {
                            AddDeleteEvent(currentEvent.FullPath, currentEvent.IsFile);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// The first event in list order matches if it has the same Name, the requested type and
        /// the same IsFile flag, is not cancelled, and lies less than MOVETIME ms away in either
        /// direction, because Math.Abs is applied. An event exactly 200 ms away does not match.
        /// </summary>
        private FSEvent GetCorrespondingFSEvent(List<FSEvent> list, FSEvent sourceEvent,
            WatcherChangeTypes correspondingType)
        {
            return list.FirstOrDefault(
                e =>
                    e.Name.Equals(sourceEvent.Name) && !e.Cancelled && e.EventType == correspondingType &&
                    e.IsFile == sourceEvent.IsFile && Math.Abs((e.Timestamp - sourceEvent.Timestamp).TotalMilliseconds) < MOVETIME);
        }

        /// <summary>
        /// This mapping exists only for the IsIgnored check. Changed, and any other flag value
        /// including combined flags, maps to Change.
        /// </summary>
        private MetaDataEventType GetMetaDataEventType(WatcherChangeTypes type)
        {
            switch (type)
            {
                case WatcherChangeTypes.Created:
                    return MetaDataEventType.Create;
                case WatcherChangeTypes.Renamed:
                    return MetaDataEventType.Move;
                case WatcherChangeTypes.Deleted:
                    return MetaDataEventType.Delete;
                default:
                    return MetaDataEventType.Change;
            }
        }

        #region Event Handling

        /// <summary>
        /// The first drain moves buffered notifications into the event queue before the callback
        /// blocks on SyncSemaphore, which may be held for a long time. The second drain, after the
        /// semaphore is acquired, picks up whatever arrived during the wait.
        /// </summary>
        private void Timer_Elapsed(object sender)
        {
            lock (Locker)
            {
                FillQueue();
            }

            SyncSemaphore.WaitOne();
            try
            {
                // Returning here still runs the finally block, so the semaphore is released even
                // when synchronization is being stopped.
                if (SyncStatusNotifier.SyncStop) return;
                FillQueue();
                using (var context = DBHelper.GetNewContext())
                {
                    // This passes ignoreConflicts as false together with a context that this
                    // method creates and disposes.
                    ProcessQueue(false, context);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, because an unhandled exception on a
                // System.Threading.Timer callback would end the process.
                Log.WriteFatal(LogSource, "" + ex);
            }
            finally
            {
                SyncSemaphore.Release();
            }
        }

        /// <summary>
        /// Events are taken from the head of EventQueue until it is empty or a stop is requested.
        /// When resetStartupSyncWhenCompleted is true, the pass is bracketed by a status reset and
        /// Status.Complete. The method always returns true, and exceptions thrown by ExecuteEvent
        /// or the notification calls propagate after the status is completed.
        /// </summary>
        public bool ProcessQueueIgnoreingSemaphore(bool resetStartupSyncWhenCompleted, bool ignoreConflicts = false, IDOWContext context = null) 
        {
            // An empty queue returns before the status reset, so the status is left untouched.
            if (EventQueue.Count == 0) return true;
            try
            {
                if (resetStartupSyncWhenCompleted)
                {
                    Status.Reset(false, SyncProcess.LocalDBSync);
                    OnStatusChanged();
                }
                ChangedDirectories.Clear();
                if (EventQueue.Count > 0)
                    Log.Trace(LogSource, "Processing queue, " + EventQueue.Count + " events");
                // Count is read again on each iteration, so Create events added by
                // AddFileSystemEntries during this loop are processed in the same pass.
                while (EventQueue.Count > 0)
                {
                    // A stop request leaves the remaining events in the queue for a later pass.
                    if (SyncStatusNotifier.SyncStop) break;
                    var mdEvent = EventQueue[0];
                    // Removing the event raises CollectionChanged, which re-arms the timer.
                    EventQueue.Remove(mdEvent);
                    // When a created directory's first non-ignored child has no queued Create, the
                    // whole subtree is queued as Create events before the directory's own event
                    // executes. Any failure during this check is swallowed, so the directory's own
                    // event still runs.
                    if (mdEvent.EventType == MetaDataEventType.Create &&
                             FileSystemService.ExistsDirectory(mdEvent.FullPath))
                    {
                        try
                        {
                            //need to check one element of that directory as fast as possible if it already is in queue, 
                            //because only the first element can check this and it can take a while until it is executed
                            //if something does not work, the whole directory with its children needs to be rechecked
                            //--> takes a long time
                            var firstChildToAdd =
                                FileSystemService.GetFileSystemEntries(mdEvent.FullPath)
                                    .FirstOrDefault(e => !OfflineFileHelper.CheckPathIgnore(e));
                            if (!string.IsNullOrWhiteSpace(firstChildToAdd) &&
                                EventQueue.FirstOrDefault(
                                    e =>
                                        e.EventType == MetaDataEventType.Create &&
                                        e.FullPath.Equals(firstChildToAdd)) == null)
                            {
                                //we need to first add the element (and all its child elements), then remove itself
                                //if not newly added elements could have wrong layout
                                AddFileSystemEntries(mdEvent.FullPath);
                            }

                        }
                        catch (Exception)
                        {

                        }
                    }
                    // After the event executes, its row decides the notification. A row that still
                    // needs synchronizing is reported as changed, and everything else, including a
                    // path whose row was deleted, is reported as synchronized.
                    ExecuteEvent(mdEvent, ignoreConflicts, context);
                    string relPath = PathConverter.AbsoluteToRelative(mdEvent.FullPath);
                    MetaData metaData = DBHelper.GetMetaDataByPath(relPath);
                    if (metaData != null && !metaData.IsSynchronized)
                    {
                        OnElementChanged(mdEvent.FullPath);
                    }
                    else
                    {
                        OnElementSynchronized(mdEvent.FullPath);
                    }
                    // For a move, the path the element left is also reported as synchronized.
                    if (!String.IsNullOrEmpty(mdEvent.OldPath))
                        OnElementSynchronized(mdEvent.OldPath);
                }
                // The rescan adds Create events for children that have no row. The explicit
                // SetTimer makes sure a later pass picks those events up, because this loop has
                // already finished.
                if (ChangedDirectories.Count > 0)
                {
                    using (var directoryContext = DBHelper.GetNewContext())
                    {
                        foreach (var directory in ChangedDirectories)
                        {
                            CheckDirectoryForChanges(directory, directoryContext);
                        }
                    }
                    SetTimer();
                }
            }
            finally
            {
                // The status is completed in finally, so a pass that throws does not leave the
                // status stuck in its reset state.
                if (resetStartupSyncWhenCompleted)
                {
                    Status.Complete();
                    OnStatusChanged();
                }
            }
            return true;
        }

        /// <summary>
        /// The semaphore is released in finally, so an exception that escapes leaves it free for
        /// later passes.
        /// </summary>
        public override bool ProcessQueue(bool ignoreConflicts = false, IDOWContext context = null)
        {
            // QueueSemaphore allows only one queue pass at a time through this method. Callers of
            // ProcessQueueIgnoreingSemaphore bypass this wait.
            QueueSemaphore.WaitOne();
            try
            {
                return ProcessQueueIgnoreingSemaphore(true, ignoreConflicts, context);
            }
            finally
            {
                QueueSemaphore.Release();
            }
        }

        //Should be executed in synchronized method
        //Should only be called if there is no entry in the database
        private void AddFileSystemEntries(string path)
        {
            // The walk is recursive and depth first. Each entry's Create is queued before the
            // Creates of its children, so a parent is always ahead of its descendants in the
            // queue. Ignored entries are skipped together with their whole subtree.
            foreach (var entry in FileSystemService.GetFileSystemEntries(path))
            {
                if (!OfflineFileHelper.CheckPathIgnore(entry))
                {
                    bool isFile = true;
                    if (FileSystemService.ExistsDirectory(entry))
                    {
                        isFile = false;
                    }

                    AddEventIgnoreSemaphore(MetaDataEventType.Create, entry, isFile);
                    if (FileSystemService.ExistsDirectory(entry))
                    {
                        AddFileSystemEntries(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Only the direct children of the path are checked, with no recursion. Entries that are
        /// ignored, that vanished after being listed, or that already have a row are skipped, and
        /// the rest get a Create event. A missing directory is logged as a warning, and any other
        /// exception propagates to the caller.
        /// </summary>
        private void CheckDirectoryForChanges(string path, IDOWContext ctx)
        {
            try
            {
                foreach (var entry in FileSystemService.EnumerateFileSystemEntries(path))
                {
                    if (OfflineFileHelper.CheckPathIgnore(entry)) continue;
                    bool isDirectory;
                    if (FileSystemService.ExistsDirectory(entry))
                    {
                        isDirectory = true;
                    }
                    else if (FileSystemService.ExistsFile(entry))
                    {
                        isDirectory = false;
                    }
                    else continue;
                    var relativePath = PathConverter.AbsoluteToRelative(entry);
                    var metaData = DBHelper.GetMetaDataByPath(ctx, relativePath);
                    if (metaData != null) continue;
                    //Change event leads to refresh, which marks the object as existing (wrongly) again
                    EventQueue.Add(new MDEvent(MetaDataEventType.Create, entry, !isDirectory, null));
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Log.WriteWarning(LogSource, "Directory does not exist: " + ex.Message);
            }
        }

        #endregion

        #region Event Registration
        /// <summary>
        /// Three watchers are needed because each one has its own NotifyFilter. Comparing the
        /// sender against _dirWatcher is how the handlers tell directory events from file events.
        /// </summary>
        private FileSystemWatcher _changeWatcher;
        private FileSystemWatcher _fileWatcher;
        private FileSystemWatcher _dirWatcher;

        /// <summary>
        /// Every call creates new watchers on ConnectionRoot that include subdirectories.
        /// DeregisterEvents depends on these fields having been set by this method.
        /// </summary>
        public override void RegisterEvents()
        {
            Log.Trace(LogSource, "Registering FileSystemHelper");
            _changeWatcher = new FileSystemWatcher(ConnectionRoot);
            _changeWatcher.IncludeSubdirectories = true;
            _changeWatcher.InternalBufferSize = FSWBUFFERSIZE_IN_KB * 1024;
            // With only LastWrite selected, this watcher raises Changed events for content writes
            // and none for name changes.
            _changeWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _changeWatcher.Error += ChangeWatcher_Error;

            _fileWatcher = new FileSystemWatcher(ConnectionRoot);
            _fileWatcher.IncludeSubdirectories = true;
            _fileWatcher.InternalBufferSize = FSWBUFFERSIZE_IN_KB * 1024;
            // With only FileName selected, this watcher reports file creations, deletions and
            // renames, so every event it sends concerns a file.
            _fileWatcher.NotifyFilter = NotifyFilters.FileName;
            _fileWatcher.Error += FileWatcher_Error;

            _dirWatcher = new FileSystemWatcher(ConnectionRoot);
            _dirWatcher.IncludeSubdirectories = true;
            _dirWatcher.InternalBufferSize = FSWBUFFERSIZE_IN_KB * 1024;
            // With only DirectoryName selected, this watcher reports directories, so its handlers
            // set isFile to false.
            _dirWatcher.NotifyFilter = NotifyFilters.DirectoryName;
            _dirWatcher.Error += DirWatcher_Error;

            _changeWatcher.EnableRaisingEvents = true;
            _changeWatcher.Changed += HandleChange;

            _fileWatcher.EnableRaisingEvents = true;
            _fileWatcher.Created += HandleCreate;
            _fileWatcher.Deleted += HandleDelete;
            _fileWatcher.Renamed += HandleRename;

            _dirWatcher.EnableRaisingEvents = true;
            _dirWatcher.Created += HandleCreate;
            _dirWatcher.Deleted += HandleDelete;
            _dirWatcher.Renamed += HandleRename;
        }

        /// <summary>
        /// Each watcher has event raising turned off and its handlers detached. The fields must
        /// already have been set by RegisterEvents.
        /// </summary>
        public override void DeregisterEvents()
        {
            Log.Trace(LogSource, "Deregistering FileSystemHelper");
            _changeWatcher.EnableRaisingEvents = false;
            _changeWatcher.Changed -= HandleChange;

            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.Created -= HandleCreate;
            _fileWatcher.Deleted -= HandleDelete;
            _fileWatcher.Renamed -= HandleRename;

            _dirWatcher.EnableRaisingEvents = false;
            _dirWatcher.Created -= HandleCreate;
            _dirWatcher.Deleted -= HandleDelete;
            _dirWatcher.Renamed -= HandleRename;
        }

        /// <summary>
        /// A buffer overflow gets its own log message and any other error is logged generically.
        /// Neither case triggers a rescan.
        /// </summary>
        private void DirWatcher_Error(object sender, ErrorEventArgs e)
        {
            if (e.GetException() != null && e.GetException() is InternalBufferOverflowException)
            {
                Log.WriteError(LogSource, "DirWatcher buffer overflow: " + e.GetException());
                return;
            }
            Log.WriteError(LogSource, "DirWatcher error: " + e);
        }

        private void FileWatcher_Error(object sender, ErrorEventArgs e)
        {
            if (e.GetException() != null && e.GetException() is InternalBufferOverflowException)
            {
                Log.WriteError(LogSource, "FileWatcher buffer overflow: " + e.GetException());
                return;
            }
            Log.WriteError(LogSource, "FileWatcher error: " + e);
        }

        private void ChangeWatcher_Error(object sender, ErrorEventArgs e)
        {
            if (e.GetException() != null && e.GetException() is InternalBufferOverflowException)
            {
                Log.WriteError(LogSource, "ChangeWatcher buffer overflow: " + e.GetException());
                return;
            }
            Log.WriteError(LogSource, "ChangeWatcher error: " + e);
        }

        /// <summary>
        /// An unreadable old path turns the rename into a Create of the new path. An unreadable new
        /// path means the element left the watched area, so its row is removed at once without
        /// going through the queue. When both paths are unreadable, the notification is ignored.
        /// </summary>
        private void HandleRename(object sender, RenamedEventArgs e)
        {
            var path = GetFileSystemPath(e.FullPath);
            string oldPath = null;
            try
            {
                oldPath = GetFileSystemPath(e.OldFullPath);
            }
            catch (PathTooLongException ex)
            {
                Log.WriteError(LogSource, "Error getting OldFullPath: " + ex);
            }

            if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(oldPath)) return;
            if (string.IsNullOrWhiteSpace(path))
            {
                Log.WriteInfo(LogSource, "Moved element out of synchronization. Removing it from local database.");
                DBHelper.RemovePathFromDatabase(PathConverter.AbsoluteToRelative(oldPath));
                return;
            }
            var isFile = true;
            // Renames from the file watcher keep isFile set to true.
            if (sender == _dirWatcher) isFile = false;

            if (string.IsNullOrWhiteSpace(oldPath))
            {
                Log.WriteInfo(LogSource, "Unknown element moved into synchronization. Creating it.");
                fsEventList.Enqueue(new FSEvent(WatcherChangeTypes.Created, isFile, path));
                SetTimer();
                return;
            }

            fsEventList.Enqueue(new FSEvent(WatcherChangeTypes.Renamed, isFile, path, oldPath));
            SetTimer();
        }

        /// <summary>
        /// A delete notification is queued like any other. The one special case is a deleted marker
        /// file, whose parent folder's marker is recreated first.
        /// </summary>
        private void HandleDelete(object sender, FileSystemEventArgs e)
        {
            var path = GetFileSystemPath(e.FullPath);
            if (string.IsNullOrWhiteSpace(path)) return;

            var isFile = true;
            if (sender == _dirWatcher) isFile = false;

            // Deleting the .galnelor marker in a mapped folder triggers its recreation from the
            // folder record's id. The delete event is still queued afterwards.
            if (isFile && Path.GetFileName(e.FullPath).Equals(".galnelor"))
            {
                //wenn in mapped folder .galnelor gelöscht wird, das Folder wiederherstellen
                string relPath = PathConverter.AbsoluteToRelative(Path.GetDirectoryName(e.FullPath));
                // The row looked up here belongs to the parent folder, not the marker file itself,
                // and the marker is recreated only when that row has a DowId.
                MetaData metaData = DBHelper.GetMetaDataByPath(relPath);
                if (metaData != null)
                {
                    if (metaData.DowId.HasValue)
                    {
                        OfflineFileHelper.CreateByIdAndFolderPath(metaData.DowId.Value, Path.GetDirectoryName(e.FullPath));
                    }
                }
            }

            fsEventList.Enqueue(new FSEvent(WatcherChangeTypes.Deleted, isFile, path));
            SetTimer();
        }

        /// <summary>
        /// Create notifications from both the file watcher and the directory watcher arrive here,
        /// and the sender tells which kind of element was created.
        /// </summary>
        private void HandleCreate(object sender, FileSystemEventArgs e)
        {
            var path = GetFileSystemPath(e.FullPath);
            if (string.IsNullOrWhiteSpace(path)) return;

            var isFile = true;
            if (sender == _dirWatcher) isFile = false;

            fsEventList.Enqueue(new FSEvent(WatcherChangeTypes.Created, isFile, path));
            SetTimer();
        }

        /// <summary>
        /// The change watcher reports both files and directories, so the kind is read from disk
        /// when the notification arrives. A path that no longer exists as either is dropped.
        /// </summary>
        private void HandleChange(object sender, FileSystemEventArgs e)
        {
            var path = GetFileSystemPath(e.FullPath);
            if (string.IsNullOrWhiteSpace(path)) return;

            var isFile = FileSystemService.ExistsFile(path);
            if (!isFile && !FileSystemService.ExistsDirectory(path))
                return;

            fsEventList.Enqueue(new FSEvent(WatcherChangeTypes.Changed, isFile, path));
            SetTimer();
        }

        /// <summary>
        /// The path is rebuilt from its directory and file-name parts. A PathTooLongException is
        /// turned into a user warning plus a null result, and every handler treats that null as a
        /// signal to skip the notification.
        /// </summary>
        private string GetFileSystemPath(string fullPath)
        {
            try
            {
                return Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath));
            }
            catch (PathTooLongException pathEx)
            {
                Log.WarnUser(new Warning(WarningEnum.PathTooLong, "Path too long", fullPath));
                Log.WriteError(LogSource, "Error getting FileSystemPath: " + pathEx);
                return null;
            }
        }

        #endregion

        #region Event processing

        /// <summary>
        /// CreateEntry raises this with null event args whenever the created element is a
        /// directory.
        /// </summary>
        public event EventHandler FullRefreshNeeded;

        #region Execution Helper Methods

        #region Preprocessing

        /// <summary>
        /// Only leading or trailing spaces in the last path segment are removed, and this is done
        /// by renaming the element on disk. For example, "C:\root\ report.doc " becomes
        /// "C:\root\report.doc". If the rename fails, the original name is returned unchanged, and
        /// mdEvent.FullPath is left as it was either way.
        /// </summary>
        private string GetPathWithoutSpaces(MDEvent mdEvent)
        {
            string dir = Path.GetDirectoryName(mdEvent.FullPath);
            string oldName = Path.GetFileName(mdEvent.FullPath);
            string normalizedName = oldName;
            if (normalizedName.StartsWith(" ") || normalizedName.EndsWith(" "))
            {
                Log.WriteWarning(LogSource, "Detected spaces in element name: " + normalizedName);
                string cut = normalizedName.Trim();
                try
                {
                    FileSystemService.MoveSecure(!mdEvent.IsFile, mdEvent.FullPath, Path.Combine(dir, cut));
                    normalizedName = cut;
                    Log.WriteInfo(LogSource, "Removed spaces from element. New name: " + normalizedName);
                }
                catch (Exception ex)
                {
                    Log.WriteInfo(LogSource, "Error removing spaces, keeping old name. " + ex);
                }
            }
            return Path.Combine(dir, normalizedName);
        }

        #endregion


        /// <summary>
        /// This inserts a row for the trimmed path, or updates the row that is already there, and
        /// saves it. The method disposes only a context it created itself, and returns false after
        /// logging when anything throws.
        /// </summary>
        protected override bool CreateEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            IDOWContext ctx = context;
            try
            {
                if (ctx == null)
                    ctx = DBHelper.GetNewContext();

                string absPath = GetPathWithoutSpaces(mdEvent);
                var relativPath = PathConverter.AbsoluteToRelative(absPath);
                MetaData metaData = DBHelper.GetMetaDataByPath(ctx, relativPath);
                if (metaData == null)
                {
                    metaData = new MetaData
                    {
                        PathString = relativPath
                    };
                    DBHelper.AddMetaData(ctx, metaData);
                }
                // For a directory other than the root, and for any file, the row is flagged as a
                // mapped folder when DBHelper.IsMapped reports the path as not mapped.
                metaData.IsFolder = !mdEvent.IsFile;
                if (FileSystemService.ExistsDirectory(absPath))
                {
                    metaData.FileSize = null;
                    if (!absPath.Equals(ConnectionRoot) &&
                        !DBHelper.IsMapped(ctx, relativPath, false)) metaData.IsMappedFolder = true;
                    if (FullRefreshNeeded != null) FullRefreshNeeded(this, null);
                }
                else if (FileSystemService.ExistsFile(absPath))
                {
                    metaData.FileSize = FileSystemService.GetFileSize(absPath);
                    if (!DBHelper.IsMapped(ctx, relativPath, false)) metaData.IsMappedFolder = true;
                }

                //meta data of existing elements is set to zero, because last synch date is the one from the folder
                metaData.LastSynchronizationLocal = DateTime.MinValue;
                metaData.LastModified = SynchronizationHelper.GetNow();
                metaData.IsNotExisting = false;
                // Files are simply undeleted. Folders keep IsDeleted set and are also flagged
                // IsRecreated.
                if (metaData.IsDeleted)
                {
                    if (metaData.IsFolder)
                    {
                        //only mark folders as recreated because with folders it is finished after refresh
                        metaData.IsRecreated = true;
                    }
                    else
                    {
                        metaData.IsDeleted = false;
                    }
                }

                if (metaData.IsFolder)
                {
                    //folder values changes on server also changes folder's LastWriteTime, therefore it cannot work with time based conflict detection
                    //Refresh only sets LastWriteTime when there were no changes
                    metaData.LastWriteTime = FileSystemService.GetCreationTimeUtcTrimmed(metaData.IsFolder, absPath);
                }
                else
                {
                    //Just setting the synchronization time to now is bad, because nothing was synchronized. Therefore it is set to the LastWriteTime of the file
                    metaData.LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(metaData.IsFolder, absPath);;
                }

                // SaveChanges is the only write in this method, so on failure nothing from this
                // call is stored.
                DBHelper.SaveChanges(ctx, false);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "" + e);
                return false;
            }
            finally
            {
                if (context == null && ctx != null)
                    ctx.Dispose();
            }
        }

        /// <summary>
        /// A missing row is treated as success and nothing is written. Files get a new LastModified
        /// value, size and write time. Directories get only a new write time and are remembered for
        /// a child rescan at the end of the current pass.
        /// </summary>
        protected override bool ChangeEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            Log.Trace(LogSource, "Refreshing database entry", mdEvent.FullPath);
            IDOWContext ctx = context;
            try
            {
                if (ctx == null)
                    ctx = DBHelper.GetNewContext();
                string path = mdEvent.FullPath;
                string relPath = PathConverter.AbsoluteToRelative(mdEvent.FullPath);
                bool refreshed = false;
                MetaData metaData = DBHelper.GetMetaDataByPath(ctx, relPath);
                if (metaData == null)
                {
                    Log.Trace(LogSource, "Entry not found, ignoring", mdEvent.FullPath);
                    return true;
                }
                if (!metaData.IsFolder)
                    metaData.LastModified = SynchronizationHelper.GetNow();
                if (FileSystemService.ExistsFile(path))
                {
                    metaData.FileSize = FileSystemService.GetFileSize(path);
                    metaData.LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(false, path);
                }
                else if (FileSystemService.ExistsDirectory(path))
                {
                    metaData.LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(true, path);
                    if (!ChangedDirectories.Contains(path))
                        ChangedDirectories.Add(path);
                }
                metaData.IsNotExisting = false;
                if (!refreshed)
                    DBHelper.Refresh(ctx, System.Data.Objects.RefreshMode.ClientWins, metaData);
                DBHelper.SaveChanges(ctx, false);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "" + e);
                return false;
            }
            finally
            {
                if (context == null && ctx != null)
                    ctx.Dispose();
            }
        }

        /// <summary>
        /// Returns false when there is no row for the path. For a folder, every child row is
        /// removed and both its current and old paths are reported as synchronized. An unmapped row
        /// is then deleted outright. A mapped row is marked deleted and kept only if it has a
        /// DowId.
        /// </summary>
        protected override bool DeleteEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            Log.Trace(LogSource, "Try deleting database entry...", mdEvent.FullPath);
            IDOWContext ctx = context;
            try
            {
                if (ctx == null)
                    ctx = DBHelper.GetNewContext();
                string relativePath = PathConverter.AbsoluteToRelative(mdEvent.FullPath);
                MetaData metaData = DBHelper.GetMetaDataByPath(ctx, relativePath);
                if (metaData == null)
                {
                    Log.Write(LogSource, LogLevel.Warning, "Element to delete does not exist in database", mdEvent.FullPath);
                    return false;
                }

                if (metaData.IsFolder)
                {
                    foreach (var element in DBHelper.GetChildrenFrom(ctx, relativePath))
                    {
                        OnElementSynchronized(PathConverter.RelativeToAbsolute(element.PathString));
                        if (element.OldPathString != null)
                        {
                            OnElementSynchronized(PathConverter.RelativeToAbsolute(element.OldPathString));
                        }
                        ctx.MetaData.DeleteObject(element);
                    }
                }
                // When the path is not mapped, the row is deleted outright and nothing is marked
                // as deleted.
                if (!DBHelper.IsMapped(ctx, relativePath, false))
                {
                    Log.Trace(LogSource, "Deleting database entry, because not mapped: ", mdEvent.FullPath);
                    DBHelper.DeleteMetaData(ctx, metaData);
                    DBHelper.SaveChanges(ctx, false);
                    return true;
                }
                metaData.LastModified = SynchronizationHelper.GetNow();
                metaData.IsNotExisting = false;
                // IsDeleted is set before the DowId check, but a row without a DowId is removed in
                // the same save anyway.
                metaData.IsDeleted = true;
                if (!metaData.DowId.HasValue)
                {
                    Log.Trace(LogSource, "Deleting database entry, dowId is null: ", mdEvent.FullPath);
                    DBHelper.DeleteMetaData(ctx, metaData);
                }
                else
                {
                    Log.Trace(LogSource, "Mark database entry as deleted: ", mdEvent.FullPath);
                }
                DBHelper.SaveChanges(ctx, false);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, "" + e);
                return false;
            }
            finally
            {
                if (context == null && ctx != null)
                    ctx.Dispose();
            }
        }

        /// <summary>
        /// When there is no row at the old path, the move becomes a create. Equal paths do nothing.
        /// Otherwise any row already at the target is replaced, and if that row had a DowId, a
        /// deleted placeholder carrying its DowId is put at the old path. The moved row is
        /// undeleted together with its children, relocated, merged with any row that already
        /// records the new path as its OldPathString, and refreshed from disk.
        /// </summary>
        protected override bool MoveEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            Log.Trace(LogSource, "Moving database entry to " + mdEvent.FullPath + " (old path: " + mdEvent.OldPath + ")");

            IDOWContext ctx = context;

            try
            {
                if (ctx == null)
                    ctx = DBHelper.GetNewContext();
                string path = mdEvent.FullPath;
                string relPath = PathConverter.AbsoluteToRelative(mdEvent.FullPath);
                string relOldPath = PathConverter.AbsoluteToRelative(mdEvent.OldPath);
                MetaData metaData = DBHelper.GetMetaDataByPath(ctx, relOldPath);
                if (metaData == null)
                {
                    Log.Trace(LogSource, "Entry not found, creating new one", mdEvent.OldPath);
                    // The caller's context is passed on, not ctx, so when ctx was created here,
                    // CreateEntry opens its own context while this one is disposed in finally.
                    return CreateEntry(mdEvent, ignoreConflicts, context);
                }
                if (mdEvent.FullPath != mdEvent.OldPath)
                {
                    // This time is captured once, so the placeholder row and the moved row end up
                    // with the same LastModified.
                    DateTime now = SynchronizationHelper.GetNow();

                    MetaData dbItem = DBHelper.GetMetaDataByPath(ctx, relPath);
                    MetaData tmpMetaData = null;
                    if (dbItem != null)
                    {
                        // For example, if "b" already has a row with DowId 5 and "a" is moved onto
                        // it, a deleted placeholder is made at "a" with DowId 5 and OldPathString
                        // "b", unless that row already had its own OldPathString.
                        if (dbItem.DowId != null)
                        {
                            //create a temporary object of the meta where the path was moved to with the new delete state
                            tmpMetaData = new MetaData
                            {
                                PathString = relOldPath,
                                OldPathString = dbItem.OldPathString != null ? dbItem.OldPathString : relPath,
                                DowId = dbItem.DowId,
                                IsFolder = dbItem.IsFolder,
                                IsDeleted = true,
                                IsNotExisting = false,
                                LastModified = now,
                                LastSynchronizationRemote = dbItem.LastSynchronizationRemote
                            };
                        }
                        Log.Trace(LogSource, "Target element already existed. Deleting it.", dbItem.PathString);
                        DBHelper.DeleteMetaData(ctx, dbItem);
                        // The target row's deletion is saved before the move, so the moved row can
                        // take over the target path.
                        DBHelper.SaveChanges(ctx, false);
                    }
                    metaData.IsDeleted = false;
                    //fix children paths of metaData
                    if (metaData.IsFolder)
                    {
                        foreach (var element in DBHelper.GetChildrenFrom(ctx, metaData.PathString))
                        {
                            element.IsDeleted = false;
                        }
                    }
                    DBHelper.MoveMetaData(ctx, relOldPath, relPath, false);
                    if (tmpMetaData != null)
                    {
                        // The placeholder is added only after the move, once the old path is free.
                        DBHelper.AddMetaData(ctx, tmpMetaData);
                    }
                    DBHelper.SaveChanges(ctx, false);

                    //check if tmp metaData (old entry at new location) can be removed because new metadata has some dow-id and old path (move circle)
                    var alreadyMoved = DBHelper.GetMetaDataByOldPath(ctx, metaData.PathString) ;
                    // This runs only when no placeholder was created. The moved row takes the
                    // matching row's DowId, synchronization times and mapped flag. The matching
                    // row loses its DowId and OldPathString, and it is deleted if it is marked
                    // deleted.
                    if (tmpMetaData == null && alreadyMoved != null)
                    {
                        Log.Trace(LogSource, "Found already moved element", metaData.PathString);
                        long? id = metaData.DowId;
                        long? tmpId = alreadyMoved.DowId;
                        alreadyMoved.DowId = null;
                        alreadyMoved.OldPathString = null;
                        if (alreadyMoved.IsDeleted) DBHelper.DeleteMetaData(ctx, alreadyMoved);
                        DBHelper.SaveChanges(ctx, false);
                        metaData.DowId = tmpId;
                        metaData.LastSynchronizationLocal = alreadyMoved.LastSynchronizationLocal;
                        metaData.LastSynchronizationRemote = alreadyMoved.LastSynchronizationRemote;
                        metaData.IsMappedFolder = alreadyMoved.IsMappedFolder;
                        metaData.OldPathString = null;

                        if (!metaData.IsFolder && id != null && id != tmpId)
                        {
                            //legacy check, should not happen
                            metaData.WDPathString = relOldPath;
                            Log.Trace(LogSource, "Hexa tmp file detected", metaData.WDPathString);
                        }
                    }

                    // A mapped folder that now sits under another mapped folder is demoted. A
                    // non-mapped element that left a mapped parent and has no mapped parent at its
                    // new location is promoted to a mapped folder.
                    if (metaData.IsMappedFolder && DBHelper.GetParentMappedFolder(ctx, metaData.PathString) != null)
                    {
                        metaData.IsMappedFolder = false;
                    }
                    else if (!metaData.IsMappedFolder &&
                             DBHelper.GetParentMappedFolder(ctx, metaData.OldPathString) != null &&
                             DBHelper.GetParentMappedFolder(ctx, metaData.PathString) == null)
                    {
                        //this should be not necessary anymore because inner objects are recreated if they do not exist..
                        metaData.IsMappedFolder = true;
                    }

                    // Size and write time are read from the new location. If the path no longer
                    // exists, only LastModified changes.
                    if (FileSystemService.ExistsFile(path))
                    {
                        metaData.FileSize = FileSystemService.GetFileSize(path);
                        metaData.LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(false, path);
                    }
                    else if (FileSystemService.ExistsDirectory(path))
                    {
                        metaData.LastWriteTime = FileSystemService.GetLastWriteTimeUtcTrimmed(true, path);
                    }
                    metaData.LastModified = now;
                    DBHelper.SaveChanges(ctx, false);
                }
                else
                {
                    Log.Trace(LogSource, "Paths are equal", mdEvent.FullPath);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, e.ToString());
                return false;
            }
            finally
            {
                if (context == null && ctx != null)
                    ctx.Dispose();
            }
        }

        /// <summary>
        /// A row is marked to be synchronized with the next pull only when it exists and its path
        /// is mapped. A missing row, an unmapped path or an exception makes the method return
        /// false.
        /// </summary>
        protected override bool SynchEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            Log.Trace(LogSource, "Mark entry to synchronize " + mdEvent.FullPath);
            IDOWContext ctx = context;
            try
            {
                if (ctx == null)
                    ctx = DBHelper.GetNewContext();
                string path = mdEvent.FullPath;
                string relPath = PathConverter.AbsoluteToRelative(path);
                MetaData metaData = DBHelper.GetMetaDataByPath(ctx, relPath);
                if (metaData == null)
                {
                    Log.Trace(LogSource, "No database entry found for folder to mark for synchronization: " + path);
                    return false;
                }
                if (!DBHelper.IsMapped(relPath, false))
                {
                    Log.Trace(LogSource, "Folder is not mapped: " + path);
                    return false;
                }
                metaData.IsSynchronizeWithNextPull = true;
                DBHelper.SaveChanges(ctx, false);
                Log.Trace(LogSource, "Folder is marked for synchronization with next cycle: " + path);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(LogSource, e.ToString());
                return false;
            }
            finally
            {
                if (context == null && ctx != null)
                    ctx.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// An existing file is moved aside to "Local_&lt;name&gt;" in the same directory, or to
        /// "Local_&lt;i&gt;_&lt;name&gt;" with i starting at 2 if that name is taken. For example,
        /// if Local_a.txt and Local_2_a.txt both exist, a.txt becomes Local_3_a.txt. Returns the
        /// new path, or null when the file does not exist or any step throws.
        /// </summary>
        public string SecureFile(string filename)
        {
            try
            {
                if (FileSystemService.ExistsFile(filename))
                {
                    string dir = Path.GetDirectoryName(filename) + "\\";
                    string name = Path.GetFileName(filename);
                    string newPath = dir + "Local_" + name;
                    if (FileSystemService.ExistsFile(newPath))
                    {
                        int i = 2;
                        while (FileSystemService.ExistsFile(dir + "Local_" + i + "_" + name)) i++;
                        newPath = dir + "Local_" + i + "_" + name;
                    }
                    Log.Trace(LogSource, "Securing File to " + newPath, filename);
                    // The ignore entry is registered before the move, so the rename notification
                    // from the watcher is dropped when FillQueue maps it to Move. A Create for the
                    // new path is then queued on purpose.
                    AddIgnoreEvent(MetaDataEventType.Move, newPath);
                    FileSystemService.Move(false, filename, newPath);
                    AddCreateEvent(newPath, true);
                    OnElementSynchronized(filename);
                    return newPath;
                }
            }
            catch
            {
            }
            return null;
        }

        #endregion
    }
}
