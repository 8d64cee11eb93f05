using System.Linq;
using System.IO;

namespace GalneLor.Common.Synchronization
{
    /// <summary>
    /// Mutable progress state for a sync run; Reset begins a run and Complete ends it, and the two
    /// fields together drive the progress display.
    /// </summary>
    public class StatusInformation
    {
        public StatusInformation()
        {
            this.Process = SyncProcess.None;
            this.HasProgress = false;
            // Idle state uses 100, the same value as "running without a measurable progress", so
            // IsRunning is what tells these two apart.
            this.CurrentProgress = 100;
            this.CurrentElement = null;
            this.CompletedElement = null;
        }

        /// <summary>
        /// Determines the process for which the status information applies. has to be set
        /// when Reset() is called.
        /// </summary>
        public SyncProcess Process { get; set; }

        /// <summary>
        /// Determines if the current task can proceed step-by-step and can report progress.
        /// </summary>
        public bool HasProgress { get; set; }

        /// <summary>
        /// Determines precisely if the synchronization is currently running/started.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Determines the current progress.
        /// </summary>
        public double CurrentProgress { get; set; }

        /// <summary>
        /// Determines the element (path) which is currently being processed.
        /// </summary>
        public string CurrentElement { get; set; }

        /// <summary>
        /// Determines the element (path) which was successfully synchronized/copied/deleted/etc. as last.
        /// </summary>
        public string CompletedElement { get; set; }

        /// <summary>
        /// Returns the current file name by extracting it from the current element path.
        /// </summary>
        public string CurrentFile
        {
            // Null while nothing is being processed, because Path.GetFileName returns null for a
            // null input.
            get { return Path.GetFileName(this.CurrentElement); }
        }

        /// <summary>
        /// Determines whether the drive is validated (=in sync) or not. Gets set when a regular
        /// synchronization is performed, or when the drive is validated by browsing it.
        /// </summary>
        public bool IsSynchronized { get; set; }

        /// <summary>
        /// Determines if a fatal synchronization error occurred while transferring elements.
        /// </summary>
        public bool HasErrorPush { get; set; }
        /// <summary>
        /// Pull-side equivalent of HasErrorPush.
        /// </summary>
        public bool HasErrorPull { get; set; }

        /// <summary>
        /// Determines whether the set is validated and without errors. Since this
        /// class is only used for the synchronization and not for DAM, no DAM check
        /// is performed.
        /// </summary>
        public bool IsSynchronizedWithoutError { get { return this.IsSynchronized && !this.HasErrorPush && !this.HasErrorPull; } }

        /// <summary>
        /// Resets the process object to the default values.
        /// </summary>
        public void Reset(bool hasProgress, SyncProcess process)
        {
            // CompletedElement and the error flags are kept, so the last finished element and
            // earlier failures are still there after a restart.
            this.CurrentElement = null;
            this.IsRunning = true;
            this.Process = process;

            // Set synchronization steps here, in case we go directly to push/pull
            if (hasProgress)
            {
                this.HasProgress = true;
                this.CurrentProgress = 0.0;
            }
            else
            {
                // 100 means "the operation is in progress, but it does not provide any progress value"
                this.HasProgress = false;
                this.CurrentProgress = 100.0;
            }
        }

        /// <summary>
        /// Completes the process. Sets everything to default values.
        /// </summary>
        public void Complete()
        {
            // Process is left unchanged, so after completion it still names the last run.
            this.HasProgress = false;
            this.CurrentElement = null;
            this.CurrentProgress = 100.0;
            this.IsRunning = false;
        }
    }
}
