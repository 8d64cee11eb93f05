/*
 * Holds the collaborators shared by the push and pull workers. The constructor sets each of them
 * once, and subclasses can only read them. Each worker starts with the StatusInformation it is
 * given and one conflict list that lives as long as the worker. Subclasses implement Run, clearing
 * and refilling DataInConflict on each pass.
 */
using System.Collections.Generic;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using c = GalneLor.Common;
using d = GalneLor.Offline;
using GalneLor.Data.Database;
using GalneLor.Offline.Helper;
using GalneLor.Common.Tools;

namespace GalneLor.Offline.Synchronization
{
    public abstract class SynchronizationWorker : SyncStatusNotifier
    {
        protected IElementSynchronizer ElementSynchronizer
        {
            get;
            private set;
        }

        protected IOfflineManager Manager
        {
            get;
            private set;
        }

        protected string LogSource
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

        protected ICommunicationService Communication
        {
            get;
            private set;
        }

        protected OfflinePathConverter PathConverter 
        { 
            get; 
            private set; 
        }

        protected SynchronizationHelper SynchronizationHelper
        {
            get;
            private set;
        }

        /// <summary>
        /// The same list object is handed to ConflictOccured handlers, so a later run that clears
        /// it also changes what those handlers hold.
        /// </summary>
        public List<ConflictObject> DataInConflict
        {
            get;
            private set;
        }

        
        public SynchronizationWorker(IOfflineManager manager, IElementSynchronizer synchronizer, ICommunicationService service, IDatabaseHelper dbHelper, IFileSystemService fileSystemService, OfflinePathConverter pathConverter, StatusInformation statusInfo, SynchronizationHelper synchronizationHelper)
        {
            LogSource = manager.LogSource;

            Manager = manager;
            Communication = service;
            DBHelper = dbHelper;
            FileSystemService = fileSystemService;
            PathConverter = pathConverter;
            // SynchronizationManager passes the connection's StatusInformation to both workers, so
            // push and pull update the same object.
            this.Status = statusInfo;
            this.SynchronizationHelper = synchronizationHelper;

            DataInConflict = new List<ConflictObject>();

            this.ElementSynchronizer = synchronizer;
        }

        public abstract void Run(); 
    }
}
