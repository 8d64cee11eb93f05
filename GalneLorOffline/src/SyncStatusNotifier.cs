/*
 * Base class for publishing synchronization progress: callers report changed, synchronized and
 * moved paths and status updates, and subscribers receive them through events. The shared Status
 * object is sent with each status event. A static stop flag, set on application exit or through
 * SetStop, is shared by every instance and makes OnStatusChanged report an idle, finished status.
 */
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using System;
using System.Windows.Forms;

namespace GalneLor.Offline {
    public abstract class SyncStatusNotifier : ISyncStatusNotifier {
        public delegate void ChangeEventHandler(string path);
        public delegate void MoveEventHandler(string oldPath, string newPath);
        public delegate void StatusChangedEventHandler(object sender, StatusInformation info);

        public event ChangeEventHandler ElementChanged;
        public event ChangeEventHandler ElementSynchronized; // file is synchronized if the sent content has arrived on the server and has been set
        public event MoveEventHandler ElementMoved;
        public event StatusChangedEventHandler StatusChanged;

        public StatusInformation Status { get; set; }

        /// <summary>
        /// Declared volatile so that a write made on one thread is seen by readers on other threads
        /// without locking.
        /// </summary>
        public static volatile bool SyncStop;

        /// <summary>
        /// Runs once, on first use of the type, so the exit subscription is made only once for all
        /// instances.
        /// </summary>
        static SyncStatusNotifier() {
            Common.Data.ExitEvent += Application_ApplicationExit;
        }

        private static void Application_ApplicationExit(object sender, EventArgs e) {
            SyncStop = true;
        }

        public static void SetStop(bool value) {
            SyncStop = value;
        }

        public void OnElementChanged(String path) {
            if (ElementChanged != null) {
                ElementChanged(path);
            }
            // The status event follows only if a Status object has been assigned.
            if (StatusChanged != null && Status != null) {
                StatusChanged(this, Status);
            }
        }

        public void OnElementSynchronized(String path) {
            if (ElementSynchronized != null) {
                ElementSynchronized(path);
            }
            if (StatusChanged != null && Status != null) {
                StatusChanged(this, Status);
            }
        }

        public void OnElementMoved(String oldPath, String newPath) {
            if (ElementMoved != null) {
                ElementMoved(oldPath, newPath);
            }
        }

        public void OnStatusChanged() {
            if (StatusChanged != null) {
                // While stopping, any progress held in Status is overwritten with an idle state at
                // 100 before it is sent.
                if (SyncStop) {
                    Status.Process = SyncProcess.None;
                    Status.CurrentElement = null;
                    Status.HasProgress = false;
                    Status.CurrentProgress = 100;
                }
                StatusChanged(this, Status);
            }
        }

        /// <summary>
        /// Status must be assigned before this is called. With progress, the bar starts at 0;
        /// without it, the status shows 100 and no progress. The stop flag can still override these
        /// values in OnStatusChanged.
        /// </summary>
        public void ResetStatus(bool hasProgress) {
            Status.Process = SyncProcess.None;
            Status.CurrentElement = null;
            if (hasProgress) {
                Status.HasProgress = true;
                Status.CurrentProgress = 0;
            } else {
                Status.HasProgress = false;
                Status.CurrentProgress = 100;
            }
            OnStatusChanged();
        }
    }
}
