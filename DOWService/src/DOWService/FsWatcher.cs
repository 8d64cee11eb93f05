/*
 * Wraps a FileSystemWatcher over a whole directory tree and merges its created, changed, deleted
 * and renamed events into one ChangeOccured event that carries a full path. Start records the root
 * and turns events on. Stop unhooks and disposes the inner watcher so that Start can be called
 * again. Handlers run on the inner watcher's thread-pool threads, not on the caller's thread.
 */
using System;
using System.IO;

namespace DOWService
{
    public class FsWatcher
    {
        private FileSystemWatcher watcher;

        public bool IsRunning
        {
            get;
            private set;
        }
        public string Path
        {
            get;
            private set;
        }

        public delegate void ChangeOccuredEventHandler(object sender, string path);
        public event ChangeOccuredEventHandler ChangeOccured;

        public bool Start(string path)
        {
            // Path is assigned before the try, so it keeps the new value even when Start fails and
            // returns false.
            Path = path;
            try
            {
                // The constructor throws for a null, empty or nonexistent directory; the catch
                // then returns false and leaves IsRunning unchanged.
                watcher = new FileSystemWatcher(path);
                watcher.IncludeSubdirectories = true;
                watcher.Created += new FileSystemEventHandler(Watcher_Changed);
                watcher.Changed += new FileSystemEventHandler(Watcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(Watcher_Changed);
                watcher.Renamed += new RenamedEventHandler(Watcher_Renamed);
                watcher.EnableRaisingEvents = true;

                IsRunning = true;
                return true;
            }

            catch (Exception ex)
            {
                return false;
            }

        }
        public void Stop()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Created -= Watcher_Changed;
                watcher.Changed -= Watcher_Changed;
                watcher.Deleted -= Watcher_Changed;
                watcher.Renamed -= Watcher_Renamed;
                watcher.Dispose();
                // Clearing the field makes a second Stop do nothing except reset IsRunning.
                watcher = null;
            }
            IsRunning = false;
        }

        void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (ChangeOccured != null)
            {
                // A rename reports the new path every time, but reports the old path only if it
                // starts with the watched root.
                if (e.OldFullPath.StartsWith(Path))
                {
                    ChangeOccured(this, e.OldFullPath);
                }
                ChangeOccured(this, e.FullPath);
            }
        }

        void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (ChangeOccured != null)
            {
                ChangeOccured(this, e.FullPath);
            }
        }
    }
}
