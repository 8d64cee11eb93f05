using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Logging;

using c = GalneLor.Common;
using d = GalneLor.Offline;
using GalneLor.Offline.Helper;

namespace GalneLor.Offline.Synchronization
{
    /// <summary>
    /// Fetches recent server metadata and applies each entry locally, saving after each element.
    /// </summary>
    public class PullHelper : SynchronizationWorker
    {
        public PullHelper(IOfflineManager manager, IElementSynchronizer synchronizer, ICommunicationService service, IDatabaseHelper dbHelper, IFileSystemService fileSystemService, c.Tools.OfflinePathConverter pathConverter, StatusInformation statusInfo, Helper.SynchronizationHelper synchronizationHelper) : base(manager, synchronizer, service, dbHelper, fileSystemService, pathConverter, statusInfo, synchronizationHelper)
        {
        }

        public override void Run()
        {
            // Do nothing while the startup synchronization is not completed.
            if (!Manager.IsStartupDone)
                return;

            try
            {
                DataInConflict.Clear();
                Status.HasErrorPull = false;

                // Get updates from server
                Log.Trace(LogSource, "Get updated meta data from server...");
                List<ComEntry> entries = null;
                try
                {
                    // Asks for changes with an offset before the current local time. 15000 * 10000
                    // is 150,000,000 subtracted from the milliseconds value, unlike the 15 seconds
                    // that would be 15000 ms.
                    entries = Communication.Service.GetMetaData((long)(DateTime.Now - DateTime.MinValue).TotalMilliseconds - 15000 * 10000);

                }
                catch (Exception ex)
                {
                    Log.Write(LogSource, LogLevel.Error, "Could not connect to server: " + ex.ToString());
                }

                // If no entries exists, then we are done here.
                if (entries == null)
                {
                    // Both a failed call and a null reply mark the pull as failed. The finally
                    // block still completes the status.
                    Status.HasErrorPull = true;
                    return;
                }

                Log.Trace(LogSource, "Get updated meta data from server done: " + entries.Count + " components");


                using (var ctx = DBHelper.GetNewContext())
                {
                    Status.Reset(true, SyncProcess.Download);

                    float base_perc = 100f;
                    int cnt = -1;
                    if (entries.Count > 0)
                        base_perc = 100f / entries.Count;

                    foreach (var ce in entries)
                    {
                        cnt++;

                        if (SyncStop)
                        {
                            break;
                        }

                        if (Manager.StatusInfo != null)
                        {
                            Manager.StatusInfo.CurrentProgress = cnt * base_perc;
                            Manager.StatusInfo.CurrentElement = PathConverter.RelativeToAbsolute(ce.Path);
                            Manager.StatusInfo.Process = SyncProcess.Download;
                            OnStatusChanged();
                        }

                        Log.Trace(LogSource, "Running pull,  " + (entries.Count - cnt) + " remaining components");
                        DataInConflict.Clear();
                        ElementSynchronizerResult result = new ElementSynchronizerResult();
                        try
                        {
                            // Clear applied operations from previous loops.
                            ElementSynchronizer.Clear();

                            result = ElementSynchronizer.Synchronize(ctx, ce);
                            if (result.ServerExceptionType == ServiceErrorType.ServiceNotAvailable)
                            {
                                Log.Trace(LogSource, "Pull aborted: Service not available");
                                // Changes made for earlier entries are already saved, and this
                                // keeps anything pending for the current one too.
                                DBHelper.SaveChanges(ctx, false);
                                return;
                            }
                            else if (result.ServerExceptionType == ServiceErrorType.DirectoryLocked)
                            {
                                // A locked directory skips the entry without saving or reporting
                                // it synchronized. It is fetched again by a later pull.
                                continue;
                            }
                            else if (result.ServerExceptionType != ServiceErrorType.None && result.ServerExceptionType != ServiceErrorType.FileAlreadyExists)
                            {
                                // Throw exception which will be caught later so that a transaction can
                                // be rolled back when an recoverable error occurs on the server.
                                throw new ApplicationException("Recoverable exception");
                            }
                            else
                            {
                                // Only the conflict from the last processed entry survives,
                                // because the list is cleared for each entry.
                                if (result.ConflictObject != null)
                                    DataInConflict.Add(result.ConflictObject);
                            }

                            // Apply the operation to the database.
                            DBHelper.SaveChanges(ctx, false);
                        }
                        catch (Exception e)
                        {
                            // Reset the "last modified" and "last writing" to make is pulled again.
                            var md = DBHelper.GetMetaDataForPath(ctx, PathConverter.RelativeToAbsolute(ce.Path));
                            if (md != null)
                            {
                                // These reset values are saved only by a later element's
                                // SaveChanges. If the failed entry is the last one, nothing in
                                // this run persists them.
                                md.LastModified = ce.Modified;
                                md.LastWriteTime = ce.Modified;
                            }
                            Log.WriteError(LogSource, "PullHelper -> Run -> Synchronize" + e);
                        }

                        // Manager.StatusInfo is read here without a null check.
                        OnElementSynchronized(Manager.StatusInfo.CurrentElement);
                    }
                    Log.Trace(LogSource, "Pull completed");
                }

            }
            catch (Exception ex)
            {
                Log.WriteFatal(LogSource, "PullHelper -> Run " + ex);
            }
            finally
            {
                Status.Complete();
                OnStatusChanged();
                ElementSynchronizer.Clear();
            }
        }
    }
}
