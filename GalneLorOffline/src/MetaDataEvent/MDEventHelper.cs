/*
 * Queues metadata events (create, change, delete, move, synch) for an offline connection and sends
 * each one to the abstract per-type handler that a subclass implements. Every public Add method
 * takes QueueSemaphore and then calls AddEventIgnoreSemaphore. That method drops paths that are
 * too long or ignored by OfflineFileHelper, and paths that match the ignore queue, before raising
 * an element-changed notification and appending an MDEvent to EventQueue. The ignore queue holds
 * one-shot entries, which are consumed by the first matching event, and permanent ones. A
 * permanent entry stays until it is removed, or until it is given an end time, after which
 * ClearOldEvents drops it a minute later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Logging;

namespace GalneLor.Offline.MetaDataEvent
{
    /// <summary>
    /// A raw file-system watcher notification, stamped with the local time it was created and
    /// carrying a cancel flag.
    /// </summary>
    class FSEvent
    {
        public string FullPath { get; set; }

        public string OldPath { get; set; }

        public string Name { get; private set; }

        public bool IsFile { get; private set; }

        public System.IO.WatcherChangeTypes EventType { get; set; }

        public DateTime Timestamp { get; private set; }

        public bool Cancelled { get; set; }

        public FSEvent(System.IO.WatcherChangeTypes type, bool isFile, string fullPath)
		{
			FullPath = fullPath;
		    EventType = type;
			Timestamp = DateTime.Now;
			Cancelled = false;
		    IsFile = isFile;
            // Name is computed once here, so a later change to FullPath does not update it.
            Name = System.IO.Path.GetFileName(FullPath);
		}

		public FSEvent(System.IO.WatcherChangeTypes type, bool isFile, string fullPath, string oldPath) : this(type, isFile, fullPath)
		{
		    OldPath = oldPath;
		}
	}

    /// <summary>
    /// A queued metadata event; the same type also serves as an ignore-queue entry, where
    /// IsPermanent and EndTimeStamp control how long the entry lasts.
    /// </summary>
    public class MDEvent
    {
        public MetaDataEventType EventType { get; set; }

        public string FullPath { get; set; }

        public string OldPath { get; set; }

        public ComEntry ComEntry { get; set; }

        public bool IsFile { get; set; }

        public bool IsPermanent { get; set; }

        /// <summary>
        /// A null value means no end. TerminatePermanentIgnoreEvent sets it, and IsIgnored and
        /// ClearOldEvents read it.
        /// </summary>
        public DateTime? EndTimeStamp { get; set; }

        public MDEvent(MetaDataEventType type, string fullPath, bool isFile, ComEntry ce = null)
        {
            EventType = type;
            FullPath = fullPath;
            // OldPath starts as an empty string rather than null; moves overwrite it after
            // construction.
            OldPath = "";
            ComEntry = ce;
            IsFile = isFile;
            EndTimeStamp = null;
        }

        public MDEvent(MetaDataEventType type, string fullPath, bool isFile, bool isPermanent, ComEntry ce = null)
            : this(type, fullPath, isFile, ce)
        {
            IsPermanent = isPermanent;
        }

        /// <summary>
        /// A move prints both paths, for example "Move a.txt to b.txt"; every other type prints
        /// only its path.
        /// </summary>
        public override string ToString()
        {
            if (EventType == MetaDataEventType.Move)
            {
                return EventType + " " + OldPath + " to " + FullPath;
            }
            return EventType + " " + FullPath;
        }
    }

    public abstract class MDEventHelper : SyncStatusNotifier, IMDEventHelper
    {
        public abstract bool ProcessQueue(bool ignoreConflicts = false, IDOWContext context = null);

        public abstract void RegisterEvents();

        public abstract void DeregisterEvents();

        protected abstract bool CreateEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null);

        protected abstract bool ChangeEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null);

        protected abstract bool MoveEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null);

        protected abstract bool DeleteEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null);

        protected abstract bool SynchEntry(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null);

        protected string LogSource
        {
            get;
            private set;
        }

        protected string ConnectionRoot
        {
            get;
            private set;
        }

        protected Semaphore SyncSemaphore
        {
            get;
            private set;
        }

        protected IDatabaseHelper DBHelper
        {
            get;
            private set;
        }

        protected IFileSystemService FileSystemService
        {
            get;
            private set;
        }

        protected OfflinePathConverter PathConverter
        {
            get;
            private set;
        }

        protected Helper.SynchronizationHelper SynchronizationHelper
        {
            get;
            private set;
        }

        /// <summary>
        /// Writers are expected to hold QueueSemaphore while changing this collection.
        /// </summary>
        public ObservableCollection<MDEvent> EventQueue
        {
            get;
            private set;
        } 

        /// <summary>
        /// Every access in this class holds IgnoreQueueSemaphore.
        /// </summary>
        public List<MDEvent> IgnoreQueue
        {
            get;
            private set;
        }

        public Semaphore QueueSemaphore
        {
            get;
            private set;
        }

        public Semaphore IgnoreQueueSemaphore
        {
            get;
            private set;
        }

        public List<ConflictObject> DataInConflict
        {
            get;
            private set;
        }

        public MDEventHelper(string logSource, string rootPath, Semaphore syncSemaphore, IDatabaseHelper dbHelper, IFileSystemService fileSystemService, OfflinePathConverter pathConverter, StatusInformation statusInfo, Helper.SynchronizationHelper synchronizationHelper)
        {
            LogSource = logSource;
            ConnectionRoot = rootPath;
            SyncSemaphore = syncSemaphore;
            DBHelper = dbHelper;
            FileSystemService = fileSystemService;
            PathConverter = pathConverter;
            SynchronizationHelper = synchronizationHelper;
            EventQueue = new ObservableCollection<MDEvent>();
            IgnoreQueue = new List<MDEvent>();
            // Semaphores of count one act as mutexes but have no owner, so they are not reentrant.
            // A thread that already holds QueueSemaphore and calls AddEvent would block itself,
            // which is why AddEventIgnoreSemaphore exists.
            QueueSemaphore = new Semaphore(1, 1);
            IgnoreQueueSemaphore = new Semaphore(1, 1);
            Status = statusInfo;
            DataInConflict = new List<ConflictObject>();
        }

        /// <summary>
        /// Returns the handler's result; an event type not listed here yields false.
        /// </summary>
        protected bool ExecuteEvent(MDEvent mdEvent, bool ignoreConflicts = false, IDOWContext context = null)
        {
            switch (mdEvent.EventType)
            {
                case MetaDataEventType.Create:
                    return CreateEntry(mdEvent, ignoreConflicts, context);
                case MetaDataEventType.Change:
                    return ChangeEntry(mdEvent, ignoreConflicts, context);
                case MetaDataEventType.Delete:
                    return DeleteEntry(mdEvent, ignoreConflicts, context);
                case MetaDataEventType.Move:
                    return MoveEntry(mdEvent, ignoreConflicts, context);
                case MetaDataEventType.Synch:
                    return SynchEntry(mdEvent, ignoreConflicts, context);
            }
            return false;
        }

        public void AddCreateEvent(string path, bool isFile)
        {
            AddEvent(MetaDataEventType.Create, path, isFile);
        }

        public void AddChangeEvent(string path, bool isFile)
        {
            AddEvent(MetaDataEventType.Change, path, isFile);
        }

        public void AddDeleteEvent(string path, bool isFile)
        {
            AddEvent(MetaDataEventType.Delete, path, isFile);
        }

        public void AddMoveEvent(string newPath, string oldPath, bool isFile)
        {
            AddEvent(MetaDataEventType.Move, newPath, isFile, oldPath);
        }

        public void AddCreateEvent(string path, ComEntry ce)
        {
            AddEvent(MetaDataEventType.Create, path, ce);
        }

        public void AddChangeEvent(string path, ComEntry ce)
        {
            AddEvent(MetaDataEventType.Change, path, ce);
        }

        public void AddDeleteEvent(string path, ComEntry ce)
        {
            AddEvent(MetaDataEventType.Delete, path, ce);
        }

        public void AddMoveEvent(string newPath, string oldPath, ComEntry ce)
        {
            AddEvent(MetaDataEventType.Move, newPath, ce, oldPath);
        }

        public void AddSynchEvent(string url)
        {
            // The URL is mapped to a local path, and the event is always queued as a non-file.
            string path = PathConverter.GetPathFromUrl(url);
            AddEvent(MetaDataEventType.Synch, path, false);
        }

        private void AddEvent(MetaDataEventType type, string newPath, bool isFile, string oldPath = null)
        {
            QueueSemaphore.WaitOne();
            try
            {
                AddEventIgnoreSemaphore(type, newPath, isFile, oldPath: oldPath);
            }
            finally
            {
                QueueSemaphore.Release();
            }
        }

        private void AddEvent(MetaDataEventType type, string newPath, ComEntry ce, string oldPath = null)
        {
            QueueSemaphore.WaitOne();
            try
            {
                // A null ComEntry defaults the event to a file.
                bool isFile = true;
                if (ce != null)
                {
                    isFile = ce.isfile;
                }
                AddEventIgnoreSemaphore(type, newPath, isFile, ce, oldPath);
            }
            finally
            {
                QueueSemaphore.Release();
            }
        }

        /// <summary>
        /// Matching entries are copied out under the lock, and the lock is released between that
        /// snapshot and each removal. An entry whose end time is earlier than the given timestamp
        /// has expired for this event, so it is removed and the search continues. Any other match
        /// ignores the event, and a non-permanent match is consumed. For example, if an entry ended
        /// at 10:00, an event at 10:05 removes it and is not ignored, while an event at 09:59 is
        /// ignored and the entry is kept. Path comparison is ordinal and case-sensitive.
        /// </summary>
        public bool IsIgnored(MetaDataEventType type, string path, DateTime? timestamp = null)
        {
            // Purging first means an entry that ended a minute or more ago can never match.
            ClearOldEvents();
            IgnoreQueueSemaphore.WaitOne();
            List<MDEvent> ignoreEvents = IgnoreQueue.FindAll(e => e.FullPath.Equals(path) && e.EventType == type);
            IgnoreQueueSemaphore.Release();

            foreach (MDEvent ie in ignoreEvents)
            {
                DateTime? ieEndTimeStamp = ie.EndTimeStamp;
                if (ieEndTimeStamp.HasValue && timestamp.HasValue
                    && (ieEndTimeStamp < timestamp))
                {
                    IgnoreQueueSemaphore.WaitOne();
                    IgnoreQueue.Remove(ie);
                    IgnoreQueueSemaphore.Release();
                }
                else
                {
                    // remove ignoreEvent from q if not permanent
                    if (!ie.IsPermanent)
                    {
                        IgnoreQueueSemaphore.WaitOne();
                        IgnoreQueue.Remove(ie);
                        IgnoreQueueSemaphore.Release();
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// remove old events from the ignore queue
        /// </summary>
        public void ClearOldEvents()
        {
            // Uses local time: an entry that ended at 10:00 is removed from 10:01 onward, and
            // entries with no end time are never removed here.
            IgnoreQueueSemaphore.WaitOne();
            IgnoreQueue.RemoveAll(
             e => e.EndTimeStamp.HasValue &&
                ((DateTime.Now - e.EndTimeStamp.Value).TotalMinutes >= 1));
            IgnoreQueueSemaphore.Release();
        }

        /// <summary>
        /// Adds event to <see cref="EventQueue"/> list (<see cref="QueueSemaphore"/> semaphore has to be taken before calling this method!)
        /// </summary>
        /// <param name="type">MetaDataEventType</param>
        /// <param name="newPath"></param>
        /// <param name="oldPath"></param>
        /// <param name="isFile"></param>
        /// <param name="ce"></param>
        public void AddEventIgnoreSemaphore(MetaDataEventType type, string newPath, bool isFile, ComEntry ce = null, string oldPath = null)
        {
            // Checks run in order: path length, the static ignore rules, then the ignore queue.
            // Because IsIgnored takes IgnoreQueueSemaphore, the lock order is always
            // QueueSemaphore first, then IgnoreQueueSemaphore.
            if (FileSystemService.CheckPathTooLong(newPath, isFile))
            {
                Log.Write(LogSource, LogLevel.Warning, "Path too long: " + newPath);
                return;
            }
            if (OfflineFileHelper.CheckPathIgnore(newPath))
            {
                return;
            }

            // No timestamp is passed, so the end-time test in IsIgnored never applies here and any
            // matching entry suppresses the event, consuming it if it is one-shot.
            if (!IsIgnored(type, newPath))
            {
                // Each event causes a refresh of the connection UI
                OnElementChanged(newPath);

                // OldPath is overwritten only when an old path is supplied, as with moves.
                if (oldPath == null)
                    EventQueue.Add(new MDEvent(type, newPath, isFile, ce));
                else
                    EventQueue.Add(new MDEvent(type, newPath, isFile, ce) { OldPath = oldPath });
            }
        }

        /// <summary>
        /// A one-shot entry: the first matching event is suppressed and removes the entry.
        /// </summary>
        public void AddIgnoreEvent(MetaDataEventType type, string path)
        {
            AddIgnoreEvent(type, path, false);
        }

        public void RemoveIgnoreEvent(MetaDataEventType type, string path)
        {
            RemoveIgnoreEvent(type, path, false);
        }

        /// <summary>
        /// A permanent entry suppresses every matching event until it is removed or terminated.
        /// </summary>
        public void AddPermanentIgnoreEvent(MetaDataEventType type, string path)
        {
            AddIgnoreEvent(type, path, isPermanent: true);
        }

        public void RemovePermanentIgnoreEvent(MetaDataEventType type, string path)
        {
            RemoveIgnoreEvent(type, path, isPermanent: true);
        }

        public void TerminatePermanentIgnoreEvent(MetaDataEventType type, string path, DateTime time)
        {
            this.IgnoreQueueSemaphore.WaitOne();
            try
            {
                // Only the first permanent entry for this type and path that has no end time is
                // stamped; duplicates are left open.
                MDEvent ie = IgnoreQueue.FirstOrDefault(m =>
                        m.EventType == type
                        && m.FullPath.Equals(path)
                        && m.IsPermanent == true
                        && m.EndTimeStamp == null);
                if (ie != null)
                {
                    ie.EndTimeStamp = time;
                }
            }
            finally
            {
                this.IgnoreQueueSemaphore.Release();
            }
        }

        private void AddIgnoreEvent(MetaDataEventType type, string path, bool isPermanent = false)
        {
            IgnoreQueueSemaphore.WaitOne();
            try
            {
                // The file flag is recorded as false; matching looks only at the type and path.
                IgnoreQueue.Add(new MDEvent(type, path, false, isPermanent));
            }
            finally
            {
                IgnoreQueueSemaphore.Release();
            }
        }

        private void RemoveIgnoreEvent(MetaDataEventType type, string path, bool isPermanent = false)
        {
            IgnoreQueueSemaphore.WaitOne();
            try
            {
                // Removes only the first entry with the same type, path and permanence, so
                // duplicates need repeated calls. A permanent removal also matches entries that
                // already have an end time.
                MDEvent ie = IgnoreQueue.FirstOrDefault(m => m.EventType == type && m.FullPath.Equals(path) && m.IsPermanent == isPermanent);
                if (ie != null)
                {
                    IgnoreQueue.Remove(ie);
                }
            }
            finally
            {
                IgnoreQueueSemaphore.Release();
            }
        }

    }
}
