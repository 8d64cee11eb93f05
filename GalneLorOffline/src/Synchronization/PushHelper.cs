/*
 * Pushes locally changed metadata to the server. A first pass creates metadata for parent folders
 * that exist on disk but not in the database. A second pass hands each changed element to the
 * element synchronizer, collects conflicts, reports progress and saves once at the end. The change
 * flag is cleared only when the run had no error, was not stopped, and saw no database change
 * newer than its start.
 */
using System;
using System.Linq;
using GalneLor.Data.Database;
using System.Data;
using GalneLor.Logging;
using GalneLor.Data;
using GalneLor.Common;
using System.Data.Objects;
using c = GalneLor.Common;
using d = GalneLor.Offline;
using GalneLor.Common.Synchronization;

namespace GalneLor.Offline.Synchronization
{
    public class PushHelper : SynchronizationWorker
    {
        public bool IsUploading { get; set; }

        /// <summary>
        /// Reset at the start of every run. It is set when the service is unavailable or when any
        /// element throws, and the finally block copies it into Status.HasErrorPush.
        /// </summary>
        public bool HasError
        {
            get;
            private set;
        }

        public PushHelper(IOfflineManager manager, IElementSynchronizer synchronizer, ICommunicationService service, IDatabaseHelper dbHelper, c.Tools.IFileSystemService fileSystemService, c.Tools.OfflinePathConverter pathConverter, StatusInformation statusInfo, Helper.SynchronizationHelper synchronizationHelper) : base(manager, synchronizer, service, dbHelper, fileSystemService, pathConverter, statusInfo, synchronizationHelper)
        {
        }

