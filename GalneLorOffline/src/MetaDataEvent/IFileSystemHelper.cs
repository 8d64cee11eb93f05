/*
 * Extends the file system event helper with a processing switch, a full-refresh event, a
 * queue-processing variant that does not go through the semaphore, and timer and queue-filling
 * calls.
 */
using GalneLor.Data.Database;
using System;

namespace GalneLor.Offline.MetaDataEvent
{
    public interface IFileSystemHelper : IMDEventHelper, ISyncStatusNotifier
    {
        bool ProcessingEnabled
        {
            get;
            set;
        }

        event EventHandler FullRefreshNeeded;

        bool ProcessQueueIgnoreingSemaphore(bool resetStartupSyncWhenCompleted, bool ignoreConflicts = false, IDOWContext context = null);

        string SecureFile(string filename);

        void SetTimer();

        void FillQueue();
    }
}
