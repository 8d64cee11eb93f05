/*
 * Keeps a process-wide list of per-user synchronizations, each with its own file-system watcher on
 * that user's offline root. IPC calls create an entry on the first state report, move an entry's
 * root, and query its running flag. Each watcher event finds every entry whose root is a prefix of
 * the changed path. For each such user whose client is not syncing, it sets the dirty flag in the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DOWService
{
    public static class SynchronizationStates
    {
        public static List<Synchronization> SyncList = new List<Synchronization>();

        public static void SetSyncState(string sid, bool value)
        {
            // The first call for a SID builds the entry with the offline path read from that
            // user's registry key.
            Synchronization item = SyncList.FirstOrDefault(s => s.SID.Equals(sid));
            if (item == null)
            {
                item = new Synchronization(sid, DowClientChecker.GetPath(sid));
                // An entry joins the list only if its watcher starts; for example, a null or
                // missing offline path leaves it out, so a later call for that SID tries again.
                if (item.StartWatcher())
                {
                    lock (SyncList)
                    {
                        SyncList.Add(item);
                    }
                }
            }
            item.Running = value;
        }

        public static bool SetSyncPath(string sid, string path)
        {
            Synchronization item = SyncList.FirstOrDefault(s => s.SID.Equals(sid));
            if (item == null)
            {
                return false;
            }

            // Stopping first detaches the handler, so the StartWatcher below does not attach it a
            // second time.
            item.StopWatcher();
            item.RootPath = path;
            item.StartWatcher();
            return true;
        }

        public static bool IsRunning(string sid)
        {
            Synchronization item = SyncList.FirstOrDefault(s => s.SID.Equals(sid));
            if (item == null || !item.Running)
            {
                return false;
            }
            return true;
        }

        public static void Clear()
        {
            foreach (Synchronization item in SyncList)
            {
                // Each watcher is stopped before its entry is dropped from the list.
                item.StopWatcher();
            }
            lock (SyncList)
            {
                SyncList.Clear();
            }
        }

        public class Synchronization
        {
            private FsWatcher watcher;

            public string SID
            {
                get;
                set;
            }
            public bool Running
            {
                get;
                set;
            }

            public string RootPath
            {
                get;
                set;
            }

            /// <summary>
            /// MinValue makes the first event always pass the one-second throttle.
            /// </summary>
            private DateTime lastCheck = DateTime.MinValue;

            public Synchronization(string sid, string rootPath)
            {
                SID = sid;
                RootPath = rootPath;
                watcher = new FsWatcher();
            }

            private void Watcher_ChangeOccured(object sender, string path)
            {
                // Events within 1000 ms of the last accepted one are dropped; for example, a
                // change at 0 ms is handled, one at 400 ms is ignored, and one at 1200 ms is
                // handled. Only accepted events move lastCheck.
                if ((DateTime.Now - lastCheck).TotalMilliseconds < 1000)
                {
                    return;
                }
                lastCheck = DateTime.Now;

                // the watcher's thread takes a copy, as IPC calls add to or clear the list meanwhile
                Synchronization[] syncs;
                lock (SynchronizationStates.SyncList)
                {
                    // Matching is by prefix, so one change can flag several users whose roots are
                    // the same or nested.
                    syncs = SynchronizationStates.SyncList.Where(s => path.StartsWith(s.RootPath)).ToArray();
                }
                foreach (Synchronization sync in syncs)
                {
                    if (!DowClientChecker.IsSynchronizationRunning(sync.SID))
                    {
                        DowClientChecker.SetDirtyFlag(sync.SID);
                    }
                }
            }

            public bool StartWatcher()
            {
                if (watcher.Start(RootPath))
                {
                    // The handler is attached only after the watcher starts, and StopWatcher
                    // detaches it.
                    watcher.ChangeOccured += new FsWatcher.ChangeOccuredEventHandler(Watcher_ChangeOccured);
                    return true;
                }
                return false;
            }

            public void StopWatcher()
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.ChangeOccured -= Watcher_ChangeOccured;
                }
            }
        }
    }
}
