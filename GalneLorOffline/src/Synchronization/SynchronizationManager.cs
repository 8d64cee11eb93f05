/*
 * Runs background synchronization on one thread. Push runs every PushTime and pull every PullTime,
 * both counted in 2-second ticks. The constructor builds one ElementSynchronizer, PushHelper and
 * PullHelper over the manager's shared services and one SynchronizationHelper. It then forwards
 * their element and status events through its own notifier events. Push and pull share the
 * manager's Synchronizing semaphore and are skipped rather than queued when it is busy. Conflicts
 * found by either worker are raised through ConflictOccured after the semaphore is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Data.Database;
using GalneLor.Logging;
using GalneLor.Offline.Helper;
using GalneLor.Offline.MetaDataEvent;

namespace GalneLor.Offline.Synchronization
{
    public class SynchronizationManager : SyncStatusNotifier
    {
        /// <summary>
        /// A single instance is shared by the synchronizer and both workers.
        /// </summary>
        private readonly SynchronizationHelper _synchronizationHelper = new SynchronizationHelper();

        private Semaphore SyncSemaphore
        {
            get;
            set;
        }

        private string LogSource
        {
            get;
            set;
        }

        public int PushTime
        {
            get;
            set;
        }

        public int PullTime
        {
            get;
            set;
        }

        public ElementSynchronizer Synchronizer
        {
            get;
            private set;
        }

        public PullHelper PullHelper
        {
            get;
            private set;
        }

        public PushHelper PushHelper
        {
            get;
            private set;
        }

        public bool IsRunning
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves every collaborator unset, so Push, Pull and StartThread need the other
        /// constructor.
        /// </summary>
        public SynchronizationManager() { }

        public SynchronizationManager(IOfflineManager manager)
        {
            LogSource = manager.LogSource;

            SyncSemaphore = manager.Synchronizing;

            Synchronizer = new ElementSynchronizer(manager.LogSource, manager, manager.Communication, manager.DBHelper, manager.FileSystemService, manager.FSHelper, manager.PathConverter, _synchronizationHelper);
            PushHelper = new PushHelper(manager, Synchronizer, manager.Communication, manager.DBHelper, manager.FileSystemService, manager.PathConverter, manager.Connection.StatusInfo, _synchronizationHelper);
            PullHelper = new PullHelper(manager, Synchronizer, manager.Communication, manager.DBHelper, manager.FileSystemService, manager.PathConverter, manager.Connection.StatusInfo, _synchronizationHelper);

            Synchronizer.ElementChanged += Helper_ElementChanged;
            Synchronizer.ElementSynchronized += Helper_ElementSynchronized;
            Synchronizer.ElementMoved += Helper_ElementMoved;
            // Both progress handlers do the same thing, so each synchronizer status change reaches
            // StatusChanged twice.
            Synchronizer.StatusChanged += PushHelper_ProgressChanged;
            Synchronizer.StatusChanged += PullHelper_ProgressChanged;

            PushHelper.ElementChanged += Helper_ElementChanged;
            PushHelper.ElementSynchronized += Helper_ElementSynchronized;
            PushHelper.StatusChanged += PushHelper_ProgressChanged;

            PullHelper.ElementChanged += Helper_ElementChanged;
            PullHelper.ElementSynchronized += Helper_ElementSynchronized;
            PullHelper.StatusChanged += PullHelper_ProgressChanged;
        }

        private Thread runThread;
        private volatile bool _shouldStop;
        /// <summary>
        /// Stops any running loop first, so only one Run thread exists. It then clears both stop
        /// flags before starting the new thread.
        /// </summary>
        public void StartThread(int pushTime, int pullTime)
        {
            Log.Trace(LogSource, "Starting synchronization thread");
            if (runThread != null)
            {
                StopThread();
            }

            _shouldStop = false;
            SetStop(false);

            PushTime = pushTime;
            PullTime = pullTime;

            runThread = new Thread(Run);
            runThread.SetApartmentState(ApartmentState.STA);
            runThread.Priority = ThreadPriority.BelowNormal;
            runThread.Start();
        }

        /// <summary>
        /// Join blocks the caller until Run returns. That can include the rest of a 2-second sleep
        /// and a push or pull already in progress.
        /// </summary>
        public void StopThread()
        {
            Log.Trace(LogSource, "Stopping synchronization thread");
            SetStop(true);

            _shouldStop = true;
            if (runThread != null)
            {
                // Wait for thread to stop.
                runThread.Join();
                // unassign thread
                runThread = null;
            }
            
        }

        /// <summary>
        /// pullTimeElapsed starts at PullTime, so the first tick also pulls. With PushTime 2 and
        /// PullTime 30, the tick at 2 s pushes and pulls. After that, pushes happen every 2 s and
        /// pulls every 30 s. A PushTime of 3 is only reached at 4 s, because the count advances in
        /// steps of 2.
        /// </summary>
        private void Run()
        {
            IsRunning = true;
            var pushTimeElapsed = 0;
            var pullTimeElapsed = PullTime;
            while (!_shouldStop)
            {
                Thread.Sleep(2000);
                pushTimeElapsed += 2;
                pullTimeElapsed += 2;

                if (_shouldStop)
                {
                    break;
                }

                try
                {
                    if (pushTimeElapsed >= PushTime)
                    {
                        Push();
                        pushTimeElapsed = 0;
                    }

                    // Checked again so a stop requested during a push does not start a pull.
                    if (_shouldStop)
                    {
                        break;
                    }

                    if (pullTimeElapsed >= PullTime)
                    {
                        Pull();
                        pullTimeElapsed = 0;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Synchronization exception:{0}", ex);
                    Log.Write(LogSource, LogLevel.Error, ex.ToString());
                }

            }
            IsRunning = false;
        }

        public delegate void ConflictOccuredEventHandler(List<ConflictObject> conflicts);
        public event ConflictOccuredEventHandler ConflictOccured;

        public void Push()
        {
            // A zero timeout means a busy semaphore skips this push. Run still resets
            // pushTimeElapsed, so the next try waits a full PushTime.
            bool entered = SyncSemaphore.WaitOne(0);
            if (entered)
            {
                try
                {
                    PushHelper.Run();
                }
                finally
                {
                    SyncSemaphore.Release();
                }

                // Handlers get the worker's own DataInConflict list and run after the semaphore is
                // released.
                if (PushHelper.DataInConflict.Count > 0 && ConflictOccured != null)
                {
                    Log.Trace(LogSource, "Conflicts occured during push");
                    ConflictOccured(PushHelper.DataInConflict);
                }
            }
        }

        public void Pull()
        {
            // Behaves like Push, skipping the pull when the semaphore is already held.
            bool entered = SyncSemaphore.WaitOne(0);
            if (entered)
            {
                try
                {
                    PullHelper.Run();
                }
                finally
                {
                    SyncSemaphore.Release();
                }

                if (PullHelper.DataInConflict.Count > 0 && ConflictOccured != null)
                {
                    Log.Trace(LogSource, "Conflicts occured during pull");
                    ConflictOccured(PullHelper.DataInConflict);
                }
            }
        }

        private void Helper_ElementSynchronized(string path)
        {
            OnElementSynchronized(path);
        }

        private void Helper_ElementChanged(string path)
        {
            if (Status != null)
            {
                // Records the current element before listeners are told of the change.
                Status.CurrentElement = path;
            }

            OnElementChanged(path);
        }

        private void Helper_ElementMoved(string oldPath, string newPath)
        {
            OnElementMoved(oldPath, newPath);
        }

        private void PullHelper_ProgressChanged(object sender, StatusInformation progress)
        {
            Status = progress;
            OnStatusChanged();
        }

        private void PushHelper_ProgressChanged(object sender, StatusInformation progress)
        {
            Status = progress;
            OnStatusChanged();
        }
    }
}