        public override void Run()
        {
            // Startup has to be completed before push can do its job.
            if (!Manager.IsStartupDone)
                return;

            // When there is nothing to do, we are done.
            if (!DBHelper.HasChanges)
                return;

            try
            {
                HasError = false;

                // Taken before any work starts, so a change recorded during the run leaves
                // HasChanges set. For example, a run starts at 10:00:00 and a file is edited at
                // 10:00:05; LastChanged is then later than rTimestamp, and the element is pushed
                // on a later run.
                var rTimestamp = DateTime.Now;
                // Create missing parent folders.
                try
                {
                    using (var ctx = DBHelper.GetNewContext())
                    {
                        // The order is folders first, then deleted entries, then the oldest
                        // modification first. Deeper parents are therefore created before the
                        // files that need them.
                        foreach (var item in DBHelper.GetChangedObjects(ctx).OrderByDescending(m => m.IsFolder).ThenByDescending(md => md.IsDeleted).ThenBy(m => m.LastModifiedLong).ToList())
                        {
                            CreateParentFolderIfNotExists(ctx, item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged, and the push itself still runs.
                    Log.WriteError(LogSource, "Could not create missing parent folders: " + ex);
                }


                DataInConflict.Clear();
                using (var context = DBHelper.GetNewContext())
                {
                    var changedObjects = DBHelper.GetChangedObjects(context).OrderByDescending(m => m.IsFolder).ThenByDescending(md => md.IsDeleted).ThenBy(m => m.LastModifiedLong).ToList();
                    var hasChanges = false;
                    Status.Reset(true, SyncProcess.Push);
                    // base_perc is the percentage share of one element, and cnt starts at -1 so
                    // the first element reports 0. For example, with 4 changes each element is
                    // 25%, and the third element shows 50.
                    var base_perc = 100d;
                    var cnt = -1;
                    if (changedObjects.Count > 0)
                        base_perc = 100d / changedObjects.Count;


                    foreach (var md in changedObjects)
                    {
                        cnt++;
                        // Breaking here leaves the remaining elements queued for a later run.
                        if (SyncStop)
                        {
                            break;
                        }

                        if (Manager.StatusInfo != null)
                        {
                            Manager.StatusInfo.CurrentProgress = cnt * base_perc;
                            Manager.StatusInfo.CurrentElement = PathConverter.RelativeToAbsolute(md.PathString);
                            Manager.StatusInfo.Process = SyncProcess.Push;
                            OnStatusChanged();
                        }

                        Log.Trace(LogSource, "Running push, " + (changedObjects.Count - cnt) + " changed objects");
                        hasChanges = true;
                        DataInConflict.Clear();

                        try
                        {
                            //get the operation that should be executed and execute it
                            var result = ElementSynchronizer.Synchronize(context, md);
                            if (result.ServerExceptionType == ServerExceptionType.ServiceNotAvailable)
                            {
                                // The elements not reached yet still wait for their upload, so
                                // the run counts as failed and the change flag stays set.
                                HasError = true;
                                OnElementSynchronized(Manager.StatusInfo?.CurrentElement);
                                if (hasChanges)
                                {
                                    Log.Trace(LogSource, "Push aborted: Service not available");
                                    // Saves the elements already processed before returning, and
                                    // the finally block still completes the status.
                                    DBHelper.SaveChanges(context, false);
                                }
                                if (!HasError && rTimestamp > DBHelper.LastChanged)
                                    DBHelper.HasChanges = false;
                                return;
                            }

                            if (result.ConflictObject != null)
                                DataInConflict.Add(result.ConflictObject);
                        }
                        catch (Exception e)
                        {
                            Log.WriteError(LogSource, "Exception during push: " + e.ToString());
                            // Only an exact UpdateException triggers the refresh, because
                            // subclasses fail this type comparison. StoreWins replaces the
                            // entity's values with the database values, so the final SaveChanges
                            // does not resend the failing update.
                            if (e.GetType() == typeof(UpdateException))
                                DBHelper.Refresh(context, RefreshMode.StoreWins, md);

                            HasError = true;
                        }

                        OnElementSynchronized(Manager.StatusInfo?.CurrentElement);
                    }

                    if (hasChanges)
                    {
                        Log.Trace(LogSource, "Push completed");
                        // A single save covers all elements processed in this context.
                        DBHelper.SaveChanges(context, false);
                    }

                    // A stop leaves the rest of the list unpushed, so the change flag stays set.
                    if (!HasError && !SyncStop && rTimestamp > DBHelper.LastChanged)
                        DBHelper.HasChanges = false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteFatal(LogSource, "PushHelper -> Run " + ex);
            }
            finally
            {
                this.Status.HasErrorPush = HasError;
                // Runs on every exit, including the early return and a fatal exception, so
                // listeners always see the push finish. ElementSynchronizer.Clear then drops the
                // operations applied during this run.
                Status.Complete();
                OnStatusChanged();
                ElementSynchronizer.Clear();
            }

        }

        /// <summary>
        /// Creates missing parent folder meta data objects for parent folders that exist locally.
        /// </summary>
        private void CreateParentFolderIfNotExists(IDOWContext ctx, MetaData item)
        {
            // Recurses upward and stops when the database already has a parent, when the path is
            // the root "\", or when the parent directory does not exist locally. For "\a\b\c.txt"
            // with neither "\a\b" nor "\a" known, it creates "\a\b" and then recurses for "\a".
            var path = item.PathString;
            if (DBHelper.GetParent(ctx, path) != null || string.Equals(item.PathString, @"\")) return;

            var parentDir = PathConverter.GetRelativeParentPath(path);
            var parentAbsDir = PathConverter.RelativeToAbsolute(parentDir);

            if (!FileSystemService.ExistsDirectory(parentAbsDir)) return;

            // The new folder gets the child's LastModified and the directory's trimmed UTC
            // creation time. LastSynchronizationLocal is set to the earliest possible DateTime.
            var parent = new MetaData
            {
                PathString = parentDir,
                IsFolder = true,
                LastSynchronizationLocal = DateTime.MinValue,
                LastModified = item.LastModified,
                LastWriteTime = FileSystemService.GetCreationTimeUtcTrimmed(true, parentAbsDir)
            };
            ctx.MetaData.AddObject(parent);
            // Saving before recursing persists this level even if a higher level throws.
            DBHelper.SaveChanges(ctx, false);

            CreateParentFolderIfNotExists(ctx, parent);
        }


    }
}
