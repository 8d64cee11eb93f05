/*
 * Defines the contract for the offline manager that the synchronization classes depend on. It
 * exposes the shared services, the semaphores, the status flags, the path and URL conversions, the
 * lifecycle calls and the events. SynchronizationManager reads LogSource, Communication, DBHelper,
 * FileSystemService, FSHelper, PathConverter and Connection.StatusInfo from it to build its
 * workers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Offline.Synchronization;

namespace GalneLor.Offline
{
    public interface IOfflineManager
    {
        ICommunicationService Communication { get; }

        Semaphore ConflictSolving { get; }

        OfflineConnectionImpl Connection { get; }

        IDatabaseHelper DBHelper { get; }

        string DeleteDirectory { get; }

        IFileSystemService FileSystemService { get; }

        IFileSystemHelper FSHelper { get; }

        bool HasConflicts { get; }

        /// <summary>
        /// PushHelper.Run returns at once without pushing while this is false.
        /// </summary>
        bool IsStartupDone { get; set; }

        bool IsSynchronized { get; }

        bool IsSynchronizationRunning { get; }

        string LogSource { get; set; }

        OfflinePathConverter PathConverter { get; }

        int PullTime { get; set; }

        int PushTime { get; set; }

        StartUp getStartUp();

        void ReleaseStartUp(StartUp Startup);

        StatusInformation StatusInfo { get; }

        /// <summary>
        /// SynchronizationManager keeps this same object as its SyncSemaphore. Push and Pull enter
        /// it with a zero timeout and skip their run when another holder has it.
        /// </summary>
        Semaphore Synchronizing { get; }

        SynchronizedManager SyncManager { get; }

        SynchronizationManager SyncWorker { get; }


        event OfflineManager.ConflictOccuredEventHandler ConflictOccured;

        event EventHandler StartUpSyncCompleted;

        event EventHandler StartUpSyncStarted;

        event OfflineManager.StatusChangedEventHandler StatusChanged;

        ComEntry GetComEntry(MetaData data, bool withOldPath = false);

        string GetConnectionRoot();

        string GetPathFromUrl(string url);

        string GetRelativePathFromUrl(string url);

        Dictionary<string, SynchronizationState> GetSynchronizationStates();

        string GetUrlFromPath(string path, bool replaceLastSlash = true);

        string GetUrlFromRelativePath(string path, bool replaceLastSlash = true);

        void ResumeAfterConflicts();

        void RunPull();

        void SolveConflicts(List<ConflictObject> conflicts);

        /// <summary>
        /// The defaults are 2 and 30. SynchronizationManager's loop measures these in steps of 2,
        /// with one step per 2-second sleep.
        /// </summary>
        bool Start(int pushTime = 2, int pullTime = 30);

        void Stop();

        void StartStartUpSynchronization();

        void CompleteStartUpSynchronization();

        IGuiHelper GuiHelper { get; set; }
    }
}
