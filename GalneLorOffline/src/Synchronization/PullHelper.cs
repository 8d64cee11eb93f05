namespace GalneLor.Offline.Synchronization
{
    using GalneLor.Common;
    using GalneLor.Common.Synchronization;
    using GalneLor.Common.Tools;
    using GalneLor.Data.Database;
    using GalneLor.Logging;
    using System;
    using System.Collections.Generic;
    using System.Data.Objects;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Pulls changes from the server and synchronizes them with the local file system
    /// </summary>
    public class PullHelper : SynchronizationWorker
    {
        /// <summary>
        /// Indicates whether the current pull cycle was successful
        /// </summary>
        private bool bSuccess;

        /// <summary>
        /// Constructor: creates a new PullHelper object
        /// </summary>
        /// <param name="manager">The offline manager</param>
        /// <param name="synchronizer">The element synchronizer</param>
        /// <param name="comService">The communication service</param>
        /// <param name="dbHelper">The database helper</param>
        /// <param name="fileSystemService">The file system service</param>
        /// <param name="pathConverter">The path converter</param>
        /// <param name="statusInfo">The status information</param>
        /// <param name="synchronizationHelper">The synchronization helper</param>
        public PullHelper(
            IOfflineManager manager,
            IElementSynchronizer synchronizer,
            ICommunicationService comService,
            IDatabaseHelper dbHelper,
            IFileSystemService fileSystemService,
            OfflinePathConverter pathConverter,
            StatusInformation statusInfo,
            GalneLor.Offline.Helper.SynchronizationHelper synchronizationHelper) : base(manager, synchronizer, comService, dbHelper, fileSystemService, pathConverter, statusInfo, synchronizationHelper)
        {
        }

        /// <inheritdoc/>
        public override void Run()
        {
            try
            {
                // Check if startup synchronization is needed
                if (!this.Manager.IsStartupDone)
                {
                    // Do startup synchronization
                    doStartupSynchronization();

                    // Write log entry about what folders are mapped to the system on this location
                    logMappedFolders();

                    // Return to not dispose filesystem monitoring
                    return;
                }

                // Check whether enough disk space is available
                if (FileSystemService.GetFreeSpace(PathConverter.DriveLetter) < OfflineManager.MIN_FREE_BYTES)
                {
                    Log.WriteWarning(LogSource, "Not enough disk space, skipping pull.");
                    Log.WarnUser(new Warning(WarningEnum.NotEnoughDiskSpace) { ShowBalloon = true });

                    // Return to not dispose filesystem monitoring
                    return;
                }

                // Disallow local processing to ensure file records are ok
                this.Manager.FSHelper.ProcessingEnabled = false;
                DataInConflict.Clear();
                var listComEntriesToProcess = new List<ComEntry>();
                var localMetaData = new List<MetaData>();
                var mappedFolders = new List<MetaData>();
                var parentIds = new HashSet<long>();
                var mappedIds = new HashSet<long>();

                var currentCrc = 0L;
                var serverCrc = 0L;

                // The CRC check runs in two phases: first a refresh of the root only, and a full
                // refresh of the mapped folders follows only when the root CRC differs. Refresh
                // overwrites connInfo.Crc, so each call is wrapped in save and restore; the stored
                // CRC may advance only after a complete, successful pull.
                using (IDOWContext ctx = this.DBHelper.GetNewContext())
                {
                    // To check whether something changed we compare the CRC from DB with the server CRC  
                    // therefore, we have to redirect the crc value

                    // 1) Read old CRC
                    List<ComEntry> mappedChanged = new List<ComEntry>();
                    MetaData root = this.DBHelper.GetRoot(ctx);
                    if (root == null)
                    {
                        Log.Trace(LogSource, "Pull: no metadata found, exiting");
                        return;
                    }

                    mappedChanged.Add(this.Manager.GetComEntry(root, false));
                    currentCrc = this.Communication.connInfo.Crc;
                    // 2) Get new CRC
                    Result result = this.Communication.Refresh(mappedChanged, true);
                    serverCrc = this.Communication.connInfo.Crc;
                    // Restore the old CRC at once, so that an early return below never leaves the
                    // new server CRC recorded as already synchronized.
                    this.Communication.connInfo.Crc = currentCrc;

                    if (result.ServerEx != null)
                    {
                        Log.Trace(LogSource, "Pull: getting CRC failed. Breaking pull cycle:" + result.ServerEx);
                        return;
                    }

                    // An equal CRC means nothing changed on the server. Only the folders
                    // explicitly flagged for the next pull are processed then, and the stored CRC
                    // stays untouched.
                    if (currentCrc == serverCrc)
                    {
                        // no change, proceed folders marked to synchronize
                        this.ProcessFoldersMarkedToSynchronize();
                        return;
                    }

                    // get mapped folders with data
                    mappedFolders = this.DBHelper.GetMappedFoldersWithDowId(ctx);
                    if (mappedFolders.Count == 0)
                    {
                        return;
                    }

                    this.BuildComEntryList(ctx, listComEntriesToProcess, mappedFolders, mappedIds, localMetaData, parentIds);

                    // The success flag is reset only here, after the CRC showed a change. From
                    // here on, SynchronizeByMetaData, SynchronizeTheEntry and
                    // ProcessChangedFolders can only clear it, never set it again.
                    this.bSuccess = true;

                    // get changed entries
                    currentCrc = this.Communication.connInfo.Crc;
                    result = this.Communication.Refresh(listComEntriesToProcess, false);
                    serverCrc = this.Communication.connInfo.Crc;
                    // The same save and restore as before. serverCrc now holds the CRC the server
                    // reported for the changed entries, and it is stored only at the very end if
                    // the whole cycle succeeded.
                    this.Communication.connInfo.Crc = currentCrc;
                    if (result.ServerEx != null)
                    {
                        Log.WriteException(LogSource, "Running pull failed: " + result.ServerEx, result.ServerEx, null);
                        Log.WarnUser(result.ServerEx, result.ServerEx.ToString(), null);

                        return;
                    }
                }

                // download new elements of already synchronized folders
                this.ProcessParentFolders(listComEntriesToProcess, mappedIds, parentIds);

                // process changed elements
                using (IDOWContext ctx = this.DBHelper.GetNewContext())
                {
                    // synchronize mapped files
                    this.ProcessMappedFiles(ctx);

                    // synchronize not existing files
                    this.ProcessNotExistingFiles(ctx);

                    // reset progress status
                    this.Status.Reset(true, SyncProcess.Pull);
                    this.OnStatusChanged();

                    // remove all parent entries and proceed with other entries
                    listComEntriesToProcess = listComEntriesToProcess.Where(c => !parentIds.Contains(c.id)).ToList();

                    this.ProcessChangedFolders(ctx, listComEntriesToProcess);

                    // synchronize folders marked to synchronize even if no changes
                    this.ProcessFoldersMarkedToSynchronize(ctx);

                    this.bSuccess = this.bSuccess && !SyncStop;
                    this.Status.HasErrorPull = !this.bSuccess;
                    this.Status.Complete();
                    this.OnStatusChanged();
                    if (listComEntriesToProcess.Count > 0)
                    {
                        Log.Trace(LogSource, "Pull completed success =" + this.bSuccess);
                    }

                    // The new CRC is stored only when every step succeeded and no stop was
                    // requested. A failed or stopped pull keeps the old CRC, so the next cycle
                    // sees the change again and retries.
                    if (this.bSuccess && currentCrc != serverCrc)
                    {
                        this.Communication.connInfo.Crc = serverCrc;
                        Log.Trace(LogSource, "Set CRC to " + serverCrc);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteFatal(LogSource, "PullHelper -> Run " + e);
            }
            finally
            {
                // This always runs, including after the early returns inside the try. Local
                // file-system processing is turned off before the pull starts, and it must be
                // turned back on, or local changes would never be picked up again.
                this.Manager.FSHelper.ProcessingEnabled = true;
                this.Manager.FSHelper.SetTimer();

                // Per-cycle state of the element synchronizer is cleared, so nothing carries over
                // into the next pull.
                this.ElementSynchronizer.Clear();
            }
        }

        /// <summary>
        /// Performs startup synchronization
        /// </summary>
        private void doStartupSynchronization()
        {
            StartUp su = this.Manager.getStartUp();

            try
            {
                if (this.Manager.Connection.NeedsStartUpSynch)
                {
                    Log.Write(LogSource, LogLevel.Info, "Starting startup synchronization...");

                    this.Manager.StartStartUpSynchronization();
                    if (su.UpdateMetaData())
                    {
                        RegistryHelper.ChangeValue(DOWRegistryKeys.DOWOfflineUpdateThumbnailsCache, 0);
                    }

                    this.Manager.CompleteStartUpSynchronization();

                    Log.Write(LogSource, LogLevel.Info, "Startup synchronization finished");
                }

                this.Manager.Connection.NeedsStartUpSynch = true;
            }
            finally
            {
                // Startup is marked done even when the synchronization threw, so a failing startup
                // sync is not retried on every cycle. Later cycles go straight to the normal pull.
                this.Manager.IsStartupDone = true;

                this.Status.Complete();
                this.OnStatusChanged();

                // The StartUp object obtained above is always handed back, even on an exception.
                this.Manager.ReleaseStartUp(su);
            }
        }

        /// <summary>
        /// Writes mapped folders to log
        /// </summary>
        private void logMappedFolders()
        {
            using (IDOWContext ctx = this.DBHelper.GetNewContext())
            {
                // Log mapped folders
                var mappedFolders = this.DBHelper.GetMappedFolders(ctx);
                if (mappedFolders.Count == 0)
                {
                    Log.Write(LogSource, LogLevel.Debug, "No folders mapped for synchronization");
                }
                else
                {
                    foreach (MetaData folderMD in mappedFolders)
                    {
                        Log.Write(LogSource, LogLevel.Info, "Folder mapped for synchronization: " + folderMD.PathString + " DowId = " + folderMD.DowId);
                    }
                }


                // Log mapped files
                var mappedFiles = this.DBHelper.GetMappedFiles(ctx);
                if (mappedFiles.Count == 0)
                {
                    Log.Write(LogSource, LogLevel.Info, "No files mapped for synchronization");
                }
                else
                {
                    foreach (MetaData fileMD in mappedFiles)
                    {
                        Log.Write(LogSource, LogLevel.Info, "Files mapped for synchronization: " + fileMD.PathString + " DowId = " + fileMD.DowId);
                    }
                }
            }
        }

        /// <summary>
        /// Build the com entry list to synchronize
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ceList">List com entries</param>
        /// <param name="mappedFolders">Mapped folders</param>
        /// <param name="mappedIds">Mapped Ids</param>
        /// <param name="localMetaData">Local meta data</param>
        /// <param name="parentIds">Parent ids</param>
        private void BuildComEntryList(IDOWContext ctx, List<ComEntry> ceList, List<MetaData> mappedFolders, HashSet<long> mappedIds, List<MetaData> localMetaData, HashSet<long> parentIds)
        {
            var parents = new List<MetaData>();

            // get parents from mapped folders which are not mapped
            foreach (MetaData mappedFolder in mappedFolders)
            {
                // Every mapped folder is assumed to carry a DowId. The cast throws on null, and
                // the caller queries only folders that have a DowId.
                mappedIds.Add((long)mappedFolder.DowId);

                // get parents
                var allParents = this.DBHelper.GetParents(ctx, mappedFolder.PathString);
                foreach (MetaData parent in allParents)
                {
                    // A parent shared by several mapped folders is recorded only once. parentIds
                    // then marks which entries must be handled as parents, not as mapped folders.
                    if (!parentIds.Contains((long)parent.DowId))
                    {
                        // add it to the parent list
                        parents.Add(parent);
                        parentIds.Add((long)parent.DowId);
                    }
                }
            }

            // add parent to mapped folders
            foreach (MetaData parentData in parents)
            {
                // Each parent is inserted at the front, so parents come before the mapped folders.
                // Among themselves the parents end up in reverse order of discovery.
                mappedFolders.Insert(0, parentData);
            }

            // get all metadata of folders mapped for synchronization
            foreach (MetaData ce in mappedFolders)
            {
                localMetaData.Add(ce);
                if (ce.DowId != null)
                {
                    // Parents contribute only themselves. Only non-parent, that is mapped, folders
                    // pull in their whole subfolder tree, so unmapped siblings under a parent are
                    // never queued.
                    if (!parentIds.Contains((long)ce.DowId))
                    {
                        localMetaData.AddRange(this.DBHelper.GetChildrenFoldersWithDowIdFrom(ctx, ce.PathString));
                    }
                }
            }

            // add entry to list if not existing
            var urlList = new HashSet<string>();
            foreach (ComEntry entry in ceList)
            {
                urlList.Add(entry.url);
            }

            foreach (MetaData md in localMetaData)
            {
                // A stop request ends list building early. The caller still sends whatever was
                // collected so far.
                if (SyncStop)
                {
                    return;
                }

                string url = this.PathConverter.GetUrlFromRelativePath(md.PathString, true);

                // Add entry only if not already available in ceList
                if (!urlList.Contains(url))
                {
                    ComEntry entry = this.convert(md);
                    ceList.Add(entry);
                    urlList.Add(entry.url);
                }
            }
        }

        /// <summary>
        /// Converts MetaData to ComEntry
        /// </summary>
        /// <param name="metaData">Meta data.</param>
        /// <returns>The converted meta data.</returns>
        private ComEntry convert(MetaData metaData)
        {
            ComEntry ce = this.Manager.GetComEntry(metaData, false);
            // A folder that was never synchronized gets DateTime.MinValue, so every server change
            // date compares as newer.
            ce.changeDate = metaData.LastSynchronizationRemote ?? DateTime.MinValue;
            ce.lastWriteTime = ce.changeDate;
            ce.url = this.PathConverter.GetUrlFromRelativePath(metaData.PathString, true);
            return ce;
        }

        /// <summary>
        /// Processes parent folders of synchronized folders
        /// </summary>
        /// <param name="ceList">List of com entries</param>
        /// <param name="mappedIds">Mapped Ids</param>
        /// <param name="parentIds">Parent ids</param>
        private void ProcessParentFolders(List<ComEntry> ceList, HashSet<long> mappedIds, HashSet<long> parentIds)
        {
            using (IDOWContext ctx = this.DBHelper.GetNewContext())
            {
                // process all parent folders
                foreach (ComEntry ce in ceList.Where(c => parentIds.Contains(c.id)))
                {
                    this.SynchronizeById(ctx, ce.id, true, true);
                }

                // Process children
                var filteredParentIds = new List<long>();
                foreach (ComEntry ceParent in ceList.Where(c => parentIds.Contains(c.id)))
                {
                    // get parent data
                    MetaData mdParent = this.DBHelper.GetMetaDataByDowId(ctx, ceParent.id);

                    // get child elements
                    var children = this.DBHelper.GetDirectChildrenFrom(ctx, mdParent.PathString).Where(c => c.DowId.HasValue && c.IsFolder).ToList();

                    // update filter list
                    foreach (MetaData child in children)
                    {
                        // check whether child entry is not already added from other parent or is not a mapped folder
                        if (!filteredParentIds.Contains((long)child.DowId) && !parentIds.Contains((long)child.DowId))
                        {
                            filteredParentIds.Add((long)child.DowId);
                        }
                    }

                    // call onlyfolders to avoid getting all files from server
                    var com = new List<ComEntry>();

                    ceParent.url = this.PathConverter.GetUrlFromRelativePath(mdParent.PathString, true);

                    // Depth 1 lists only the direct children of the parent. Only those that are
                    // mapped folders or parents themselves are synchronized below; other server
                    // folders are ignored.
                    this.Communication.Dir(ceParent, com, false, 1);

                    var comChildren = new HashSet<long>();

                    // filter entries by parents
                    foreach (ComEntry ce in com.Where(c => !c.isfile && c.id != ceParent.id && (mappedIds.Contains(c.id) || parentIds.Contains(c.id))))
                    {
                        // remove mapped ids
                        if (mappedIds.Contains(ce.id))
                        {
                            // A mapped child is removed from the filter list, because it is
                            // processed fully later as a changed folder.
                            filteredParentIds.Remove(ce.id);
                        }

                        // synchronize the entry
                        this.SynchronizeById(ctx, ce.id, true, false);

                        // add to list
                        comChildren.Add(ce.id);
                    }

                    // sync all children which are no longer available on server
                    foreach (MetaData ce in children)
                    {
                        // A DowId of zero or less means no server identity, and such a child is
                        // never checked against the server listing.
                        long dowid = ce.DowId ?? 0L;

                        // A local child folder missing from the filtered server listing is
                        // synchronized, so that a server-side deletion or move reaches the local
                        // mirror.
                        if (dowid > 0L && !comChildren.Contains(dowid))
                        {
                            this.SynchronizeByMetaData(ctx, ce, true, true);
                        }
                    }
                }
            }

            // Run with a fresh context, so that deletions made by the synchronizations above are
            // seen. Entries whose metadata has disappeared are dropped, and the later steps never
            // process removed folders.
            using (IDOWContext ctx = this.DBHelper.GetNewContext())
            {
                var removeList = new List<ComEntry>();
                foreach (ComEntry ce in ceList)
                {
                    if (this.DBHelper.GetMetaDataByDowId(ctx, ce.id) == null)
                    {
                        removeList.Add(ce);
                    }
                }

                foreach (ComEntry ce in removeList)
                {
                    ceList.Remove(ce);
                }
            }
        }

        /// <summary>
        /// Synchronizes a element by its id
        /// </summary>
        /// <param name="ctx">Database collection</param>
        /// <param name="id">The id of the entry</param>
        /// <param name="isFilterRoot">Indicates if root should be filtered.</param>
        /// <param name="isParentOfMappedFolder">Indicates whether entry is parent of mapped folder.</param>
        private void SynchronizeById(IDOWContext ctx, long id, bool isFilterRoot, bool isParentOfMappedFolder)
        {
            // Id 0 is treated as "no server element" and is skipped.
            if (id == 0L)
            {
                return;
            }

            MetaData md = this.DBHelper.GetMetaDataByDowId(ctx, id);

            this.SynchronizeByMetaData(ctx, md, isFilterRoot, isParentOfMappedFolder);
        }

        /// <summary>
        /// Synchronizes with meta data
        /// </summary>
        /// <param name="ctx">Database collection</param>
        /// <param name="md">Meta data of the element</param>
        /// <param name="isFilterRoot">Indicates if root should be filtered.</param>
        /// <param name="isParentOfMappedFolder">Indicates whether entry is parent of mapped folder.</param>
        private void SynchronizeByMetaData(IDOWContext ctx, MetaData md, bool isFilterRoot, bool isParentOfMappedFolder)
        {
            if (md == null)
            {
                return;
            }
            else if (isFilterRoot && md.PathString.Equals("\\"))
            {
                return;
            }

            ElementSynchronizerResult result = null;

            // synchronize the entry
            if (isParentOfMappedFolder)
            {
                result = this.ElementSynchronizer.SynchronizeParentOfMappedFolder(ctx, md);
            }
            else
            {
                result = this.ElementSynchronizer.Synchronize(ctx, md);
            }

            // A failure only clears the cycle-wide flag. Processing goes on with the next element.
            if (!result.IsSuccessful)
            {
                this.bSuccess = false;
            }
        }

        /// <summary>
        /// Processes the mapped files
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <returns>True if files were synchronized</returns>
        private bool ProcessMappedFiles(IDOWContext ctx)
        {
            if (SyncStop)
            {
                return false;
            }

            var filesMarked = this.DBHelper.GetMappedFiles(ctx);

            if (filesMarked.Count == 0)
            {
                return false;
            }

            bool result = true;

            foreach (MetaData fileMD in filesMarked)
            {
                if (this.Manager.StatusInfo != null)
                {
                    this.Manager.StatusInfo.CurrentElement = this.PathConverter.RelativeToAbsolute(fileMD.PathString);
                    this.Manager.StatusInfo.Process = SyncProcess.Pull;
                    this.OnStatusChanged();
                }

                Log.Trace(LogSource, "Synchronize mapped file: " + fileMD.PathString + " DowId = " + fileMD.DowId);
                ElementSynchronizerResult resultItem = this.ElementSynchronizer.Synchronize(ctx, fileMD);
                if (resultItem.ConflictObject != null)
                {
                    DataInConflict.Add(resultItem.ConflictObject);
                }

                if (!resultItem.IsSuccessful)
                {
                    result = false;
                }
            }

            Log.Trace(LogSource, string.Format("Pull ProcessMappedFiles: success = {0}", result));
            // Changes are saved even when single files failed. The method returns true whenever at
            // least one file was processed, whatever the result.
            this.DBHelper.SaveChanges(ctx);

            return true;
        }

        /// <summary>
        /// Processes the not existing files
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <returns>True if the not existing files were synchronized.</returns>
        private bool ProcessNotExistingFiles(IDOWContext ctx)
        {
            try
            {
                if (SyncStop)
                {
                    return false;
                }

                var notExistingFiles = this.DBHelper.GetNotExistingFiles(ctx);

                if (notExistingFiles.Count == 0)
                {
                    return false;
                }

                if (notExistingFiles.Count > 0)
                {
                    Log.Trace(LogSource, "Processing " + notExistingFiles.Count + " on server not existing files");
                }

                foreach (MetaData md in notExistingFiles)
                {
                    if (SyncStop)
                    {
                        return false;
                    }

                    this.Manager.StatusInfo.CurrentElement = this.PathConverter.RelativeToAbsolute(md.PathString);
                    this.Manager.StatusInfo.Process = SyncProcess.Pull;
                    this.OnStatusChanged();

                    ComEntry ceEntry = this.Manager.GetComEntry(md, false);
                    // Exists succeeding means the file has appeared on the server again, and it is
                    // synchronized. Otherwise the record is deleted only when no local file exists
                    // either, so a local-only file keeps its metadata.
                    if (this.Communication.Exists(ceEntry).ServerEx == null)
                    {
                        // synchronize the entry
                        this.SynchronizeTheEntry(ctx, ceEntry);
                    }
                    else
                    {
                        Log.Trace(LogSource, "Element still not exists", md.PathString, md.DowId);
                        if (!this.FileSystemService.ExistsFile(this.PathConverter.RelativeToAbsolute(md.PathString)))
                        {
                            ctx.MetaData.DeleteObject(md);
                        }
                    }
                }

                this.DBHelper.SaveChanges(ctx);
                if (!this.bSuccess)
                {
                    Log.Trace(LogSource, "Pull ProcessNotExistingFiles: false");
                }
            }
            catch (Exception e)
            {
                Log.WriteFatal(LogSource, "Pull ProcessNotExistingFiles: " + e);
            }

            return true;
        }

        /// <summary>
        /// Processes the folders marked to synchronize (even if no changes)
        /// </summary>
        private void ProcessFoldersMarkedToSynchronize()
        {
            using (IDOWContext ctx = this.DBHelper.GetNewContext())
            {
                // reset progress status
                this.Status.Reset(true, SyncProcess.Pull);
                this.OnStatusChanged();

                this.ProcessFoldersMarkedToSynchronize(ctx);

                this.bSuccess = this.bSuccess && !SyncStop;
                this.Status.HasErrorPull = !this.bSuccess;
                this.Status.Complete();
                this.OnStatusChanged();
            }
        }

        /// <summary>
        /// Processes the folders marked to synchronize (even if no changes)
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <returns>True if folders were changed</returns>
        private bool ProcessFoldersMarkedToSynchronize(IDOWContext ctx)
        {
            if (SyncStop)
            {
                return false;
            }

            var foldersToSync = this.DBHelper.GetFoldersMarkedToSynchronize(ctx);
            var lstCE = new List<ComEntry>();
            foreach (MetaData md in foldersToSync)
            {
                // The flag is cleared and saved before the folder is processed. A crash during
                // processing then does not make the folder be processed again on every pull.
                md.IsSynchronizeWithNextPull = false;

                // save changes to avoid repeated processing
                this.DBHelper.SaveChanges(ctx, true);

                // add element for synchronization
                lstCE.Add(this.convert(md));
            }

            return this.ProcessChangedFolders(ctx, lstCE);
        }

        /// <summary>
        /// Processes the changed folders on the server.
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ceList">List of com entries</param>
        /// <returns>True if folders were changed.</returns>
        private bool ProcessChangedFolders(IDOWContext ctx, List<ComEntry> ceList)
        {
            var bChanged = false;
            if (ceList.Count > 0)
            {
                Log.Trace(LogSource, "Running pull for " + ceList.Count + " folders");
                bChanged = true;
                this.OnStatusChanged();
            }

            var syncUrls = new List<string>();

            foreach (ComEntry ce in ceList)
            {
                if (SyncStop)
                {
                    break;
                }

                if (ce.id > 0L)
                {
                    MetaData md = this.DBHelper.GetMetaDataByDowId(ctx, ce.id);
                    if (md != null)
                    {
                        ce.url = this.PathConverter.GetUrlFromRelativePath(md.PathString, true);
                        string path = this.PathConverter.GetPathFromUrl(ce.url);
                        syncUrls.Add(path);
                        this.OnElementChanged(path);
                    }
                }
            }

            // based on the sync watcher instance, calculate the progress
            double progress = 100;
            if (ceList.Count > 0)
            {
                progress = 100.0 / ceList.Count;
            }

            var cnt = 0;
            foreach (ComEntry ce in ceList)
            {
                string path = null;
                try
                {
                    if (SyncStop)
                    {
                        break;
                    }

                    // Per-folder tracing is limited to small batches, so that large pulls do not
                    // flood the log.
                    if (ceList.Count < 50)
                    {
                        Log.Trace(LogSource, "Synchronize folder: " + ce.url);
                    }

                    path = this.PathConverter.GetPathFromUrl(ce.url);
                    this.Status.CurrentElement = path;

                    if (!this.ProcessChildRecursive(ctx, ce, ceList, progress, false))
                    {
                        this.bSuccess = false;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteFatal(LogSource, "Process changed folders: " + e);
                }
                finally
                {
                    // ProcessChildRecursive leaves FilterLog switched on for recursion into new
                    // folders. It is reset after each top-level folder.
                    Log.FilterLog = false;
                }

                // Folders that never reached path assignment, for example on a stop, stay in
                // syncUrls and are reported as synchronized after the loop.
                if (path != null)
                {
                    this.OnElementSynchronized(path);
                    syncUrls.Remove(path);
                }

                ++cnt;
                this.Status.CurrentProgress = cnt * progress;
                this.OnStatusChanged();
            }

            if (bChanged)
            {
                this.DBHelper.SaveChanges(ctx);
            }

            foreach (string url in syncUrls)
            {
                this.OnElementSynchronized(url);
            }

            return bChanged;
        }

        /// <summary>
        /// Processes a element with its children recursively.
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ce">Com entry to process</param>
        /// <param name="listToCopy">The also changed elements beside this entry</param>
        /// <param name="parentProgress">The parent progress</param>
        /// <param name="isRec">Indicates if this method is called recursivly</param>
        /// <returns>True if elements were changed.</returns>
        private bool ProcessChildRecursive(IDOWContext ctx, ComEntry ce, IList<ComEntry> listToCopy, double parentProgress, bool isRec)
        {
            Log.FilterLog = isRec;
            bool successfull = true;
            MetaData md = null;
            try
            {
                if (SyncStop)
                {
                    successfull = false;
                    return successfull;
                }

                IList<ComEntry> listAllChanges = new List<ComEntry>(listToCopy);
                var children = new List<ComEntry>();

                // call onlyfolders to avoid getting all files from server
                Result resultLocalDirectory = this.Communication.Dir(ce, children, true, 1);
                md = this.DBHelper.GetMetaDataByDowId(ctx, ce.id);
                if (md != null)
                {
                    // StoreWins reloads the record from the database and drops any unsaved
                    // in-memory changes to it, so the checks below see the stored state.
                    ctx.Refresh(RefreshMode.StoreWins, md);
                }

                if (resultLocalDirectory.ServerEx != null)
                {
                    if (md == null)
                    {
                        return true;
                    }

                    // 404: folder not found, 403: folder deleted
                    if (resultLocalDirectory.ServerEx.Code != ServerExceptionType.NotFound && resultLocalDirectory.ServerEx.Code != ServerExceptionType.Forbidden)
                    {
                        Log.Write(LogSource, LogLevel.Warning, resultLocalDirectory.ServerEx.ToString());
                        return false;
                    }

                    return this.ElementSynchronizer.Synchronize(ctx, md).IsSuccessful;
                }

                double parentStatusProgress = this.Status.CurrentProgress;
                double childrenProgress = parentProgress;

                // The share is divided by Count − 1, presumably because the listing includes the
                // folder itself, whose own entry adds no progress. For example, a share of 30 with
                // 4 entries gives 10 per child.
                if (children.Count > 1)
                {
                    childrenProgress = parentProgress / (children.Count - 1);
                }

                int childCounter = 0;
                foreach (ComEntry child in children)
                {
                    if (SyncStop)
                    {
                        successfull = false;
                        return successfull;
                    }

                    string pathChild = child.url;
                    child.url = this.PathConverter.GetUrlFromPath(child.url, true);

                    // A child whose URL equals the folder's own URL is the folder itself. It is
                    // synchronized like a file, and then its local directory is compared with the
                    // server listing.
                    if (child.isfile || child.url.Equals(ce.url))
                    {
                        bool success = this.SynchronizeTheEntry(ctx, child);
                        if (!success && successfull)
                        {
                            successfull = false;
                        }

                        if (child.isfile)
                        {
                            this.Status.CurrentProgress = parentStatusProgress + (childrenProgress * ++childCounter);
                            this.OnStatusChanged();
                        }
                        else if (success)
                        {
                            if (!this.ProcessLocalDirectory(ctx, child, pathChild, children))
                            {
                                successfull = false;
                            }
                        }
                    }
                    else
                    {
                        // "New" means the folder is unknown in the database and not in the changed
                        // list. Only such folders are walked recursively here; known changed
                        // folders get their own turn in the outer loop.
                        bool isNew = this.DBHelper.GetMetaDataByDowId(ctx, child.id) == null && listAllChanges.FirstOrDefault(c => c.url.Equals(child.url)) == null;
                        if (isNew)
                        {
                            Log.FilterLog = true;
                        }

                        if (!this.ElementSynchronizer.Synchronize(ctx, child).IsSuccessful)
                        {
                            successfull = false;
                        }

                        if (isNew)
                        {
                            // process children recursively
                            this.OnElementChanged(pathChild);
                            if (!this.ProcessChildRecursive(ctx, child, listAllChanges, childrenProgress, true))
                            {
                                successfull = false;
                            }

                            this.OnElementSynchronized(pathChild);
                        }

                        this.Status.CurrentProgress = parentStatusProgress + (childrenProgress * ++childCounter);
                        this.OnStatusChanged();
                    }
                }

                // Progress is set to the folder's full share at the end, whatever rounding or
                // skipped children left it at.
                this.Status.CurrentProgress = parentStatusProgress + parentProgress;
                this.OnStatusChanged();
            }
            catch (Exception e)
            {
                successfull = false;

                Log.Write(LogSource, LogLevel.Warning, "Error ProcessChildRecursive: " + e, ce.url, null, ce.id);
            }
            finally
            {
                // If successfull mark with DowId and LastSynch
                if (SyncStop)
                {
                    successfull = false;
                }

                // A folder's remote sync date is advanced only after a full, unstopped success. A
                // failed folder keeps its old date and is fetched again next time.
                if (!SyncStop && successfull)
                {
                    this.SetSuccessfullFolderSync(ctx, ce);
                }

                // Whatever the outcome, the file-system helper's queue is filled once this folder
                // is done.
                this.Manager.FSHelper.FillQueue();
            }

            return successfull;
        }

        /// <summary>
        /// Processes the local directory.
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ce">Com entry</param>
        /// <param name="path">Path</param>
        /// <param name="children">Children list</param>
        /// <returns>True if successfull</returns>
        private bool ProcessLocalDirectory(IDOWContext ctx, ComEntry ce, string path, IList<ComEntry> children)
        {
            var successfull = true;
            if (SyncStop)
            {
                return false;
            }

            // Check whether the local folder exists, if not sync the existing element
            if (!this.FileSystemService.ExistsDirectory(path))
            {
                successfull = this.SynchronizeTheEntry(ctx, ce);
                return successfull;
            }

            List<string> localFSEntries = this.FileSystemService.EnumerateFileSystemEntries(path).ToList();
            foreach (string fsEntry in localFSEntries)
            {
                string relPathFSEntry = this.PathConverter.AbsoluteToRelative(fsEntry);
                MetaData md = this.DBHelper.GetMetaDataByPath(ctx, relPathFSEntry);

                // Find the element with the same id on server
                ComEntry comEntryFound = null;
                // A local entry is matched to a server child first by DowId, then by URL, so that
                // a rename on the server is not taken for a new element.
                if (md != null && md.DowId != null)
                {
                    comEntryFound = children.FirstOrDefault(c => c.id == md.DowId);
                }

                // OR with the same URL on server
                if (comEntryFound == null)
                {
                    comEntryFound = children.FirstOrDefault(c => c.url.Equals(fsEntry));
                }

                // Synchronize the local element
                if (md != null && md.DowId != null)
                {
                    // Entries already handled as server children are skipped. Only local elements
                    // that have a DowId but are missing from the server listing are synchronized
                    // here, for example to pass on a server deletion.
                    if (comEntryFound != null && comEntryFound.id == md.DowId)
                    {
                        // The entry was already synchronized as a children.
                        continue;
                    }

                    ElementSynchronizerResult result = this.ElementSynchronizer.Synchronize(ctx, md);
                    if (result.ConflictObject != null)
                    {
                        DataInConflict.Add(result.ConflictObject);
                    }

                    // Any failed entry fails the folder, so a later success does not hide it.
                    if (!result.IsSuccessful)
                    {
                        successfull = false;
                    }
                }
            }

            return successfull;
        }

        /// <summary>
        /// Synchronizes the existing element.
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ce">The com entry for the element</param>
        /// <returns>True if successfull</returns>
        private bool SynchronizeTheEntry(IDOWContext ctx, ComEntry ce)
        {
            ElementSynchronizerResult result = this.ElementSynchronizer.Synchronize(ctx, ce);
            if (result.ConflictObject != null)
            {
                DataInConflict.Add(result.ConflictObject);
            }

            if (!result.IsSuccessful)
            {
                this.bSuccess = false;
            }

            return result.IsSuccessful;
        }

        /// <summary>
        /// Mark the folder in the database of that there is a next synchro date
        /// </summary>
        /// <param name="ctx">Data context</param>
        /// <param name="ce">Com entry</param>
        private void SetSuccessfullFolderSync(IDOWContext ctx, ComEntry ce)
        {
            string path = this.PathConverter.GetRelativePathFromUrl(ce.url);
            MetaData md = this.DBHelper.GetMetaDataByPath(ctx, path);
            if (md != null)
            {
                if (md.IsFolder)
                {
                    // The folder's change date from the server becomes its last remote sync time.
                    // convert sends it back on the next pull, so only newer changes are fetched.
                    md.LastSynchronizationRemote = ce.changeDate;
                    this.DBHelper.SaveChanges(ctx);
                }
            }
        }
    }
}
