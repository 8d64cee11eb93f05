/*
 * Tracks which paths under a root have unsynchronized local changes and reports whether everything
 * is in sync. Change, synchronized and move notifications from the file system helper, the
 * synchronization manager and StartUp are lowercased and passed to SetChanged and SetSynchronized.
 * These flip a path's LocalChange flag and add or remove one token on every ancestor up to
 * RootPath. An entry is dropped once it has neither its own change nor changed descendants, so an
 * empty ChangeCounter means in sync, which SyncStateChanged reports after each update. Start
 * attaches the handlers; Stop detaches them and clears all state.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Offline.Synchronization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalneLor.Offline
{
    public class SynchronizedManager
    {
        public bool IsRunning { get; set; }
        /// <summary>
        /// Keyed by lowercase absolute path; holds only paths that have their own change or changed
        /// descendants below them.
        /// </summary>
        public Dictionary<string, SynchronizationState> ChangeCounter { get; private set; }
        public string RootPath { get; set; }
        public SynchronizationManager SyncWorker { get; private set; }
        public IFileSystemHelper FSHelper { get; private set; }

        public SynchronizedManager(String rootPath, SynchronizationManager syncWorker, IFileSystemHelper fsHelper)
        {
            // Kept lowercase because every tracked path is lowercased, and the ordinal Equals
            // checks against RootPath end each walk up the ancestors.
            RootPath = rootPath.ToLower();
            SyncWorker = syncWorker;
            FSHelper = fsHelper;
            ChangeCounter = new Dictionary<string, SynchronizationState>();
            IsRunning = false;
        }

        public delegate void SyncStateChangedEventHandler(bool state);
        /// <summary>
        /// Raised with true when ChangeCounter is empty and false otherwise, after every change or
        /// synchronized notification, even one that altered nothing.
        /// </summary>
        public event SyncStateChangedEventHandler SyncStateChanged;

        public SynchronizationState GetState(string path)
        {
            path = path.ToLower();
            if (ChangeCounter.TryGetValue(path, out SynchronizationState i))
            {
                return i;
            }
            return null;
        }

        /// <summary>
        /// start intercepting notifications thrown by Filesystemhelper and Sunchcronizationmanager
        /// to keep track of synchronization state.
        /// </summary>
        public void Start()
        {
            // Both sources feed the same handlers and dictionary, so a change reported by one can
            // be cleared by the other.
            FSHelper.ElementChanged += ElementChanged;
            FSHelper.ElementSynchronized += ElementSynchronized;
            FSHelper.ElementMoved += ElementMoved;

            SyncWorker.ElementChanged += ElementChanged;
            SyncWorker.ElementSynchronized += ElementSynchronized;
            SyncWorker.ElementMoved += ElementMoved;
            IsRunning = true;
        }

        /// <summary>
        /// Stop intercepting the above mentioned notifications
        /// </summary>
        public void Stop()
        {
            // ChangeCounter is emptied before the status update; SyncStateChanged is not raised
            // here, so subscribers keep the last value they got.
            ChangeCounter.Clear();
            FSHelper.OnStatusChanged();
            FSHelper.ElementChanged -= ElementChanged;
            FSHelper.ElementSynchronized -= ElementSynchronized;
            FSHelper.ElementMoved -= ElementMoved; ;

            SyncWorker.ElementChanged -= ElementChanged;
            SyncWorker.ElementSynchronized -= ElementSynchronized;
            SyncWorker.ElementMoved -= ElementMoved;
            IsRunning = false;
        }

        /// <summary>
        /// Startup is a special case because it has to synchronize to much and therefore no 
        /// synchronization notifications are thrown. For such special cases this method can 
        /// be used to overload.
        /// </summary>
        public void addStartupChangeEventHandler(StartUp startup)
        {
            // Only change and synchronized notifications are taken from StartUp, which marks its
            // root changed when it begins and synchronized in its finally block, so the root stays
            // flagged for the whole run.
            startup.ElementChanged += ElementChanged;
            startup.ElementSynchronized += ElementSynchronized;
        }

        /// <summary>
        /// reverse to mothod above.
        /// </summary>
        public void removeStartupChangeEventHandler(StartUp startup)
        {
            startup.ElementChanged -= ElementChanged;
            startup.ElementSynchronized -= ElementSynchronized;
        }

        // handles all notifications from FileSystemHelper, SynchronizationManager
        // and StartUp
        public void ElementSynchronized(string path)
        {
            // Null or empty paths are ignored; the rest are lowercased so one file reported in
            // different case maps to one key.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            SetSynchronized(path.ToLower());
        }

        // handles all notifications from FileSystemHelper, SynchronizationManager
        // and StartUp
        public void ElementChanged(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            SetChanged(path.ToLower());
        }

        /// <summary>
        /// Each flagged entry at or below oldPath is synchronized under its old key, which
        /// withdraws its ancestor tokens, then marked changed under the rebased key. Entries that
        /// only carry descendant counters are not copied; their counts follow their flagged
        /// children.
        /// </summary>
        public void ElementMoved(string oldPath, string newPath)
        {
            oldPath = oldPath.ToLower();
            newPath = newPath.ToLower();
            // The separator suffix limits the prefix match to real descendants, e.g. c:\r\a
            // matches c:\r\a\b.txt and c:\r\a\b.txt becomes c:\r\x\b.txt, but c:\r\ab is not
            // matched.
            string tmpOldPath = oldPath + Path.DirectorySeparatorChar;
            string tmpNewPath = newPath + Path.DirectorySeparatorChar;
            // Matches are copied first because SetSynchronized and SetChanged add and remove
            // ChangeCounter entries while the loop runs.
            List<KeyValuePair<string, SynchronizationState>> list = new List<KeyValuePair<string, SynchronizationState>>();
            foreach (KeyValuePair<string, SynchronizationState> item in ChangeCounter.Where(i => i.Key.StartsWith(tmpOldPath) || i.Key.Equals(oldPath)))
            {
                list.Add(item);
            }
            foreach (KeyValuePair<string, SynchronizationState> item in list)
            {
                // check whether old path was in changed state -> set to synchronized
                // -> delete token from tree
                if (ChangeCounter.TryGetValue(item.Key, out SynchronizationState itemState))
                {
                    // The lookup above is needed because synchronizing an earlier item can remove
                    // this one, e.g. folder c:\r\a disappears once its only changed child is
                    // synchronized and its counter reaches zero.
                    bool changed = itemState.LocalChange;
                    if (changed)
                    {
                        SetSynchronized(item.Key);
                    }
                    string newPathString = "";
                    if (item.Key.Equals(oldPath))
                    {
                        newPathString = newPath;
                    }
                    else
                    {
                        newPathString = item.Key.Replace(tmpOldPath, tmpNewPath);
                    }
                    if (changed)
                    {
                        SetChanged(newPathString);
                    }
                }
            }
        }

        /// <summary>
        /// With root c:\r, changing c:\r\a\b.txt sets its flag and adds one token each to c:\r\a
        /// and c:\r, leaving three entries so SyncStateChanged reports false. A repeated change to
        /// a flagged path only rechecks the state.
        /// </summary>
        private void SetChanged(string path)
        {
            ChangeCounter.TryGetValue(path, out SynchronizationState synchronizationState);
            if (synchronizationState == null)
            {
                synchronizationState = new SynchronizationState();
                ChangeCounter.Add(path, synchronizationState);
            }
            if (!synchronizationState.LocalChange)
            {
                synchronizationState.LocalChange = true;
                ExplorerNotifyHelper.SendChangeNotify(path);
                // Any exception while finding or walking the parents is swallowed, leaving the
                // path's own flag set.
                try
                {
                    string parentPath = Path.GetDirectoryName(path).ToLower();
                    if (!path.Equals(RootPath))
                    {
                        AddChangeToken(parentPath);
                    }
                }
                catch { }
            }
            CheckSynchronizationState();
        }

        /// <summary>
        /// Reverses SetChanged: synchronizing c:\r\a\b.txt from the example clears and removes it,
        /// then RemoveChangeToken drops c:\r\a and c:\r to zero and removes both, so
        /// SyncStateChanged reports true. A path without an entry or without its own flag changes
        /// nothing.
        /// </summary>
        private void SetSynchronized(string path)
        {
            ChangeCounter.TryGetValue(path, out SynchronizationState synchronizationState);
            if (synchronizationState == null)
            {
                return;
            }

            if (synchronizationState.LocalChange)
            {
                synchronizationState.LocalChange = false;
                if (synchronizationState.IsSynchronized)
                {
                    // Removed only when no changed descendants remain; a folder with Counter above
                    // zero stays tracked.
                    ChangeCounter.Remove(path);
                }
                ExplorerNotifyHelper.SendChangeNotify(path);
                try
                {
                    string parentPath = Path.GetDirectoryName(path).ToLower();
                    if (!path.Equals(RootPath))
                    {
                        RemoveChangeToken(parentPath);
                    }
                }
                catch { }
            }
            CheckSynchronizationState();
        }

        /// <summary>
        /// Adds one token to path and to each ancestor until RootPath, creating entries as needed;
        /// exceptions in this walk reach the catch in SetChanged.
        /// </summary>
        private void AddChangeToken(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            ChangeCounter.TryGetValue(path, out SynchronizationState synchronizationState);
            if (synchronizationState == null)
            {
                synchronizationState = new SynchronizationState();
                ChangeCounter.Add(path, synchronizationState);
            }
            synchronizationState.Counter++;
            ExplorerNotifyHelper.SendChangeNotify(path);
            string parentPath = Path.GetDirectoryName(path).ToLower();
            if (!path.Equals(RootPath))
            {
                AddChangeToken(parentPath);
            }
        }

        /// <summary>
        /// Removes one token per ancestor and drops entries that become synchronized; the walk
        /// stops at the first ancestor that is not tracked.
        /// </summary>
        private void RemoveChangeToken(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            ChangeCounter.TryGetValue(path, out SynchronizationState synchronizationState);
            if (synchronizationState == null)
            {
                return;
            }

            synchronizationState.Counter--;
            if (synchronizationState.IsSynchronized)
            {
                ChangeCounter.Remove(path);
            }
            ExplorerNotifyHelper.SendChangeNotify(path);
            string parentPath = Path.GetDirectoryName(path).ToLower();
            if (!path.Equals(RootPath))
            {
                RemoveChangeToken(parentPath);
            }
        }

        private void CheckSynchronizationState()
        {
            if (SyncStateChanged == null)
            {
                return;
            }
            if (ChangeCounter.Count > 0)
            {
                SyncStateChanged(false);
            }
            else
            {
                SyncStateChanged(true);
            }
        }
    }

    /// <summary>
    /// Counter is the number of flagged descendants below the path, each adding one token to every
    /// ancestor; LocalChange marks the path itself.
    /// </summary>
    public class SynchronizationState
    {
        public Int32 Counter { get; set; }
        public Boolean LocalChange { get; set; }
        public Boolean IsSynchronized
        {
            get
            {
                return (Counter == 0 && !LocalChange);
            }
        }

        public SynchronizationState()
        {
            Counter = 0;
            LocalChange = false;
        }

        public override string ToString()
        {
            return Counter + " " + LocalChange;
        }
    }
}
