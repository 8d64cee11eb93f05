using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Data.Database;
using GalneLor.Logging;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Offline.Synchronization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GalneLor.Offline
{
    /// <summary>
    /// Reconciles the database with the folder on disk at start-up and queues the events that bring
    /// the two back in step. Pending deletions and moved entries are kept in fields across the
    /// passes of one run.
    /// </summary>
    public class StartUp : SyncStatusNotifier
    {
        private string LogSource { get; set; }
        private string RootPath;
        private string FileSystemAdjustment;
        private int counter;

        private IList<MetaData> toDelete = new List<MetaData>();
        private IList<MetaData> movedList = new List<MetaData>();
        /// <summary>
        /// Starts at 100 so that one updateProgress call reaches full progress when nothing was
        /// counted.
        /// </summary>
        private double progressPerElement = 100;

        private IDatabaseHelper DBHelper { get; set; }
        private IFileSystemService FileSystemService { get; set; }
        private IFileSystemHelper FSHelper { get; set; }
        private Semaphore Synchronizing { get; set; }
        private OfflinePathConverter PathConverter { get; set; }

        private StartUp() { }

        public StartUp(OfflineConnectionImpl connection, IDatabaseHelper dBHelper, IFileSystemService fileSystemService, IFileSystemHelper fSHelper, Semaphore synchronizing, OfflinePathConverter pathConverter, StatusInformation statusInfo)
        {
            RootPath = connection.ConnectionRoot;
            FileSystemAdjustment = connection.OfflineManager.GuiHelper.GetResourceString("FileSystemAdjustment");
            LogSource = connection.LogSource;
            DBHelper = dBHelper;
            FileSystemService = fileSystemService;
            FSHelper = fSHelper;
            Synchronizing = synchronizing;
            PathConverter = pathConverter;
            Status = statusInfo;
        }

        private void displayStatus()
        {
            OnElementChanged(RootPath);
            Status.Reset(true, SyncProcess.LocalDBSync);
        }

        /// <summary>
        /// Resets the counter and sets the share per element. For example, 40 elements give 2.5
        /// percent each, and 0 elements keep the share at 100.
        /// </summary>
        private void initProgress(int numElements)
        {
            Status.CurrentElement = FileSystemAdjustment;
            Status.CurrentProgress = 0;
            counter = 0;
            progressPerElement = 100;
            OnStatusChanged();
            if (numElements > 0)
            {
                progressPerElement = 100.0 / numElements;
            }
        }

        private void updateProgress()
        {
            counter++;
            double progress = counter * progressPerElement;

            // Capped at 100 because the first pass and the later pass can together call
            // updateProgress more often than the counted total.
            Status.CurrentProgress = Math.Min(100, progress);
            OnStatusChanged();
        }

        /// <summary>
        /// converts a list of metadatas into a dictionary whose keys are
        /// the metadata's absolute path and filename.
        /// </summary>
        /// <param name="children">input list of metadatas</param>
        /// <returns>the result dictionary</returns>
        private IDictionary<string, MetaData> MetaDataAsDictionary(IList<MetaData> children)
        {
            IDictionary<string, MetaData> items = new Dictionary<string, MetaData>(children.Count, StringComparer.OrdinalIgnoreCase);
            foreach (MetaData cur in children)
            {
                // database paths are always relative to root,
                // so a conversion is needed
                string relPath = PathConverter.RelativeToAbsolute(cur.PathString);
                // Keys ignore case, as the file system does. Add throws on a duplicate key, so two
                // database rows that map to the same absolute path abort the whole run.
                items.Add(relPath, cur);
            }
            return items;
        }

        /// <summary>
        /// converts a list of file system infos into a dictionary whose keys are
        /// the metadata's absolute path and filename.
        /// </summary>
        /// <param name="root">the media root directory</param>
        /// <param name="fileSystemInfos">input list of file system entries inside root</param>
        /// <returns>the result dictionary</returns>
        private IDictionary<string, FileSystemInfo> FileSystemInfoAsDictionary(DirectoryInfo root, IEnumerable<FileSystemInfo> fileSystemInfos)
        {
            // The enumeration is lazy and is walked again here, again in the caller and once more
            // in handleNewFilesSystemEntries. Entries created or removed in between can make these
            // walks differ.
            IDictionary<string, FileSystemInfo> result = new Dictionary<string, FileSystemInfo>(fileSystemInfos.AsParallel().Count());
            // add parent because it is not part of the enumerated entries
            result.Add(root.FullName, root);
            foreach (FileSystemInfo cur in fileSystemInfos)
            {
                result.Add(cur.FullName, cur);
            }
            return result;
        }

        /// <summary>
        /// This method checks whether the folder MetaData knows a existing
        /// .galnelor file which matches its id (Dow_Id).
        /// If there are no .galnelor files present at all in the folder they
        /// are created automatically.
        /// If there is a file with a different Dow_Id for this folder it is overwritten with a
        /// file with the MetaData's id.
        /// </summary>
        /// <param name="child">the child MetaData. That could also be a file for which the method returns without taking any action.</param>
        /// <param name="fullPath">the full path to the folder represented by the MetaData</param>
        private void checkGalneLorFile(MetaData child, string fullPath)
        {
            // The root entry ("\\") and entries without a DowId are skipped, so only mapped
            // subfolders get a marker file.
            if (child.IsFolder && child.DowId != null && !child.PathString.Equals("\\"))
            {
                long? dowFileId = OfflineFileHelper.ReadByFolderPath(fullPath);

                // file does not exist create new one
                if (dowFileId == null)
                {
                    OfflineFileHelper.ReCreateByIdAndFolderPath(FSHelper, (long)child.DowId, fullPath);
                    Log.Trace(LogSource, "Missing .galnelor file created: " + fullPath);
                }
                // if id differes with metadata's id recreate with correct id
                else if (dowFileId != null)
                {
                    if (child.DowId != dowFileId)
                    {
                        OfflineFileHelper.ReCreateByIdAndFolderPath(FSHelper, (long)child.DowId, fullPath);
                        Log.Trace(LogSource, "Wrong .galnelor found: correct file created: " + fullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Database <-> Filesystem convergence.
        /// - Updates db entries found in the filesystem
        /// - handles all changes which ocurred while the daemon was offline (CREATE, MOVE, DELETE, CHANGE), 
        /// - deletes db entries no filesystem entry connected to
        ///         
        /// </summary>
        /// <returns>true if the operation was not aborted in meantime. false otherwise</returns>
        public bool UpdateMetaData()
        {
            Log.Trace(LogSource, "Starting initial database synchronization...");
            displayStatus();
            using (IDOWContext context = DBHelper.GetNewContext())
            {
                try
                {
                    // All rows are loaded into memory once. Deletions below change the context,
                    // not this list.
                    IList<MetaData> children = context.MetaData.Select(m => m).ToList();
                    IDictionary<string, MetaData> metaDataMap = MetaDataAsDictionary(children);
                    DirectoryInfo directoryInfo = new DirectoryInfo(RootPath);
                    IEnumerable<FileSystemInfo> fileSystemInfos = directoryInfo.EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories);
                    IDictionary<string, FileSystemInfo> fileSystemInfoMap = FileSystemInfoAsDictionary(directoryInfo, fileSystemInfos);
                    Log.Trace(LogSource, "Found: DB entries: " + metaDataMap.Count + "; Filesystem entries: " + fileSystemInfoMap.Count + " (incl. hidden)");

                    // The total counts both maps, and the root entry is included in the
                    // file-system count.
                    initProgress(metaDataMap.Count + fileSystemInfoMap.Count);
                    foreach (MetaData child in children)
                    {
                        //Do synchronization until aborted
                        if (SyncStop)
                        {
                            return false;
                        }
                        // (1) entries transferred in database found in filesystem
                        string childPath = PathConverter.RelativeToAbsolute(child.PathString);
                        // A database entry with no file on disk is either dropped right away or,
                        // after the file-system pass, checked again as a possible delete.
                        if (!fileSystemInfoMap.TryGetValue(childPath, out FileSystemInfo fileInfo))
                        {
                            // (4) database entry is not uploaded and not connected to a filesystem entry -> can be deleted safely
                            if (child.IsUploading)
                            {
                                // An entry that was still uploading never reached the store, so it
                                // is removed only from the database and no event is sent.
                                context.MetaData.DeleteObject(child);
                                updateProgress();
                                continue;
                            }
                            // This is deferred rather than deleted at once, because MoveFolder may
                            // still claim the entry as a moved folder.
                            toDelete.Add(child);
                        }
                        else
                        {
                            // handles missing or wrong dow file
                            this.checkGalneLorFile(child, childPath);
                            // Hidden entries stay out of the database, even when they were tracked
                            // before.
                            if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                            {
                                context.MetaData.DeleteObject(child);
                                updateProgress();
                                continue;
                            }
                            Send_SHCNE_UPDATEITEM(childPath);

                            // (2) ones connected to a database entry in deleted state can be deleted safely
                            if (child.IsDeleted)
                            {
                                FSHelper.AddDeleteEvent(childPath, !child.IsFolder);
                                Log.Trace(LogSource, "MetaData marked as deleted! DELETE event added for " + fileInfo.FullName);
                            }
                            // (3) deal with files: if db entry differs from filesystem entry -> state is CHANGED -> can be updated
                            else
                            {
                                // A missing LastWriteTime counts as changed. The disk time is
                                // trimmed before the comparison, so small differences in precision
                                // do not raise false changes.
                                if (child.LastWriteTime == null || FileSystemService.GetLastWriteTimeUtcTrimmed(fileInfo) > child.LastWriteTime)
                                {
                                    // A folder's write time alone raises no event. Its uploading
                                    // flag is just cleared.
                                    if (child.IsFolder)
                                    {
                                        markNotUploading(child);
                                        updateProgress();
                                        continue;
                                    }
                                    // Files outside any mapped folder are not synced, so no change
                                    // event is raised for them.
                                    if (!child.IsMappedFolder && DBHelper.GetParentMappedFolder(context, child.PathString) == null)
                                    {
                                        markNotUploading(child);
                                        updateProgress();
                                        continue;
                                    }
                                    FSHelper.AddChangeEvent(childPath, !child.IsFolder);
                                    Log.Trace(LogSource, "Offline change detected for file! CHANGE event added for " + fileInfo.FullName + "(Filesystem entry changed on: " + fileInfo.LastWriteTimeUtc + " -> db entry changed on " + child.LastWriteTime + ")");
                                }
                            }
                        }

                        // Reached by every entry that has a file on disk and was not skipped by a
                        // continue above.
                        markNotUploading(child);

                        ProcessQueueIgnoreingSemaphore();
                        updateProgress();
                    }

                    // Saved before the file-system pass so that the entries deleted here are gone
                    // before the move lookups query the context.
                    DBHelper.SaveChanges(context);

                    //Do synchronization until aborted
                    if (SyncStop)
                    {
                        return false;
                    }

                    // (5) remaining filesystem entries (not connected to a db entry) a new ones -> create
                    // or moved entries -> item was deleted from database before and has no uploading flag -> move item
                    handleNewFilesSystemEntries(context, fileSystemInfos, metaDataMap, progressPerElement);

                    // (6) db entries which are not connected to a filesystem entry have to be deleted (if not already uploaded)
                    foreach (MetaData item in toDelete)
                    {
                        //Do synchronization until aborted
                        if (SyncStop)
                        {
                            return false;
                        }

                        string itemPath = PathConverter.RelativeToAbsolute(item.PathString);
                        // The path is checked again because the entry may have been recreated on
                        // disk during the run.
                        if (!FileSystemService.Exists(item.IsFolder, itemPath))
                        {
                            FSHelper.AddDeleteEvent(itemPath, !item.IsFolder);
                            Log.Trace(LogSource, "No filesystem entry found! DELETE event added for " + itemPath);
                            ProcessQueueIgnoreingSemaphore();
                        }
                    }
                    DBHelper.SaveChanges(context);
                }
                finally
                {
                    // process rest without semaphore
                    FSHelper.ProcessQueue();
                    OnElementSynchronized(RootPath);
                    OnStatusChanged();
                    if (SyncStop)
                    {
                        Log.Trace(LogSource, "Initial database synchronization aborted");
                    }
                    else
                    {
                        Log.Trace(LogSource, "Initial database synchronization completed");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// handles filesystem entries not connected to a database entry:
        /// new entries get a CREATE event, moved folders a MOVE event and
        /// moved files which changed meanwhile a CHANGE event.
        /// </summary>
        private void handleNewFilesSystemEntries(IDOWContext context, IEnumerable<FileSystemInfo> fileSystemInfos, IDictionary<string, MetaData> items, double progressPerElement)
        {
            foreach (FileSystemInfo fileInfo in fileSystemInfos)
            {
                //Do synchronization until aborted
                if (SyncStop)
                {
                    return;
                }

                if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    updateProgress();
                    continue;
                }

                Send_SHCNE_UPDATEITEM(fileInfo.FullName);
                // Keys come from MetaDataAsDictionary, and the lookup uses FullName as enumerated,
                // ignoring case, so a folder renamed only in case is still known.
                MetaData item = items.ContainsKey(fileInfo.FullName) ? items[fileInfo.FullName] : null;
                if (item == null)
                {
                    string relPath = PathConverter.AbsoluteToRelative(fileInfo.FullName);
                    // Matches entries that MoveFolder relocated in this run. For those, the old
                    // database record stands for the item at its new path.
                    item = movedList.FirstOrDefault(m => m.PathString.Equals(relPath));
                    if (fileInfo.Attributes.HasFlag(FileAttributes.Directory))
                    {
                        // A folder with a matching moved entry raises no event, because the move
                        // event of its parent covers it.
                        if (item == null && !MoveFolder(context, fileInfo.FullName))
                        {
                            FSHelper.AddCreateEvent(fileInfo.FullName, false);
                            Log.Trace(LogSource, "New folder detected! CREATE event added for " + fileInfo.FullName);
                        }
                    }
                    else if (item == null)
                    {
                        FSHelper.AddCreateEvent(fileInfo.FullName, true);
                        Log.Trace(LogSource, "New file detected! CREATE event added for " + fileInfo.FullName);
                    }
                    else if (item.LastWriteTime == null || FileSystemService.GetLastWriteTimeUtcTrimmed(fileInfo) > item.LastWriteTime)
                    {
                        FSHelper.AddChangeEvent(fileInfo.FullName, true);
                        Log.Trace(LogSource, "Moved file detected! CHANGE event added for " + fileInfo.FullName);
                    }
                }

                ProcessQueueIgnoreingSemaphore();
                updateProgress();
            }
        }

        private void Send_SHCNE_UPDATEITEM(string path)
        {
        }

        private void ProcessQueueIgnoreingSemaphore()
        {
            FSHelper.ProcessQueueIgnoreingSemaphore(false);
        }

        /// <summary>
        /// clears the uploading flag of the given metadata.
        /// </summary>
        /// <param name="metaData"></param>
        private void markNotUploading(MetaData metaData)
        {
            if (metaData.IsUploading)
            {
                metaData.IsUploading = false;
            }
        }

        /// <summary>
        /// checks whether the folder at the given path was moved while the daemon was offline
        /// and adds a MOVE event if so.
        /// </summary>
        /// <returns>true if the folder is known under another path, false otherwise</returns>
        private bool MoveFolder(IDOWContext context, string fullPath)
        {
            long? dowId = GetMovedDowId(true, fullPath);
            if (dowId == null)
            {
                return false;
            }

            MetaData metaData = DBHelper.GetMetaDataByDowId(context, dowId.Value);
            if (metaData == null)
            {
                return false;
            }

            string oldPath = PathConverter.RelativeToAbsolute(metaData.PathString);
            if (fullPath.Equals(oldPath))
            {
                return false;
            }
            if (FileSystemService.Exists(metaData.IsFolder, oldPath))
            {
                return false;
            }

            FSHelper.AddMoveEvent(fullPath, oldPath, !metaData.IsFolder);
            Log.Trace(LogSource, "Moved folder detected! MOVE event added for " + oldPath);

            // Only entries still in toDelete have their paths rewritten. They are detached so that
            // the new PathString is never saved over the database row.
            MetaData movedItem = toDelete.FirstOrDefault(m => m.DowId == dowId);
            if (movedItem != null)
            {
                toDelete.Remove(movedItem);
                List<MetaData> children = DBHelper.GetChildrenFrom(context, metaData.PathString);
                context.Detach(movedItem);
                string oldParentPath = movedItem.PathString;
                movedItem.PathString = PathConverter.AbsoluteToRelative(fullPath);
                movedList.Add(movedItem);
                foreach (MetaData child in children)
                {
                    toDelete.Remove(child);
                    // This is a plain prefix swap. For example, new "\\b", old parent "\\a" and
                    // child "\\a\\x.txt" give "\\b\\x.txt".
                    string newPath = GetNewPath(PathConverter.AbsoluteToRelative(fullPath), oldParentPath, child.PathString);
                    if (newPath != null)
                    {
                        context.Detach(child);
                        child.PathString = newPath;
                        movedList.Add(child);
                    }
                }
            }
            return true;
        }

        private string GetNewPath(string newParentPath, string oldParentPath, string oldName)
        {
            // Only absence is checked, not a match at position 0, so a child whose path holds the
            // old parent in its middle is still cut at the parent's length.
            if (oldName.IndexOf(oldParentPath) < 0)
            {
                return null;
            }
            return newParentPath + oldName.Substring(oldParentPath.Length);
        }

        private long? GetMovedDowId(bool isFolder, string fullPath)
        {
            // Only folders carry a .galnelor file, so files always return null here.
            if (!isFolder)
            {
                return null;
            }
            return OfflineFileHelper.ReadByFolderPath(fullPath);
        }
    }
}
