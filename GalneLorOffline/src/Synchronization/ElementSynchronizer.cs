/*
 * Reconciles one element between the local offline folder, its MetaData row and the server entry
 * in a ComEntry, ending in a push, a pull, no action, or a ConflictObject for the user. The
 * Synchronize entry points resolve the row, detect server-side moves and deletes and pending local
 * moves, then usually end in CompareElements, which weighs timestamps, sizes and tombstones.
 * Action methods hold the DbHelper.Updating lock and work in a transaction. Transfers finish in
 * UploadAsyncCompleted or DownloadAsyncCompleted, which find the caller's context in ContextMap
 * while the caller polls IsUploading in WaitForUpload. HasError and SkipSyncStateCheck are reset
 * per action, so one instance must not run two actions at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Offline.Helper;
using GalneLor.Offline.MetaDataEvent;
using System.Data;
using System.Data.Common;
using System.Data.Objects;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using GalneLor.Logging;

namespace GalneLor.Offline.Synchronization
{
    /// <summary>
    /// The OnElementChanged, OnElementSynchronized and OnElementMoved notifications and the
    /// SyncStop flag polled by WaitForUpload are not declared in this class and come through the
    /// base type.
    /// </summary>
    public class ElementSynchronizer : SyncStatusNotifier, IElementSynchronizer
    {
        #region Private Properties

        private string LogSource { get; }

        /// <summary>
        /// Maps the relative path of each transfer in flight to the context that started it, so the
        /// completion callback can keep working in that context. getContextByPath removes an entry
        /// when it reads it. Dictionary.Add throws on a duplicate key, so starting a second
        /// transfer for a path before its callback has run raises inside the action's try block,
        /// and the action returns false.
        /// </summary>
        private Dictionary<string, IDOWContext> ContextMap;

        private IOfflineManager Manager { get; }
        private IDatabaseHelper DbHelper { get; }
        private IFileSystemService FileSystemService { get; }
        private IFileSystemHelper FileSystemHelper { get; }
        private ICommunicationService CommunicationService { get; }
        private OfflinePathConverter PathConverter { get; }
        private SynchronizationHelper SyncHelper { get; }

        /// <summary>
        /// Set by PushObject when a file is dropped or tombstoned instead of uploaded.
        /// PerformPushAction then skips its changed/synchronized notifications, since PushObject
        /// has already reported the path as synchronized.
        /// </summary>
        private bool SkipSyncStateCheck { get; set; }
        /// <summary>
        /// True while an upload or download started here has not yet called back. PushObject and
        /// PullEntry set it, the completion callbacks and the immediate-failure paths clear it, and
        /// WaitForUpload polls it. Downloads use the same flag.
        /// </summary>
        private bool IsUploading { get; set; }
        /// <summary>
        /// Reset at the start of each PerformPushAction and PerformPullAction call and set by a
        /// failing completion callback or by HandleDownloadError. After WaitForUpload it turns a
        /// transfer that started but then failed into a false result.
        /// </summary>
        private bool HasError { get; set; }

        /// <summary>
        /// Remembers the answer to the delete-confirmation dialog in CompareElements. Once Apply
        /// (apply to all) is set, later tombstones reuse Operate without asking, until Clear resets
        /// it.
        /// </summary>
        private OperationDecision DeleteDecision = new OperationDecision();
        /// <summary>
        /// Paths of uploads that have failed, keyed by PathString. A first failure is only logged;
        /// a repeat failure for a queued path is also shown to the user. A successful upload
        /// removes the entry, and StopSynchronizing clears them all. Both tuple values are written
        /// with DateTime.Now and are not read in this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tuple<DateTime, DateTime>> queue = new ConcurrentDictionary<string, Tuple<DateTime, DateTime>>();

        /// <summary>
        /// A TMP folder beside the connection root, that is, in the parent directory of
        /// GetConnectionRoot; it is created on first read. DeleteEntry moves local folders here
        /// before deleting them.
        /// </summary>
        private string DeleteDirectory
        {
            get
            {
                string deleteDirectory = Path.Combine(Path.GetDirectoryName(Manager.GetConnectionRoot()), "TMP");
                if (!FileSystemService.ExistsDirectory(deleteDirectory))
                {
                    FileSystemService.CreateDirectory(deleteDirectory);
                }
                return deleteDirectory;
            }
        }

        #endregion

        #region Constructors

        public ElementSynchronizer(string logSource, IOfflineManager manager, ICommunicationService service, IDatabaseHelper dbHelper, IFileSystemService fileSystemService, IFileSystemHelper fileSystemHelper, OfflinePathConverter pathConverter, SynchronizationHelper synchronizationHelper)
        {
            LogSource = logSource;
            Manager = manager;
            CommunicationService = service;
            DbHelper = dbHelper;
            FileSystemService = fileSystemService;
            FileSystemHelper = fileSystemHelper;
            PathConverter = pathConverter;
            SyncHelper = synchronizationHelper;
            ContextMap = new Dictionary<string, IDOWContext>();
        }


        /// <summary>
        /// Resets per-run state. It forgets any contexts still registered for transfers, and it
        /// forgets the stored delete decision, so the dialog asks again. The retry queue is left as
        /// it is.
        /// </summary>
        public void Clear()
        {
            ContextMap.Clear();
            DeleteDecision.Reset();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// With isParentOfMappedFolder set, server deletes and moves are still handled, and a moved
        /// element is kept even if its new path is not selected. SynchronizeLocallyExistingElement
        /// returns before CompareElements unless a client move is pending.
        /// </summary>
        public ElementSynchronizerResult SynchronizeParentOfMappedFolder(IDOWContext ctx, MetaData md)
        {
            ComEntry ce = Manager.GetComEntry(md, false);
            Log.Trace(LogSource, "Synchronize parent of mapped folder: " + md.PathString + " DowId = " + md.DowId);
            return Synchronize(md.PathString, ctx, md, ce, true);
        }

        public ElementSynchronizerResult Synchronize(IDOWContext ctx, MetaData md)
        {
            ComEntry ce = Manager.GetComEntry(md, false);
            return Synchronize(md.PathString, ctx, md, ce, false);
        }

        /// <summary>
        /// Entry point for an element reported by the server. The row is looked up by DowId, then
        /// by current path, then by old path, so a row whose server id is known wins over one that
        /// merely sits at the server's path. With no row at all, the element is new locally and is
        /// pulled.
        /// </summary>
        public ElementSynchronizerResult Synchronize(IDOWContext ctx, ComEntry ce)
        {
            string path = PathConverter.GetRelativePathFromUrl(ce.url);
            MetaData md = DbHelper.GetMetaDataByDowId(ctx, ce.id);
            if (md == null)
            {
                md = DbHelper.GetMetaDataByPath(ctx, path);
            }
            if (md == null)
            {
                md = DbHelper.GetMetaDataByOldPath(ctx, path);
            }
            if (md != null)
            {
                // The row already matches the server by both id and path, so the server probe in
                // the private Synchronize is skipped and the entry counts as existing. Example:
                // ce.id 42 at A\b.txt with a row of DowId 42 and PathString A\b.txt comes here;
                // the same row at C\b.txt goes the long way.
                if (md.DowId == ce.id && md.PathString.Equals(path))
                {
                    return SynchronizeLocallyExistingElement(path, ctx, md, ce, true, false);
                }
                return Synchronize(path, ctx, md, ce, false);
            }
            //MetaData md does not exists
            return new ElementSynchronizerResult(path, PerformPullAction(ServerAction.Pull, ctx, ce));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Probes the server at the row's current path and routes the element. Server errors abort.
        /// Rows without a DowId, or with a pending local move, go straight to local handling. Rows
        /// whose id is no longer at their path are looked up on the server by id, to tell a server
        /// delete from a server move.
        /// </summary>
        private ElementSynchronizerResult Synchronize(string relativePath, IDOWContext ctx, MetaData md, ComEntry ce, bool isParentOfMappedFolder)
        {
            // The null makes the checks below treat the row as never pushed.
            if (md.DowId == 0)
            {
                md.DowId = null; // 0 is no valid DOW ID
            }
            // After this, the id comparison below depends only on what Exists writes back into ce,
            // not on the id cached locally.
            ce.id = 0; // do not use local ID: proof with server
            Result result = CommunicationService.Exists(ce);
            // NotFound only means nothing is at this path on the server, and it is handled below.
            // Any other server error stops here and is returned with its code.
            if (result.ServerEx != null && result.ServerEx.Code != ServerExceptionType.NotFound)
            {
                Log.WriteException(LogSource, "Server error: ", result.ServerEx, relativePath, ce.id);
                Log.WarnUser(result.ServerEx, result.ServerEx.ToString(), relativePath, null, ce.id);
                return new ElementSynchronizerResult(relativePath, result.ServerEx.Code);
            }
            bool serverPathExists = result.ServerEx == null;
            // Without a DowId the element was never pushed or its id was cleared, so no server
            // move can be traced by id.
            if (md.DowId == null)
            {
                return SynchronizeLocallyExistingElement(relativePath, ctx, md, ce, serverPathExists, isParentOfMappedFolder);
            }
            // A pending local move is resolved by SynchronizeClientMove, through
            // SynchronizeLocallyExistingElement, before any server-side move detection.
            if (!string.IsNullOrEmpty(md.OldPathString))
            {
                return SynchronizeLocallyExistingElement(relativePath, ctx, md, ce, serverPathExists, isParentOfMappedFolder);
            }
            // Same id at the same path on the server means nothing moved, so the element goes to
            // the normal comparison.
            if (serverPathExists && ce.id == md.DowId.Value && PathConverter.GetRelativePathFromUrl(ce.url).Equals(md.PathString))
            {
                return SynchronizeLocallyExistingElement(relativePath, ctx, md, ce, serverPathExists, isParentOfMappedFolder);
            }
            // Locates the element by its DowId on the server when it is not at its local path.
            ServerPath serverPath = MoveHelper.GetInstance(Manager, ctx).GetServerPath(md, ce.id, LogSource);
            // No server path for the id means the element was removed on the server. A lookup that
            // failed with an exception returns a failed result and leaves the row alone for the
            // next run.
            if (serverPath == null)
            {
                Log.Write(LogSource, LogLevel.Info, "Element not found on server side: delete locally " + relativePath + " ID: " + md.DowId);
                return SynchronizeServerDelete(relativePath, ctx, md);
            }
            if (serverPath.HasException)
            {
                return new ElementSynchronizerResult(relativePath, false);
            }
            // The id now lives at another path on the server, so the server moved it. Example: a
            // row at A\x.txt and a server path of B\x.txt lead to a local move to B\x.txt.
            if (!md.PathString.Equals(serverPath.Path))
            {
                Log.Trace(LogSource, "MOVE on server detected: Moving element to " + serverPath.Path + " from " + md.PathString);
                return SynchronizeServerMove(relativePath, ctx, md, serverPath, isParentOfMappedFolder);
            }
            return SynchronizeLocallyExistingElement(relativePath, ctx, md, ce, serverPathExists, isParentOfMappedFolder);
        }

        /// <summary>
        /// Order matters here. A pending client move (id plus old path) is resolved first, even for
        /// the parent of a mapped folder. Only then does the parent case stop, and everything else
        /// is compared.
        /// </summary>
        private ElementSynchronizerResult SynchronizeLocallyExistingElement(string relativePath,IDOWContext ctx,
            MetaData md, ComEntry ce,bool serverPathExists,bool isParentOfMappedFolder)
        {
            if (md.DowId != null && !string.IsNullOrEmpty(md.OldPathString))
            {
                return SynchronizeClientMove(relativePath, ctx, md, ce, serverPathExists);
            }
            if (isParentOfMappedFolder)
            {
                return new ElementSynchronizerResult(relativePath);//In this case, we fix only move actions!!!
            }
            return CompareElements(relativePath, ctx, md, ce, serverPathExists);
        }

        /// <summary>
        /// Handles an element whose id is gone from the server. The checks run in order. If nothing
        /// is on disk, only the row is dropped. A recreated element returns success untouched. A
        /// local edit since the last sync is pushed again as new. An unchanged element is deleted
        /// locally.
        /// </summary>
        private ElementSynchronizerResult SynchronizeServerDelete(string relativePath, IDOWContext ctx, MetaData md)
        {
            string path = PathConverter.RelativeToAbsolute(relativePath);
            if (FileSystemService.GetFileSystemInfo(md.IsFolder, path) == null)
            {
                Log.Write(LogSource, LogLevel.Info, "File deleted locally: delete from database " + relativePath + " ID: " + md.DowId);
                DbHelper.DeleteMetaData(ctx, md);
                DbHelper.SaveChanges(ctx, false);
                return new ElementSynchronizerResult(relativePath, true);
            }
            if (md.IsRecreated)
            { // Undelete metaData to prevent push of this element
                return new ElementSynchronizerResult(relativePath, true);
            }
            // markAsSynchronized and the push paths copy LastModified into
            // LastSynchronizationLocal, so a difference here means the local copy changed after
            // its last sync.
            if (md.LastModified != md.LastSynchronizationLocal)
            {
                Log.Trace(LogSource, "CONFLICT detected: element locally changed <-> element deleted on server: PUSH element", relativePath, md.DowId);
                if (md.DowId != null)
                {
                    Log.Trace(LogSource, "CONFLICT detected: DowId reset before PUSH element", relativePath, md.DowId);
                    md.DowId = null; // DowId must be removed BUT updated may not update database entry - so we do it here if required
                    DbHelper.SaveChanges(ctx, false);
                }
                // With serverPathExists false and DowId null, CompareElements takes its push
                // branch and creates the element on the server under a new id; ce is not read on
                // that path.
                return CompareElements(relativePath, ctx, md, null, false);
            }
            else
            {
                Log.Write(LogSource, LogLevel.Debug, "ServerAction.PullDelete created for " + relativePath + " ID: " + md.DowId);
                // A fresh ComEntry built from the row, whose url PullDelete turns back into the
                // local absolute path to delete.
                ComEntry ce = Manager.GetComEntry(md, false);
                bool result = PerformPullAction(ServerAction.PullDelete, ctx, ce);
                return new ElementSynchronizerResult(relativePath, result);
            }
        }

        /// <summary>
        /// Follows a move made on the server. ce keeps the row's values but gets the server's new
        /// url, while path is still the old local location. Order: delete locally if the new path
        /// is outside selective sync, undelete a tombstone, pull fresh if nothing is at the old
        /// location, and otherwise move the element locally and then compare.
        /// </summary>
        private ElementSynchronizerResult SynchronizeServerMove(string relativePath, IDOWContext ctx, MetaData md, ServerPath serverPath, bool isParentOfMappedFolder)
        {
            ComEntry ce = Manager.GetComEntry(md, false);
            string path = PathConverter.RelativeToAbsolute(md.PathString);
            ce.url = Manager.GetUrlFromRelativePath(serverPath.Path, true);
            CommunicationService.Exists(ce);//prove if NEW path is valid on server (ce.lastWriteTime does not change -> but should already be set at this time
            // Mapped folders and parents of mapped folders are kept. Any other element whose new
            // server path is not selected is deleted at its old local path, using a ComEntry built
            // from the unchanged row.
            if (!md.IsMappedFolder && !isParentOfMappedFolder && !serverPath.IsSelectedForSynchronization)
            {
                Log.Trace(LogSource, "Server Move (1): new path is not selected for synchronization: deleting element " + relativePath);
                return new ElementSynchronizerResult(relativePath, PerformPullAction(ServerAction.PullDelete, ctx, Manager.GetComEntry(md, false)));
            }
            if (md.IsDeleted)
            {
                md.IsDeleted = false;
                DbHelper.SaveChanges(ctx, false);
            }

            // NOTE: perform sync check if new path is because of selective sync scenario or because of move
            bool pullSucceeded = false;
            // Nothing is at the old local path, so there is nothing to move and the element is
            // downloaded to the new path. The extra path argument is read only by PullMove.
            if (FileSystemService.GetFileSystemInfo(md.IsFolder, path) == null)
            {
                Log.Trace(LogSource, "Server Move (2): element does not exists on filesystem: get from server " + relativePath);
                pullSucceeded = PerformPullAction(ServerAction.Pull, ctx, ce, path);
                return new ElementSynchronizerResult(relativePath, pullSucceeded);
            }

            // MoveEntry moves the local element from path to the location derived from ce.url and
            // updates the row.
            pullSucceeded = PerformPullAction(ServerAction.PullMove, ctx, ce, path);
            if (pullSucceeded)
            {
                // For an unchanged file the sync timestamps are stamped now, so the comparison
                // that follows starts from current sync times.
                if (!md.IsFolder && !SyncHelper.CheckFileHasChanges(LogSource, PathConverter, FileSystemService, md, ce))
                {//update last sync info if no changes are detected for the file
                    md.LastSynchronizationLocal = md.LastModified;
                    md.LastSynchronizationRemote = ce.TryGetChangeDate();
                    DbHelper.SaveChanges(ctx, false);
                }
                return SynchronizeLocallyExistingElement(relativePath, ctx, md, ce, true, isParentOfMappedFolder);
            }
            return new ElementSynchronizerResult(relativePath, pullSucceeded);
        }

        /// <summary>
        /// Resolves a move made locally, where OldPathString holds the previous relative path. The
        /// old server path is probed first. A tombstoned row is undone or cleaned at both paths. An
        /// old path still on the server is moved there by PushMove. A new path already on the
        /// server is just compared. Otherwise the element is pushed as new.
        /// </summary>
        private ElementSynchronizerResult SynchronizeClientMove(string relativePath, IDOWContext ctx,
            MetaData md, ComEntry ce, bool serverPathExists)
        {
            if (string.IsNullOrEmpty(md.OldPathString))
            {
                Log.Trace(LogSource, "CheckClientMove (1) called without oldPath: " + md.PathString + " - " + md.DowId);
                return CompareElements(relativePath, ctx, md, ce, serverPathExists);
            }

            // ComEntry for the old path. Its id is zeroed, as in the private Synchronize, so the
            // id compared later comes from this probe.
            ComEntry oldCE = Manager.GetComEntry(md, true);
            oldCE.id = 0; // do not use local ID: proof with server
            Result oldResult = CommunicationService.Exists(oldCE);
            // On a server error other than NotFound nothing is changed and OldPathString stays
            // set, so the move is tried again on a later run.
            if (oldResult.ServerEx != null && oldResult.ServerEx.Code != ServerExceptionType.NotFound)
            {
                Log.Write(LogSource, LogLevel.Error, oldResult.ServerEx.ToString(), oldCE.url, oldResult.ServerEx.GetNumericCode(), oldCE.id);
                Log.WarnUser(new Warning(WarningEnum.UnexpectedError, oldResult.ServerEx.Message, oldCE.url, oldResult.ServerEx.GetNumericCode(), oldCE.id));
                return new ElementSynchronizerResult(relativePath, true);//fallback - set to true to prevent recreation of entry
            }

            string fullRealPath = PathConverter.RelativeToAbsolute(md.PathString);
            string fullOldRealPath = PathConverter.RelativeToAbsolute(md.OldPathString);
            bool existsServerPath = oldResult.ServerEx == null;

            // The element was tombstoned after the move. Both the new path and the old path are
            // settled here, and the method returns a plain result whatever the inner comparisons
            // return.
            if (md.IsDeleted)
            {
                // These values are read before resetOldPathes clears OldPathString, and before
                // CompareElements can change or delete the row.
                string oldPathString = md.OldPathString;
                bool isFolder = md.IsFolder;
                DateTime? lastSyncRemote = md.LastSynchronizationRemote;
                long? metadataDowId = md.DowId;

                if (FileSystemService.Exists(md.IsFolder, fullRealPath))
                {
                    Log.Trace(LogSource, "CheckClientMove (2) - moved element deleted, but exists " + md.PathString + " - " + md.DowId + " oldPath=" + md.OldPathString);
                    // NOTE: move and delete!? -> undo move
                    md.IsDeleted = false;
                    resetOldPathes(ctx, md);
                    DbHelper.SaveChanges(ctx, false);

                    CompareElements(relativePath, ctx, md, ce, serverPathExists);
                }
                else
                {
                    Log.Trace(LogSource, "CheckClientMove (3) - moved element not exists " + md.PathString + " - " + md.DowId + " oldPath=" + md.OldPathString);
                    // NOTE: we have received no DELETE-Event, try to find the last element
                    resetOldPathes(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    CompareElements(relativePath, ctx, md, ce, serverPathExists);
                }

                // getByOldPath creates a row when the old path exists locally, so oldElement is
                // non-null whenever oldExists is true.
                bool oldExists = FileSystemService.Exists(isFolder, fullOldRealPath);
                MetaData oldElement = getByOldPath(ctx, oldPathString, oldCE, isFolder, oldExists);

                if (oldExists)
                {
                    // If the server still has this same id at the old path, the old-path row
                    // inherits the id and the remote sync time, so the comparison treats it as
                    // that server element.
                    if (metadataDowId != null && oldCE.id == metadataDowId.Value)
                    {
                        oldElement.DowId = metadataDowId;
                        oldElement.LastSynchronizationRemote = lastSyncRemote;
                        DbHelper.SaveChanges(ctx, false);
                    }
                    Log.Trace(LogSource, "CheckClientMove (4) - element on old path still exists locally (not moved): " + oldElement.PathString + " - " + oldElement.DowId);
                    CompareElements(oldPathString, ctx, oldElement, oldCE, existsServerPath);
                }
                else if (oldElement != null)
                {
                    Log.Trace(LogSource, "CheckClientMove (5) - element on old path is deleted locally: " + oldElement.PathString + " - " + oldElement.DowId);
                    CompareElements(oldPathString, ctx, oldElement, oldCE, existsServerPath);
                }
                OnElementSynchronized(fullRealPath);
                OnElementSynchronized(fullOldRealPath);
                return new ElementSynchronizerResult(relativePath);
            }

            // The old path still exists on the server, so a server move is possible. The move is
            // pushed when the new path is missing there, or when the two urls differ only in
            // letter case, for example Docs\Test.txt renamed to Docs\test.txt.
            if (existsServerPath)
            {
                if (!serverPathExists || ComEntryUrlsOnlyDifferInCase(ce, oldCE))
                {
                    serverPathExists = PerformPushAction(ServerAction.PushMove, ctx, md);
                    // Folders and failed moves end here. A moved file is compared again with a
                    // fresh ComEntry, since PushMove may have changed the row.
                    if (md.IsFolder || !serverPathExists)
                    {
                        return new ElementSynchronizerResult(relativePath, serverPathExists);
                    }
                    ce = Manager.GetComEntry(md, false); //we may already have updated this entry
                    return CompareElements(relativePath, ctx, md, ce, serverPathExists);
                }
            }
            // The new path is already on the server, so nothing is moved there. The pending move
            // is dropped and the element is compared at its new path.
            if (serverPathExists)
            {
                Log.Trace(LogSource, "CheckClientMove (7) - moved element already exists on server: " + md.PathString + " - " + md.DowId + " oldPath=" + md.OldPathString);
                resetOldPathes(ctx, md);
                return CompareElements(relativePath, ctx, md, ce, serverPathExists);
            }
            // Neither path is on the server, so the element is uploaded or created as new at its
            // new path.
            Log.Trace(LogSource, "CheckClientMove (8) - moved element not exists on server: " + md.PathString + " - " + md.DowId + " oldPath=" + md.OldPathString);
            resetOldPathes(ctx, md);
            return new ElementSynchronizerResult(relativePath, PerformPushAction(ServerAction.Push, ctx, md));
        }

        /// <summary>
        /// Finds the row that should stand for path after a move, using the server id in ce when it
        /// is positive. Order: a row at path with that id; then, when a row at path and a different
        /// row with the id both exist, the row at path is deleted and the id's row is moved onto
        /// path; then any row at path; then a new row if the element exists locally; otherwise
        /// null.
        /// </summary>
        private MetaData getByOldPath(IDOWContext ctx, string path, ComEntry ce, bool isFolder, bool elementExists)
        {
            MetaData md = DbHelper.GetMetaDataByPath(ctx, path);

            if (md != null && md.DowId != null && ce.id > 0)
            {
                if (ce.id == md.DowId.Value)
                {
                    return md;//OK - theese elements should be synchronized
                }
            }

            if (ce.id > 0)
            {
                MetaData byId = DbHelper.GetMetaDataByDowId(ctx, ce.id);
                if (byId != null && md != null)
                {
                    if (byId.Id == md.Id)
                    {
                        return byId;
                    }
                    // The delete is saved before the path is reassigned, so the two rows never
                    // share the path in the same save.
                    DbHelper.DeleteMetaData(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    byId.PathString = path;
                    DbHelper.SaveChanges(ctx, false);
                    return byId;
                }
            }
            if (md != null)
            {
                return md;
            }
            // A row is only created when the element exists locally. A ce.id of 0 or below leaves
            // DowId null, the same rule as for 0 elsewhere.
            if (elementExists)
            {
                MetaData m = new MetaData();
                m.DowId = null;
                if (ce.id > 0)
                {
                    m.DowId = ce.id;
                }
                m.PathString = path;
                m.IsFolder = isFolder;
                DbHelper.AddMetaData(ctx, m);
                DbHelper.SaveChanges(ctx, false);
                return m;
            }
            return null;
        }

        /// <summary>
        /// Compares with ToLower, which uses the current culture. Example: .../Docs/Test.txt
        /// against .../Docs/test.txt gives true. Identical urls give false, and so does a null
        /// entry.
        /// </summary>
        private bool ComEntryUrlsOnlyDifferInCase(ComEntry ce1, ComEntry ce2)
        {
            if (ce1 == null || ce2 == null)
            {
                return false;
            }
            if (ce1.url.ToLower().Equals(ce2.url.ToLower()) && !ce1.url.Equals(ce2.url))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides the action for one element once moves are settled. Order: missing on the server
        /// (push, drop, conflict or wait); a file time conflict checked by content; tombstones
        /// (delete on the server or restore); the file's PULL, PUSH or EQUAL verdict with size
        /// checks; duplicate cleanup; and finally marking the row as synchronized.
        /// </summary>
        private ElementSynchronizerResult CompareElements(string relativePath, IDOWContext ctx, MetaData md, ComEntry ce, bool serverPathExists)
        {
            string real = PathConverter.RelativeToAbsolute(md.PathString);

            // Not on the server. A local element that is also gone only loses its row; otherwise
            // any tombstone is lifted so the element can be pushed again.
            if (!serverPathExists) //element not exists on server anymore
            {
                FileSystemInfo fsi = FileSystemService.GetFileSystemInfo(md.IsFolder, real);
                if (fsi == null)
                {//element not exists locally anymore
                    DbHelper.DeleteMetaData(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    OnElementSynchronized(real);
                    return new ElementSynchronizerResult(relativePath);
                }
                if (md.IsDeleted)
                { // Undelete metaData to prevent push of this element
                    md.IsDeleted = false;
                    DbHelper.SaveChanges(ctx, false);
                }
                // Folders and elements without a DowId are created on the server. A file that
                // still carries a DowId was on the server before, so it is not pushed; the parent
                // check below decides instead.
                if (md.IsFolder || md.DowId == null)
                {
                    if (md.IsFolder && md.DowId != null)
                    {
                        Log.Trace(LogSource, "CompareElements (1) - SHOULD NOT HAPPEN detected: folder with ID pushed ", md.PathString, md.DowId);
                    }
                    return new ElementSynchronizerResult(relativePath, PerformPushAction(ServerAction.Push, ctx, md));
                }

                //Next bit of code checks for parent folder, which could not be created before, 
                //but the parent folder is initialized first in pull script - so we don't have this problem anymore
                ComEntry parentDummy = new ComEntry(Manager.GetUrlFromRelativePath(relativePath.Substring(0, relativePath.LastIndexOf("\\")), true), false);
                // The parent exists, so this file was removed on the server while the local copy
                // remains. The conflict carries no ComEntry, which SolveConflicts turns into a
                // local delete if the user chooses the server side.
                if (CommunicationService.Exists(parentDummy).ServerEx == null)
                {
                    //Move is not handled on this side (probably a MOVE and PUSH in a short time to the new location and beyond
                    //but the new location is not valid in this call. -> This situation is resolved because a delete event will occur
                    Log.Trace(LogSource, "CONFLICT detected (2): element locally exists <-> element on server deleted. ", md.PathString, md.DowId);
                    ConflictObject c = new ConflictObject(fsi, md, null);
                    return new ElementSynchronizerResult(relativePath, c);
                }

                Log.Trace(LogSource, "CompareElements (3) - Parent does not exist on server, waiting for pull", relativePath);
                return new ElementSynchronizerResult(relativePath, false);// element does not exist on server side, yet (wait for pull of parent folder)
            }

            bool isFile = !md.IsFolder;
            // The verdict from CompareCeMd drives the rest of the method; the code below acts on
            // CONFLICT, PULL, PUSH and EQUAL.
            ETimeCompare timeCompare = CompareHelper.CompareCeMd(LogSource, ce, md);

            // A file with a CONFLICT verdict. A missing local file is downloaded again, with any
            // tombstone lifted. Different content becomes a conflict that carries both sides.
            // Equal content only refreshes the sync data.
            if (isFile && timeCompare == ETimeCompare.CONFLICT)
            {//Check changes in file with CRC, because timeCheck registered a CONFLICT
                FileSystemInfo fsi = FileSystemService.GetFileSystemInfo(md.IsFolder, real);
                if (fsi == null)
                {//Conflict is remote change <-> local delete: pull file and mark as MetaData.IsNotExisting
                    if (md.IsDeleted)
                    {//Ignore tombstones
                        md.IsDeleted = false;
                        DbHelper.SaveChanges(ctx, false);
                    }
                    Log.Trace(LogSource, "CONFLICT detected (4): element locally deleted <-> element on server changed: solve conflict by downloading file", md.PathString, md.DowId);
                    return new ElementSynchronizerResult(relativePath, PerformPullAction(ServerAction.Pull, ctx, ce));
                }
                if (SyncHelper.CheckFileHasChanges(LogSource, PathConverter, FileSystemService, md, ce))
                {
                    Log.Trace(LogSource, "CONFLICT detected (5): element locally changed <-> element on server changed. ", md.PathString, md.DowId);
                    ConflictObject c = new ConflictObject(fsi, md, ce);
                    return new ElementSynchronizerResult(relativePath, c);
                }
                Log.Trace(LogSource, "CONFLICT ignored (6): local crc is equal to server crc. ", md.PathString, md.DowId);
                markAsSynchronized(ctx, md, ce);
                return new ElementSynchronizerResult(relativePath);
            }
            // Folders have no content to compare, so a CONFLICT verdict is only logged and they
            // continue to the checks below.
            if (timeCompare == ETimeCompare.CONFLICT)
            {
                Log.Trace(LogSource, "CONFLICT detected (7), but ignored for folder.", md.PathString, md.DowId);
            }

            // A tombstone for an element the server still has. Ignored paths are deleted on the
            // server without asking. Otherwise the user's answer, a stored apply-to-all answer, or
            // a disabled confirmation decides between deleting on the server and restoring from
            // it.
            if (md.IsDeleted)
            {
                if (OfflineFileHelper.CheckPathIgnore(real))
                {
                    return PushDelete(ctx, md, relativePath);
                }

                string md_absolutePath = PathConverter.RelativeToAbsolute(md.PathString);
                bool md_isDeleted = !FileSystemService.Exists(md.IsFolder, md_absolutePath);
                bool showDeleteConfirmation = Manager.Connection.ShowDeleteConfirmation;
                // The dialog only appears when the local element is really gone, no apply-to-all
                // answer is stored and confirmation is on. Operate keeps the last answer until
                // Clear, so an element that skips the dialog follows the previous answer.
                if (md_isDeleted && !DeleteDecision.Apply && showDeleteConfirmation)
                {
                    DialogResultObject result = Manager.GuiHelper.openDeleteMessageBox(md_absolutePath, md.IsFolder);
                    DeleteDecision.Operate = result.dialogResult == System.Windows.Forms.DialogResult.Yes;
                    DeleteDecision.Apply = result.applyToAll;
                    Log.Write(LogSource, LogLevel.Info, "User decided to delete '" + md_absolutePath + " (dowId " + md.DowId + "): " + md_isDeleted);
                }
                // Example: with confirmation off, the delete is pushed at once. With confirmation
                // on and the answer No, Operate is false, so the tombstone is lifted, folders are
                // flagged for a recursive pull, and the element is pulled back.
                if (DeleteDecision.Operate || !showDeleteConfirmation)
                {
                    return PushDelete(ctx, md, relativePath);
                }
                // NOTE: restore deleted element on server and compare procedure will pull element from server because of timestamps
                md.IsDeleted = false;
                if (md.IsFolder)
                {//mark folders for recursive pull on restore
                    md.IsSynchronizeWithNextPull = true;
                }
                DbHelper.SaveChanges(ctx, true);
                return new ElementSynchronizerResult(relativePath, PerformPullAction(ServerAction.Pull, ctx, ce));
            }

            if (isFile)
            {
                // The server is newer. If the local size still equals the recorded size, the local
                // file is taken as unchanged and pulled; otherwise a local change was missed and
                // both sides changed. Example: recorded 1000 bytes and local 1000 means pull;
                // local 1200 means conflict.
                if (timeCompare == ETimeCompare.PULL)
                {
                    FileInfo file = new FileInfo(real);
                    if (md.FileSize == file.Length)
                    {//Pull
                        return new ElementSynchronizerResult(relativePath, PerformPullAction(ServerAction.Pull, ctx, ce));
                    }
                    Log.Trace(LogSource, "CONFLICT detected (8): unrecognized local change <-> element on server changed. ", md.PathString, md.DowId);
                    FileSystemInfo fsi = FileSystemService.GetFileSystemInfo(md.IsFolder, real);
                    ConflictObject c = new ConflictObject(fsi, md, ce);
                    return new ElementSynchronizerResult(relativePath, c);
                }
                else if (timeCompare == ETimeCompare.PUSH)
                {
                    return new ElementSynchronizerResult(relativePath, PerformPushAction(ServerAction.Push, ctx, md));
                }
                else if (timeCompare == ETimeCompare.EQUAL)
                {
                    // Times match, yet sizes can still differ. A local size different from the
                    // recorded one is pushed. A recorded size different from the server's becomes
                    // a conflict. Example: recorded 500, local 500 and server 700 gives a
                    // conflict.
                    FileInfo file = new FileInfo(real);
                    if (md.FileSize != file.Length)
                    {// 'fixes' changed FileSize
                        return new ElementSynchronizerResult(relativePath, PerformPushAction(ServerAction.Push, ctx, md));
                    }
                    if (md.FileSize != ce.fileSize)
                    {//Server is changed - local size equal to last remote size
                        Log.Trace(LogSource, "CONFLICT detected (9): SHOULD NOT HAPPEN unrecognized changed between client and server ", md.PathString, md.DowId);
                        FileSystemInfo fsi = FileSystemService.GetFileSystemInfo(md.IsFolder, real);
                        ConflictObject c = new ConflictObject(fsi, md, ce);
                        return new ElementSynchronizerResult(relativePath, c);
                    }
                }
            }
            // Only rows without a DowId can be duplicates here. When checkDuplicateElement deletes
            // md, it reports success and md is not touched again.
            if (checkDuplicateElement(ctx, md, ce))
            {
                Log.Trace(LogSource, "CompareElements (10) - duplicate element handled", md.PathString, md.DowId);
                return new ElementSynchronizerResult(relativePath, true);
            }
            markAsSynchronized(ctx, md, ce);
            return new ElementSynchronizerResult(relativePath);
        }

        /// <summary>
        /// Writes only when CheckHasChanges finds a difference, so an element already in step costs
        /// no database save. A non-positive ce.id leaves DowId as it is.
        /// </summary>
        private void markAsSynchronized(IDOWContext ctx, MetaData md, ComEntry ce)
        {
            if (CheckHasChanges(md, ce))
            {//update values (e.g. after last modified is updated from pull process)
                if (ce.id > 0)
                {
                    md.DowId = ce.id;
                }
                md.LastSynchronizationLocal = md.LastModified;
                md.LastSynchronizationRemote = ce.TryGetChangeDate();
                DbHelper.SaveChanges(ctx, false);
            }
        }

        /// <summary>
        /// DeleteObject keeps a recreated row with DowId null, so the second push creates that
        /// element on the server again as new.
        /// </summary>
        private ElementSynchronizerResult PushDelete(IDOWContext ctx, MetaData md, string relativePath)
        {
            bool succeeded = PerformPushAction(ServerAction.PushDelete, ctx, md);
            if (succeeded && md.IsRecreated)
            {// after delete this element has been recreated by the offline handling -> push and may offer conflict
                succeeded = PerformPushAction(ServerAction.Push, ctx, md);
            }
            return new ElementSynchronizerResult(relativePath, succeeded);
        }

        /// <summary>
        /// Returns true on the first difference among these: a missing DowId, a DowId other than
        /// ce.id, a local time not yet synced, or a remote change date that differs from the
        /// server's.
        /// </summary>
        private bool CheckHasChanges(MetaData md, ComEntry ce)
        {
            if (md.DowId == null)
            {
                return true;
            }

            if (md.DowId != ce.id)
            {
                return true;
            }

            if (!md.LastSynchronizationLocal.Equals(md.LastModified))
            {
                return true;
            }

            if (!md.LastSynchronizationRemote.Equals(ce.TryGetChangeDate()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only for rows without a DowId, such as elements created by a local move or copy. There
        /// are three lookups, in order: a row at the same path with ce.id; a row at the same path
        /// with any DowId, which then gets ce.id; and any row with ce.id. The first lookup that
        /// finds another row causes md to be deleted and true to be returned.
        /// </summary>
        private bool checkDuplicateElement(IDOWContext ctx, MetaData md, ComEntry ce)
        {
            if (md.DowId == null)
            { //File can not be handled correctly (if dowId == null in md is a new file created by move or copy)
                MetaData o = DbHelper.GetMetaDataByPathAndDowId(ctx, md.PathString, ce.id);
                if (o != null && o.Id != md.Id)
                {//Duplicate entry found
                    Log.Trace(LogSource, "Duplicate entry found! Delete entry", md.DowId, ce.id, md.PathString);
                    DbHelper.DeleteMetaData(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    return true;
                }
                o = DbHelper.GetMetaDataByPathAndDowIsNotNull(ctx, md.PathString);
                if (o != null && o.Id != md.Id)
                {//Duplicate entry found
                    Log.Trace(LogSource, "Duplicate entry found! Delete entry", md.DowId, ce.id, md.PathString);
                    DbHelper.DeleteMetaData(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    Log.Trace(LogSource, "Duplicate entry found! Fix ID", o.DowId, ce.id, md.PathString);
                    o.DowId = ce.id;
                    DbHelper.SaveChanges(ctx, false);
                    return true;
                }
                o = DbHelper.GetMetaDataByDowId(ctx, ce.id);
                if (o != null && o.Id != md.Id)
                {//Duplicate entry found
                    Log.Trace(LogSource, "Duplicate entry found! Delete entry", md.DowId, ce.id, md.PathString);
                    DbHelper.DeleteMetaData(ctx, md);
                    DbHelper.SaveChanges(ctx, false);
                    return true;
                }
            }
            return false;
        }

        #region PerformServerActions

        /// <summary>
        /// Runs one push action, raises the status notification, and then waits for any upload
        /// started by PushObject to call back. A true result from the action becomes false if the
        /// callback set HasError. Any action other than the three push kinds returns false.
        /// </summary>
        private bool PerformPushAction(ServerAction action, IDOWContext ctx, MetaData target)
        {
            HasError = false;
            SkipSyncStateCheck = false;
            bool state = false;
            switch (action)
            {
                case ServerAction.Push:
                    state = PushObject(ctx, target);
                    break;
                case ServerAction.PushMove:
                    state = MoveObject(ctx, target);
                    break;
                case ServerAction.PushDelete:
                    state = DeleteObject(ctx, target);
                    break;
            }

            if (state && !SkipSyncStateCheck)
            {
                // A row removed by DeleteObject is Detached after the save, so it is reported as
                // synchronized rather than changed. These notifications fire before WaitForUpload,
                // while an upload may still be running.
                if (!target.IsSynchronized && target.EntityState != EntityState.Detached)
                {
                    OnElementChanged(PathConverter.RelativeToAbsolute(target.PathString));
                }
                else
                {
                    OnElementSynchronized(PathConverter.RelativeToAbsolute(target.PathString));
                }

                if (!string.IsNullOrEmpty(target.OldPathString))
                {
                    OnElementSynchronized(PathConverter.RelativeToAbsolute(target.OldPathString));
                }
            }
            // Returns at once when no transfer was started, since only uploads and downloads set
            // IsUploading.
            WaitForUpload();
            if (HasError)
            {
                state = false;
            }
            return state;
        }

        /// <summary>
        /// Same pattern as PerformPushAction for the three pull kinds, without the notifications.
        /// oldPath is the local absolute path the element is moved from, and it is read only by
        /// PullMove.
        /// </summary>
        private bool PerformPullAction(ServerAction action, IDOWContext ctx, ComEntry ce, string oldPath = null)
        {
            HasError = false;
            SkipSyncStateCheck = false;
            bool state = false;
            switch (action)
            {
                case ServerAction.Pull:
                    state = PullEntry(ctx, ce);
                    break;
                case ServerAction.PullMove:
                    state = MoveEntry(ctx, ce, oldPath);
                    break;
                case ServerAction.PullDelete:
                    string name = PathConverter.GetPathFromUrl(ce.url);
                    state = DeleteEntry(ctx, name);
                    break;
            }
            WaitForUpload();
            if (HasError)
            {
                state = false;
            }
            return state;
        }

        //PushObject, from local file, to connection
        private bool PushObject(IDOWContext ctx, MetaData target)
        {
            // Pushes a row to the server: files start an asynchronous upload, and folders are
            // created with MkDir. A null target pushes nothing. A true result for a file only
            // means the upload started; its outcome arrives in UploadAsyncCompleted and reaches
            // the caller through HasError.
            if (target == null)
            {
                return false;
            }

            bool ret = false;
            Result result;

            // The lock keeps callbacks and other actions out of the database while this
            // transaction is open. It is released before PerformPushAction waits, so
            // UploadAsyncCompleted can take it.
            lock (DbHelper.Updating)
            {
                ctx.Connection.Open();

                try
                {
                    using (DbTransaction tx = ctx.Connection.BeginTransaction())
                    {
                        try
                        {
                            ComEntry ce = Manager.GetComEntry(target, false);
                            string absPath = PathConverter.RelativeToAbsolute(target.PathString);

                            if (ce.isfile)
                            {// Target is a file → upload

                                // A file push writes the element at its current path, so any
                                // pending move is dropped.
                                if (target.OldPathString != null)
                                {
                                    target.OldPathString = null;
                                }

                                // Hidden files are never uploaded. The row is removed, and the
                                // method reports success with SkipSyncStateCheck set.
                                if (OfflineFileHelper.CheckPathIsHiddenFile(absPath))
                                {
                                    Log.Trace(LogSource, "Ignore file upload: ", ce.url, ce.id);
                                    DbHelper.DeleteMetaData(ctx, target);
                                    DbHelper.SaveChanges(ctx, true);
                                    tx.Commit();
                                    OnElementSynchronized(absPath);
                                    SkipSyncStateCheck = true;//prevents that element is displayed as changed in tray icon
                                    return true;
                                }

                                // The file is gone locally, so the row becomes a tombstone, which
                                // CompareElements later handles as a local delete.
                                if (!FileSystemService.ExistsFile(absPath))
                                {//Resolve conflict: element not exists (anymore) local side → mark as deleted
                                    Log.Trace(LogSource, "File does not exist, marking as deleted", ce.url, ce.id);
                                    target.IsDeleted = true;
                                    DbHelper.SaveChanges(ctx, true);
                                    tx.Commit();
                                    OnElementSynchronized(absPath);
                                    SkipSyncStateCheck = true;
                                    return true;
                                }

                                // Clears any HexaTmpFile recorded for this file before the new
                                // upload; the row's WDPathString is also set to null.
                                deleteHexaTmpFileIfExists(ctx, target);
                                Log.Trace(LogSource, "Uploading file", target.DowId, ce.id, ce.url);
                                if (target.DowId == 0)
                                {
                                    target.DowId = null; // prevent never synchronized files if push not respond with a proper DowId
                                }

                                // The row's IsUploading flag is saved in the transaction before
                                // the upload starts, and the callback clears it.
                                target.IsUploading = true;
                                DbHelper.SaveChanges(ctx, true);
                                IsUploading = true;

                                if (Manager.StatusInfo != null)
                                {
                                    Manager.StatusInfo.CurrentElement = PathConverter.RelativeToAbsolute(target.PathString);
                                    Manager.StatusInfo.Process = SyncProcess.Push;
                                }
                                // Registered before Upload so that the callback, keyed by the
                                // relative path, finds this context.
                                ContextMap.Add(target.PathString, ctx);//add flag, to handle upload completed with own DB context
                                bool logging = true;
                                bool clearCache = true;
                                bool overwrite = false;
                                // Upload returns once the transfer is started, and
                                // UploadAsyncCompleted runs when it ends. Only an error reported
                                // at this point is handled here: the row is rolled back and the
                                // context entry removed.
                                result = CommunicationService.Upload(ce, absPath, UploadAsyncCompleted, logging, clearCache, overwrite);
                                if (result.ServerEx != null)
                                {
                                    DbHelper.Rollback(ctx, tx, target);
                                    Log.Write(LogSource, LogLevel.Error, "Error uploading file: " + result.ServerEx, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                                    Log.WarnUser(result.ServerEx, result.ServerEx.Message, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                                    IsUploading = false;
                                    ContextMap.Remove(target.PathString);//do not maintain a dead context
                                    return false;
                                }
                                // Committing now keeps the IsUploading flag saved while the
                                // callback is still to come.
                                tx.Commit();
                                return true;
                            }
                            // Target is a folder → create directory
                            Log.Trace(LogSource, "Creating directory", ce.url, ce.id);
                            // Folder branch. The server creates the directory at once, so the row
                            // is completed here without a callback.
                            result = CommunicationService.MkDir(ce);
                            if (result.ServerEx == null)
                            {
                                if (target.OldPathString != null)
                                {
                                    target.OldPathString = null;
                                }
                                // ce carries the folder's local write time, or LastModified when
                                // none is stored, into SetProperties. The sync times are stamped
                                // from the row and from the change date on ce.
                                ce.lastWriteTime = target.LastWriteTime == null ? target.LastModified : (DateTime)target.LastWriteTime;
                                target.LastSynchronizationLocal = target.LastModified;
                                target.LastSynchronizationRemote = ce.changeDate;
                                target.IsRecreated = false;

                                // An id of 0 from the server leaves the stored DowId unchanged.
                                if (ce.id != 0)
                                {
                                    target.DowId = ce.id;
                                }

                                // Records the server id with the local folder through
                                // OfflineFileHelper; MoveObject does the same after moving a
                                // folder.
                                OfflineFileHelper.ReCreateByIdAndFolderPath(FileSystemHelper, ce.id, absPath);

                                result = CommunicationService.SetProperties(ce);
                                DbHelper.SaveChanges(ctx, true);
                                tx.Commit();
                                return true;
                            }
                            DbHelper.Rollback(ctx, tx, target);
                            Log.Write(LogSource, LogLevel.Error, "Error creating directory: " + result.ServerEx, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                            Log.WarnUser(result.ServerEx, result.ServerEx.Message, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                            return false;
                        }
                        catch (Exception e)
                        {
                            // Rolls back, then lets the outer catch log the exception and return
                            // false. The finally closes the connection in every case.
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogSource, LogLevel.Error, "Push exception: " + e.ToString());
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);
                }
            }
        }

        /// <summary>
        /// Deletes the server file whose relative path is stored in WDPathString, if there is one,
        /// before a new upload of the same file. Folders and rows without that path are skipped.
        /// Any Exists or Delete error, not-found included, is logged at error level.
        /// </summary>
        private void deleteHexaTmpFileIfExists(IDOWContext ctx, MetaData md)
        {
            if (md.IsFolder || md.WDPathString == null)
            {
                return;
            }

            try
            {
                ComEntry tmpEntry = new ComEntry(Manager.GetUrlFromRelativePath(md.WDPathString, true), true);
                tmpEntry.id = 0; // prevent problems because ce contains old value
                Result tmpResult = CommunicationService.Exists(tmpEntry);
                if (tmpResult.ServerEx == null)
                {
                    tmpResult = CommunicationService.Delete(tmpEntry);
                }
                if (tmpResult.ServerEx == null)
                {
                    Log.Write(LogSource, LogLevel.Info, "HexaTmpFile deleted: " + md.WDPathString + " for " + md.PathString);
                }
                else
                {
                    Log.Write(LogSource, LogLevel.Error, "Could not delete HexaTmpFile: " + md.WDPathString + " for " + md.PathString + " -> " + tmpResult.ServerEx.GetNumericCode());
                }
            }
            finally
            {
                // Runs even when a server call throws. The save is part of PushObject's
                // transaction, so on an exception PushObject's catch rolls it back with the rest.
                md.WDPathString = null;
                DbHelper.SaveChanges(ctx, true);
            }
        }

        /// <summary>
        /// Pushes a local move to the server. The destination entry comes from the current path and
        /// the source from OldPathString. On success the row, and for folders every child row,
        /// loses its old path.
        /// </summary>
        private bool MoveObject(IDOWContext ctx, MetaData target)
        {
            lock (DbHelper.Updating)
            {
                ctx.Connection.Open();

                try
                {
                    using (DbTransaction tx = ctx.Connection.BeginTransaction())
                    {
                        try
                        {
                            ComEntry destinationCE = Manager.GetComEntry(target, false);
                            ComEntry sourceCE = Manager.GetComEntry(target, true);

                            // Equal urls need no server move. UpdateSameUrlMove only clears the
                            // old path and stamps the local sync time.
                            if (destinationCE.url.Equals(sourceCE.url))
                            {//No more conflicts with character case on server - problem is corrected
                                UpdateSameUrlMove(ctx, target);
                                DbHelper.SaveChanges(ctx, true);
                                tx.Commit();
                                return true;
                            }

                            Result result;
                            Log.Trace(LogSource, "Moving element to " + destinationCE.url, sourceCE.url, destinationCE.id);
                            // After a successful move, the remote change date is taken from
                            // destinationCE and the local time from LastModified, so the row
                            // counts as synchronized at its new path.
                            result = CommunicationService.Move(sourceCE, destinationCE);
                            if (result.ServerEx == null && target != null)
                            {
                                target.LastSynchronizationRemote = destinationCE.TryGetChangeDate();
                                target.LastSynchronizationLocal = target.LastModified;
                                target.OldPathString = null;

                                // Children of a moved folder keep their rows; only their pending
                                // old paths are cleared, and the folder's id record is written
                                // again at its new local path.
                                if (target.IsFolder)
                                {
                                    foreach (MetaData child in DbHelper.GetChildrenFrom(ctx, target.PathString))
                                    {
                                        child.OldPathString = null;
                                    }
                                    OfflineFileHelper.ReCreateByIdAndFolderPath(FileSystemHelper, destinationCE.id, PathConverter.RelativeToAbsolute(target.PathString));
                                }

                                DbHelper.SaveChanges(ctx, true);
                                tx.Commit();
                                return true;
                            }
                            DbHelper.Rollback(ctx, tx, target);
                            Log.Write(LogSource, LogLevel.Error, "Error moving element: " + result.ServerEx, destinationCE.url, result.ServerEx.GetNumericCode(), destinationCE.id);
                            Log.WarnUser(result.ServerEx, result.ServerEx.Message, destinationCE.url, result.ServerEx.GetNumericCode(), destinationCE.id);
                            return false;
                        }
                        catch (Exception e)
                        {
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogSource, LogLevel.Error, "Move exception: " + e);
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);
                }
            }
        }

        /// <summary>
        /// Deletes the element on the server. On success the row is removed, unless IsRecreated is
        /// set; in that case the row stays, with DowId null and no tombstone, so PushDelete can
        /// push it again.
        /// </summary>
        private bool DeleteObject(IDOWContext ctx, MetaData target)
        {
            lock (DbHelper.Updating)
            {
                ctx.Connection.Open();

                try
                {
                    using (DbTransaction tx = ctx.Connection.BeginTransaction())
                    {
                        try
                        {
                            ComEntry ce;
                            // A row with a pending move still sits at its old path on the server,
                            // so the delete targets that path.
                            if (target.OldPathString != null)
                            {
                                ce = Manager.GetComEntry(target, true);
                            }
                            else
                            {
                                ce = Manager.GetComEntry(target, false);
                            }

                            Log.Trace(LogSource, "Deleting element", ce.url, ce.id);
                            Result result = CommunicationService.Delete(ce);

                            if (result.ServerEx == null)
                            {
                                if (target != null)
                                {
                                    target.LastSynchronizationLocal = target.LastModified;
                                    target.DowId = null;
                                    target.IsDeleted = false;
                                    if (!target.IsRecreated)//if is recreated we need it to push childs
                                    {
                                        ctx.MetaData.DeleteObject(target);
                                    }
                                }

                                DbHelper.SaveChanges(ctx, true);
                                tx.Commit();
                                return true;
                            }
                            DbHelper.Rollback(ctx, tx, target);
                            Log.Write(LogSource, LogLevel.Error, "Error deleting element: " + result.ServerEx, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                            Log.WarnUser(result.ServerEx, result.ServerEx.Message, ce.url, result.ServerEx.GetNumericCode(), ce.id);
                            return false;
                        }
                        catch (Exception e)
                        {
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogSource, LogLevel.Error, "Push exception: " + e.ToString());
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);
                }
            }
        }

        /// <summary>
        /// Removes the entry it returns, so a second callback for the same path gets null and works
        /// in a new context.
        /// </summary>
        private IDOWContext getContextByPath(string relPath)
        {
            if (ContextMap.ContainsKey(relPath))
            {
                IDOWContext ctx = ContextMap[relPath];
                ContextMap.Remove(relPath);//avoid memory leak
                return ctx;
            }
            return null;
        }

        /// <summary>
        /// UploadAsycnCompleted
        /// This method is called for each upload via community service
        /// </summary>
        /// <param name="par"></param>
        private void UploadAsyncCompleted(EntryServerInfo par)
        {
            // Upload callback, run when a transfer started by PushObject ends. It resolves the row
            // by path or old path, in the starting context or a new one, and records either a
            // failure for the retry queue or a success in the row. It takes the Updating lock,
            // which PushObject has released by then.
            lock (DbHelper.Updating)
            {
                bool hasNewContext = false;
                IDOWContext ctx = null;

                try
                {
                    string key = PathConverter.AbsoluteToRelative(par.RealPath);
                    ctx = getContextByPath(key);
                    if (ctx == null) // sometimes this method is called twice... and the context has been removed with first call
                    {
                        ctx = DbHelper.GetNewContext();
                        hasNewContext = true;
                    }
                    MetaData md = DbHelper.GetMetaDataByPath(ctx, key);
                    if (md == null)
                    {
                        md = DbHelper.GetMetaDataByOldPath(ctx, key);
                    }
                    if (md == null)
                    {
                        return;
                    }

                    // On failure, HasError makes PerformPushAction return false once WaitForUpload
                    // ends, and the row is saved with IsUploading cleared.
                    if (par.HasError)
                    {
                        HasError = true;
                        md.IsUploading = false;
                        if (par.ServerException != null)
                        {
                            // The storage-limit code 507 stops synchronization on a separate
                            // thread; StopSynchronizing sleeps one second before switching the
                            // connection, so this callback does not wait for it. Any other server
                            // error is shown to the user only when the path is already in the
                            // retry queue. Example: if A\x.txt fails twice with another code, the
                            // first failure is logged and queued, and the second warns the user.
                            if (par.ServerException.GetNumericCode() == 507 || queue.TryGetValue(md.PathString, out Tuple<DateTime, DateTime> t))
                            {
                                if (par.ServerException.GetNumericCode() == 507)
                                {//STOP sync, if storage limit is exceeded
                                    Thread t1 = new Thread(new ParameterizedThreadStart(StopSynchronizing));
                                    t1.Start(par);
                                }
                                else
                                {
                                    Log.Write(LogSource, LogLevel.Error, "Upload exception: " + par.DowId + "\n" + par.ServerException, par.ServerException + " " + par.RealPath, par.ServerException.GetNumericCode());
                                    Log.WarnUser(new Warning(WarningEnum.UnexpectedError, par.ServerException.ToString(), par.RealPath, par.ServerException.GetNumericCode(), par.DowId));
                                }
                            }
                            else
                            {
                                Log.WriteError(LogSource, "Upload exception: " + par.ServerException + " " + par.RealPath + " " + par.DowId);
                            }
                        }
                        else if (par.CustomException != null)
                        {
                            Log.WriteException(LogSource, "Upload exception:", par.CustomException, par.RealPath, par.DowId);
                        }
                        // GetOrAdd keeps the first timestamps when the path is already queued.
                        queue.GetOrAdd(md.PathString, new Tuple<DateTime, DateTime>(DateTime.Now, DateTime.Now));//Add for Retry
                        DbHelper.SaveChanges(ctx, true);
                        return;
                    }

                    // A success removes the path from the retry queue, so a later failure counts
                    // as a first one again.
                    queue.TryRemove(md.PathString, out Tuple<DateTime, DateTime> _); // Remove from Retry

                    md.LastSynchronizationRemote = par.ComEntry.TryGetChangeDate();
                    md.LastSynchronizationLocal = md.LastModified;
                    FileInfo file = new FileInfo(par.RealPath);
                    // The size is taken from the file on disk, or from the server entry if the
                    // file is no longer there.
                    md.FileSize = file.Exists ? file.Length : par.ComEntry.fileSize;
                    md.IsRecreated = false;
                    md.IsUploading = false;
                    md.HashValue = par.Hash;
                    if(par.DowId != null)
                    {
                        md.DowId = par.DowId;
                    }

                    try
                    {
                        // Refresh with ClientWins keeps these in-memory changes while bringing the
                        // entity in line with the store. Any error is ignored, and the save below
                        // proceeds.
                        DbHelper.Refresh(ctx, RefreshMode.ClientWins, md);
                    }
                    catch
                    {
                    }
                    try
                    {
                        DbHelper.SaveChanges(ctx, true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError(LogSource, e.ToString());
                        // On an UpdateException of exactly that type, the entity is reloaded with
                        // StoreWins, which discards the values set above. Other exceptions are
                        // only logged.
                        if (e.GetType() == typeof(UpdateException))
                        {
                            ctx.Refresh(RefreshMode.StoreWins, md);
                        }
                    }

                    // The notification and the status update happen only when the row now reads as
                    // synchronized.
                    if (md.IsSynchronized)
                    {
                        if (Manager.StatusInfo != null)
                        {
                            Manager.StatusInfo.CompletedElement = par.RealPath;
                            Manager.StatusInfo.Process = SyncProcess.Push;
                        }
                        OnElementSynchronized(par.RealPath);
                    }
                    return;
                }
                finally
                {
                    // Clearing IsUploading releases WaitForUpload on the synchronizing thread. It
                    // happens last, so that thread reads HasError only after it has been set.
                    IsUploading = false;
                    if (hasNewContext && ctx != null)
                    {
                        ctx.Dispose();
                    }
                }
            }
        }

        //PullEntry, from Connection to local file
        private bool PullEntry(IDOWContext ctx, ComEntry ce)
        {
            // Pulls one server entry. Folders are created locally at once; files start an
            // asynchronous download whose outcome arrives in DownloadAsyncCompleted. A null entry,
            // or a file that would leave too little disk space, returns false without any change.
            if (ce == null)
            {
                return false;
            }
            if (CheckFileTooLarge(ce))
            {
                return false;
            }

            string path = PathConverter.GetPathFromUrl(ce.url);
            string relPath = PathConverter.AbsoluteToRelative(path);

            lock (DbHelper.Updating)
            {
                DbHelper.OpenConnection(ctx);

                try
                {
                    using (DbTransaction tx = DbHelper.BeginTransaction(ctx))
                    {
                        MetaData target = null;
                        try
                        {
                            // getMetaDataForPull finds or creates the row for this path and id.
                            // Both local times are set to the same now, so the row does not look
                            // locally changed after the pull.
                            target = getMetaDataForPull(ctx, relPath, ce);
                            DateTime now = SyncHelper.GetNow();
                            target.LastSynchronizationLocal = now;
                            target.LastModified = now;
                            //folder
                            if (target.IsFolder)
                            {
                                // Creating empty folder
                                if (!FileSystemService.ExistsDirectory(path))
                                {
                                    // Ignore events are added before the folder is created, so the
                                    // watcher does not report the create, the folder's change or
                                    // its parent's change as local edits. The cast to long needs a
                                    // DowId, which getMetaDataForPull sets from ce.id.
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Create, path);
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, path);
                                    string parentPath = Path.GetDirectoryName(path);
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, parentPath);
                                    Log.Trace(LogSource, "Creating local folder", path, target.DowId);
                                    OfflineFileHelper.CreateDirectory((long)target.DowId, path);
                                }
                                if (FileSystemService.ExistsDirectory(path))
                                {
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, path);
                                    target.LastWriteTime = ce.TryGetLastWriteTime();
                                    FileSystemService.SetLastWriteTimeUtc(true, path, ce.TryGetLastWriteTime());
                                }
                                DbHelper.SaveChanges(ctx, true);
                                tx.Commit();
                            }

                            //file
                            else
                            {
                                // Hidden files are not downloaded; their row is removed and the
                                // pull counts as done.
                                if (OfflineFileHelper.CheckPathIsHiddenFile(path))
                                {
                                    Log.Trace(LogSource, "Ignore file download: ", ce.url, ce.id);
                                    DbHelper.DeleteMetaData(ctx, target);
                                    DbHelper.SaveChanges(ctx, true);
                                    tx.Commit();
                                    return true; //nothing more to do...
                                }

                                // The path is announced as changed while the download runs, and
                                // DownloadAsyncCompleted reports it synchronized when it ends in
                                // step.
                                OnElementChanged(path);
                                target.FileSize = ce.fileSize;
                                // IsUploading on the row marks any transfer, downloads included,
                                // and DownloadAsyncCompleted clears it.
                                target.IsUploading = true;
                                DbHelper.SaveChanges(ctx, true);

                                bool fileExists = FileSystemService.ExistsFile(path);

                                // Events for replacing an existing file, for creating it and for
                                // changing its parent are ignored. The file's own change events
                                // are ignored until DownloadAsyncCompleted ends the permanent
                                // ignore.
                                if (fileExists)
                                {
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Delete, path);
                                }
                                FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Create, path);
                                string parentPath = Path.GetDirectoryName(path);
                                FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, parentPath);
                                FileSystemHelper.AddPermanentIgnoreEvent(MetaDataEventType.Change, path);

                                IsUploading = true;
                                if (Manager.StatusInfo != null)
                                {
                                    Manager.StatusInfo.CurrentElement = PathConverter.RelativeToAbsolute(target.PathString);
                                    Manager.StatusInfo.Process = SyncProcess.Pull;
                                }
                                // Registered before Download so that DownloadAsyncCompleted, keyed
                                // by the relative path, finds this context.
                                ContextMap.Add(target.PathString, ctx);//add flag, to handle download completed with own DB context

                                Log.Trace(LogSource, "Downloading file", path, target.DowId);
                                Result result = CommunicationService.Download(ce, path, DownloadAsyncCompleted, null);
                                // An error reported when the download is started rolls back the
                                // row and withdraws the ignore events through HandleDownloadError,
                                // which also sets HasError.
                                if (result.ServerEx != null)
                                {
                                    DbHelper.Rollback(ctx, tx, target);
                                    HandleDownloadError(result, ce, fileExists, path, parentPath);
                                    IsUploading = false;
                                    return false;
                                }
                                tx.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogSource, LogLevel.Error, "Pull exception: " + e.ToString());
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);
                }
            }
            // Also reached when a download has only started; its outcome comes through HasError.
            return true;
        }

        /// <summary>
        /// Finds or creates the row that receives a pulled element. Order: the row at relPath if it
        /// already has ce.id; else the row with ce.id, moved to relPath after any other row at
        /// relPath is deleted; else the row at relPath, given ce.id; else a new row. Example: a row
        /// at A\x.txt with DowId 7, ce.id 9, and a row with DowId 9 at B\x.txt: the first row is
        /// deleted and the second is moved to A\x.txt.
        /// </summary>
        private MetaData getMetaDataForPull(IDOWContext ctx, string relPath, ComEntry ce)
        {
            MetaData target = DbHelper.GetMetaDataByPath(ctx, relPath);

            if (target != null && target.DowId != null)
            {
                if (target.DowId == ce.id)
                {
                    return target; // OK.
                }
            }

            MetaData byId = DbHelper.GetMetaDataByDowId(ctx, ce.id);
            if (byId != null) // Exists a MetaData with the DOW ID
            {
                /* NOTE: possible scenario
                * A new file is created with user specific settings when it is synchronized first (e.g. on Windows is the file owner the user which
                * has created it on the local side). After file upload is finished the offline component requests the new DOWID for the md instance
                * the new id is filled into the md instance, which could overwrite an existing md instance with an existing id → remove the existing entry
                */
                if (target != null && target.Id != byId.Id)
                {//fix referring id for INSERT
                    DbHelper.DeleteMetaData(ctx, target);
                    DbHelper.SaveChanges(ctx, false);
                }
                byId.PathString = relPath;
                DbHelper.SaveChanges(ctx, false);
                return byId;
            }

            // MetaData not exists: insert new
            if (target == null)
            {
                target = new MetaData();
                target.DowId = ce.id;
                target.PathString = relPath;
                target.IsFolder = !ce.isfile;
                DbHelper.AddMetaData(ctx, target);
                DbHelper.SaveChanges(ctx, false);
            }
            else if (target.DowId != ce.id)
            {
                target.DowId = ce.id;
                DbHelper.SaveChanges(ctx, false);
            }

            return target;
        }

        // MoveObject, from Connection to local file
        private bool MoveEntry(IDOWContext ctx, ComEntry ce, string oldPath)
        {
            // Moves a local element to follow a server move; path is the new local path from
            // ce.url, and oldPath is the current one. It creates missing parents, moves aside any
            // other element at the destination, moves the element with matching ignore events,
            // updates the row, and unmaps the old parent from selective sync once the connection
            // is closed. Returns false when nothing is at oldPath.
            if (ce == null)
            {
                return false;
            }

            lock (DbHelper.Updating)
            {
                string path = PathConverter.GetPathFromUrl(ce.url);
                string relPath = PathConverter.AbsoluteToRelative(path);
                string oldRelPath = PathConverter.AbsoluteToRelative(oldPath);
                Log.WriteInfo(LogSource, "Try move element to " + relPath + " from " + oldRelPath + " ...");
                if (relPath.Equals(oldRelPath))
                {
                    Log.WriteInfo(LogSource, "Do not move: same path detected" + relPath);
                    return true; // missunderstanding of metadata - do not try to recreate it all, because it breaks locking
                }

                //create parent directories, because of MOVE when parent is not created first
                if (!CreateParentDirectories(path))
                {
                    OnElementSynchronized(path);//probably System full exception
                    return false;
                }

                // The old parent path to unmap from selective sync. It is decided inside the
                // transaction but applied in the finally after the connection is closed, and it is
                // reset to null if the move fails.
                string keepSelectiveSyncEntry = null;

                DbHelper.OpenConnection(ctx);

                try
                {
                    using (DbTransaction tx = DbHelper.BeginTransaction(ctx))
                    {
                        MetaData target = null;

                        try
                        {
                            bool isFile = FileSystemService.ExistsFile(oldPath);

                            // Target exists
                            if (isFile || FileSystemService.ExistsDirectory(oldPath))
                            {
                                // A rename that only changes letter case compares equal here, so
                                // the element at the new path is the same one and is not moved
                                // aside. Example: Docs\Test.txt to Docs\test.txt.
                                if (!oldRelPath.Equals(relPath, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    // Target exists at new location
                                    if (FileSystemService.ExistsFile(path) || FileSystemService.ExistsDirectory(path))
                                    {
                                        // Another element already at the destination is first
                                        // renamed with a counter suffix, so the move does not
                                        // overwrite it.
                                        MoveLocalExistingFileOrFolder(ctx, relPath, path, isFile);
                                    }
                                }

                                // Try move
                                try
                                {
                                    Log.Trace(LogSource, "Moving element to " + relPath, oldRelPath, ce.id);
                                    // Depending on the file system, the move shows up either as
                                    // one move event or as a delete at oldPath plus a create at
                                    // path. The matching events are ignored, and they are removed
                                    // again in the catch if the move fails.
                                    if (FileSystemService.WillMoveTriggerMoveEvent(oldPath, path))
                                    {
                                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Move, path);
                                    }
                                    else
                                    {
                                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Delete, oldPath);
                                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Create, path);
                                    }
                                    FileSystemService.MoveSecure(!isFile, oldPath, path);
                                    // The row is resolved by the old path after the move, and is
                                    // then passed to MoveMetaData with the old and new relative
                                    // paths.
                                    target = getMetaDataForMove(ctx, oldRelPath, ce);
                                    if (target != null)
                                    {
                                        DbHelper.MoveMetaData(ctx, target, oldRelPath, relPath, true);
                                    }
                                    DbHelper.SaveChanges(ctx, true);
                                    OnElementMoved(oldPath, path);
                                    OnElementSynchronized(path);
                                    // UnmapPath returns the old parent only when nothing mapped
                                    // remains around it; the unmap itself waits for the finally.
                                    keepSelectiveSyncEntry = UnmapPath(ctx, oldRelPath);//Delay unmap to end of synchronization process
                                    tx.Commit();
                                }
                                catch (Exception e)
                                {
                                    keepSelectiveSyncEntry = null;//fallback, if exception of unmap is thrown
                                    DbHelper.Rollback(ctx, tx, target);
                                    if (FileSystemService.WillMoveTriggerMoveEvent(oldPath, path))
                                    {
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Move, path);
                                    }
                                    else
                                    {
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Delete, oldPath);
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Create, path);
                                    }
                                    Log.Write(LogSource, LogLevel.Error, "Error moving file: " + e.ToString(), oldPath);
                                    Log.WarnUser(e, e.Message, path);
                                    return false;
                                }
                                return true;
                            }

                            // Target not exists: no resulting fs event will be triggered
                            target = DbHelper.GetMetaDataByPath(ctx, oldRelPath);

                            // The stale row at the old path is dropped, and false is returned.
                            if (target != null)
                            {
                                DbHelper.DeleteMetaData(ctx, target);
                                DbHelper.SaveChanges(ctx, true);
                            }

                            return false;
                        }
                        catch (Exception e)
                        {
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Move exception:{0}", e);
                    Log.Write(LogSource, LogLevel.Error, "Move exception: " + e.ToString());
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);

                    if (keepSelectiveSyncEntry != null)
                    {
                        Log.Trace(LogSource, "unmap old path after MOVE, because no mapped element nomore: " + keepSelectiveSyncEntry, null);
                        Manager.Connection.UnmapPath(PathConverter.RelativeToAbsolute(keepSelectiveSyncEntry), true, false);
                    }
                }
            }
        }

        /// <summary>
        /// The row at the old path wins. Any other row holding ce.id is deleted, and the old-path
        /// row takes ce.id. Without a row at that path, the row with ce.id, if any, is used.
        /// </summary>
        private MetaData getMetaDataForMove(IDOWContext ctx, string path, ComEntry ce)
        {
            MetaData target = DbHelper.GetMetaDataByPath(ctx, path);

            if (target != null)
            {
                MetaData byId = DbHelper.GetMetaDataByDowId(ctx, ce.id);
                if (byId != null && target.Id != byId.Id)
                {
                    DbHelper.DeleteMetaData(ctx, byId);
                    DbHelper.SaveChanges(ctx, true);
                }
                if (target.DowId == null || target.DowId != ce.id)
                {
                    target.DowId = ce.id;
                    DbHelper.SaveChanges(ctx, true);
                }
                return target;
            }

            return DbHelper.GetMetaDataByDowId(ctx, ce.id);
        }

        /// <summary>
        /// Frees destinationPath by renaming the element already there with a counter suffix. Its
        /// row at relDestinationPath is deleted. No ignore event is registered for this rename.
        /// </summary>
        private void MoveLocalExistingFileOrFolder(IDOWContext ctx, string relDestinationPath, string destinationPath, bool isFile)
        {
            string newDestinationPath = destinationPath;
            int count = 0;
            if (FileSystemService.ExistsFile(newDestinationPath))
            {
                while (FileSystemService.ExistsFile(newDestinationPath))
                {
                    count++;
                    // Example: with C:\Off\a.txt and C:\Off\a(1).txt present, the file is renamed
                    // to a(2).txt.
                    newDestinationPath = Path.GetDirectoryName(destinationPath) + "\\" + Path.GetFileNameWithoutExtension(destinationPath) + "(" + count + ")" + Path.GetExtension(destinationPath);
                }
            }
            else if (FileSystemService.ExistsDirectory(newDestinationPath))
            {
                while (FileSystemService.ExistsDirectory(newDestinationPath))
                {
                    count++;
                    // Folders get the counter appended to the whole name, so C:\Off\dir becomes
                    // C:\Off\dir(1).
                    newDestinationPath = destinationPath + "(" + count + ")";
                }
            }
            else
            {
                return;
            }

            if (count == 0)
            {
                return;
            }

            // The row at the destination path is removed, leaving the path free for the incoming
            // element's row; the renamed element is left without a row here.
            MetaData targetTemp = DbHelper.GetMetaDataByPath(ctx, relDestinationPath);
            if (targetTemp != null)
            {
                DbHelper.DeleteMetaData(ctx, targetTemp);
                DbHelper.SaveChanges(ctx, true);
            }

            FileSystemService.MoveSecure(!isFile, destinationPath, newDestinationPath);
        }

        /// <summary>
        /// Returns the parent of a moved-away path when that parent may leave selective sync. The
        /// parent must exist in the database, must not be mapped, and must have no mapped children
        /// and no mapped ancestor. Otherwise the result is null, and nothing is unmapped.
        /// </summary>
        private string UnmapPath(IDOWContext ctx, string path)
        {
            /*
             * Parent folder could theoretically contain selective sync tables.
             * If parent would be removed from selective sync table the child folders would not be synchronized
             */
            MetaData parent = DbHelper.GetParent(ctx, path);
            if (parent == null)
            {
                return null;//only necessary in tests
            }

            if (parent.IsMappedFolder)
            {
                return null; // do not unmap: Is mapped folder
            }

            //is not allowed to unmap a node, even if it is a file, because DELETE message could come several seconds later
            if (DbHelper.CountMappedChildrenFrom(ctx, parent.PathString) > 0)
            {
                return null; // do not unmap: Has mapped children - - file/folder could recreated soon in the synchronized folder
            }

            //This should be covered by checking if there are mapped subfolders
            foreach (MetaData grandParent in DbHelper.GetParents(ctx, parent.PathString))
            {
                if (grandParent.IsMappedFolder)
                {
                    return null; // do not unmap: Has mapped subfolder (grand parent is mapped)
                }
            }
            return parent.PathString;
        }

        /// <summary>
        /// Deletes an element locally because the server deleted it. The row and, for folders,
        /// every child row are removed in the transaction. A folder is first moved into a fresh
        /// folder under DeleteDirectory and the transaction is committed, and then the moved copy
        /// is deleted. A file is deleted in place before the commit. Returns false when no row
        /// exists for the path.
        /// </summary>
        private bool DeleteEntry(IDOWContext ctx, string path)
        {
            lock (DbHelper.Updating)
            {
                DbHelper.OpenConnection(ctx);

                try
                {
                    using (DbTransaction tx = DbHelper.BeginTransaction(ctx))
                    {
                        MetaData target = null;

                        try
                        {
                            string relPath = PathConverter.AbsoluteToRelative(path);

                            target = DbHelper.GetMetaDataByPath(ctx, relPath);
                            if (target == null)
                            {
                                return false;
                            }

                            Log.Trace(LogSource, "Deleting element locally from the filessystem: ", target.PathString, target.DowId);

                            DbHelper.DeleteMetaData(ctx, target);

                            string parentPath = Path.GetDirectoryName(path);
                            if (target.IsFolder)
                            {
                                foreach (MetaData child in DbHelper.GetChildrenFrom(ctx, relPath))
                                {
                                    DbHelper.DeleteMetaData(ctx, child);
                                }
                                DbHelper.SaveChanges(ctx, true);
                                if (FileSystemService.ExistsDirectory(path))
                                {
                                    // Picks a free name under DeleteDirectory: Tmp, then Tmp1,
                                    // Tmp2 and so on.
                                    string tmp = Path.Combine(DeleteDirectory, "Tmp");
                                    int i = 1;
                                    while (FileSystemService.ExistsDirectory(tmp))
                                    {
                                        tmp = Path.Combine(DeleteDirectory, "Tmp" + i);
                                        i++;
                                    }
                                    try
                                    {
                                        //Backup folder
                                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Delete, path);
                                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, parentPath);
                                        // Moving the folder out first means the commit only
                                        // happens once the folder has left its place. If the move
                                        // throws, the row deletions are rolled back and the ignore
                                        // events withdrawn.
                                        FileSystemService.Move(true, path, tmp);
                                        tx.Commit();
                                        OnElementSynchronized(path);

                                        //Delete folder
                                        FileSystemService.DeleteDirectory(tmp, true, false);
                                        Log.Trace(LogSource, "DELETED from the filessystem: ", target.PathString, target.DowId);
                                        return true;
                                    }
                                    catch (Exception e)
                                    {
                                        DbHelper.Rollback(ctx, tx, target);
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Delete, path);
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Change, parentPath);
                                        Log.Write(LogSource, LogLevel.Error, "Error deleting directory: " + e.Message, path);
                                        Log.WarnUser(e, e.Message, path);
                                        return false;
                                    }
                                }
                                tx.Commit();
                            }
                            else
                            {
                                // The row deletion is saved and the events are ignored before the
                                // file is deleted; a failure rolls both back.
                                if (FileSystemService.ExistsFile(path))
                                {
                                    DbHelper.SaveChanges(ctx, true);
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Delete, path);
                                    FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Change, parentPath);
                                    try
                                    {
                                        Log.Write(LogSource, LogLevel.Info, "DELETE: " + path);
                                        FileSystemService.DeleteFile(path, false);
                                        tx.Commit();
                                        OnElementSynchronized(path);
                                    }
                                    catch (Exception e)
                                    {
                                        DbHelper.Rollback(ctx, tx, target);
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Delete, path);
                                        FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Change, parentPath);
                                        Log.Write(LogSource, LogLevel.Error, "Error deleting file: " + e.ToString(), path);
                                        Log.WarnUser(e, e.Message, path);
                                        return false;
                                    }
                                }
                                else
                                {
                                    Log.Write(LogSource, LogLevel.Debug, "Element to delete does not exist.", path);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            DbHelper.Rollback(ctx, tx, target);
                            throw e;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Delete exception:{0}", e);
                    Log.Write(LogSource, LogLevel.Error, "Delete exception: " + e.ToString());
                    return false;
                }
                finally
                {
                    DbHelper.CloseConnection(ctx);
                }
            }
            return true;
        }

        /// <summary>
        /// Download callback for a transfer started by PullEntry. It resolves the row by path, in
        /// the starting context or a new one. On failure it withdraws PullEntry's ignore events and
        /// drops the row when no file is left; on success it stamps times, size and hash.
        /// Afterwards it sets the write time and access rule, ends the permanent change-ignore and
        /// releases the queued events.
        /// </summary>
        private void DownloadAsyncCompleted(EntryServerInfo par)
        {
            lock (DbHelper.Updating)
            {
                IDOWContext ctx = null;
                bool hasNewContext = false;

                try
                {
                    MetaData md = null;
                    try
                    {
                        string key = PathConverter.AbsoluteToRelative(par.RealPath);
                        ctx = getContextByPath(key);
                        if (ctx == null)
                        {
                            ctx = DbHelper.GetNewContext();
                            hasNewContext = true;
                        }
                        md = DbHelper.GetMetaDataByPath(ctx, key);
                        if (md == null)
                        {
                            return;
                        }
                        if (par.HasError)
                        {
                            md.IsUploading = false;
                            bool fileExists = FileSystemService.ExistsFile(par.RealPath);

                            if (fileExists)
                            {
                                FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Delete, par.RealPath);
                            }
                            FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Create, par.RealPath);
                            string parentPath = Path.GetDirectoryName(par.RealPath);
                            FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Change, parentPath);
                            FileSystemHelper.RemovePermanentIgnoreEvent(MetaDataEventType.Change, par.RealPath);
                            if (par.CustomException != null)
                            {
                                Log.WriteException(LogSource, "Download exception: ", par.CustomException, par.RealPath, par.DowId);
                                Log.WarnUser(par.CustomException, par.CustomException.Message, par.RealPath, null, par.DowId);
                            }
                            if (par.ServerException != null)
                            {
                                // A NotFound error does not fail the pull action, and the user
                                // warning receives a NotFound flag. Any other server error sets
                                // HasError.
                                HasError = par.ServerException.Code != ServerExceptionType.NotFound;
                                Log.WriteException(LogSource, "Download exception: ", par.ServerException, par.RealPath, par.DowId);
                                Log.WarnUser(par.ServerException, par.ServerException.Message, par.RealPath, null, par.DowId, par.ServerException.Code == ServerExceptionType.NotFound);
                            }

                            // A failed download that left no file behind also removes the row, so
                            // no row remains for a file that does not exist.
                            if (!fileExists)
                            {
                                DbHelper.DeleteMetaData(ctx, md);
                            }

                            DbHelper.SaveChanges(ctx, true);
                            OnElementSynchronized(par.RealPath);
                            return;
                        }
                        md.OldPathString = null;
                        md.IsUploading = false;
                        md.IsNotExisting = false;
                        if (par.ComEntry != null)
                        {
                            // The downloaded file's length is compared with the size the server
                            // announced. On a mismatch the local length is recorded and the server
                            // is asked again; the fresh entry replaces par.ComEntry only if its
                            // hash equals the downloaded hash, so the timestamps come from the
                            // version actually on disk.
                            FileInfo file = new FileInfo(par.RealPath);
                            /*WORKAROUND: DRIV-350 - DRIV-352 - DRIV-354*/
                            if (file.Length != par.ComEntry.fileSize)
                            {
                                md.FileSize = file.Length;
                                ComEntry refreshedEntry = new ComEntry(Manager.GetUrlFromRelativePath(key, true), true);
                                /*
                                 *  Timing problem: server entry has been changed after pull was finished - and the entry was not properly updated in database because of unmapping in pull process
                                 *  (MetaData could not be read at this point any files/folder have been unmapped)
                                 *  to prevent PULL <-> PUSH conflict refresh the entry to actual server version
                                 *  example case: file userinfo.txt has been pushed to the server, the push process has been paused by downloading other.txt, and other.txt has been unmapped.
                                 *  after the push is complete, the entry has to be actualized to prevent a CONFLICT in the next cycle
                                 */
                                if (CommunicationService.Exists(refreshedEntry).ServerEx == null && refreshedEntry.hash == par.Hash)
                                {
                                    Log.Trace(LogSource, "PULL no more actual server information found in download completed: set actual values to prevent PULL-CONFLICT", par.RealPath, md.DowId);
                                    par.ComEntry = refreshedEntry;
                                }
                            }
                            // Both local times are set to now, as in PullEntry, so the file does
                            // not read as locally changed.
                            DateTime now = SyncHelper.GetNow();
                            md.LastSynchronizationLocal = now;
                            md.LastModified = now;
                            md.LastSynchronizationRemote = par.ComEntry.TryGetChangeDate();
                            md.LastWriteTime = par.ComEntry.TryGetLastWriteTime();
                        }

                        // The hash of the downloaded content is stored even when the callback
                        // carried no ComEntry.
                        md.HashValue = par.Hash;
                        DbHelper.SaveChanges(ctx, true);
                    }
                    finally
                    {
                        // Cleared before the write time and access rule are applied below, so the
                        // waiting thread can resume while that work is still being done.
                        IsUploading = false;
                    }

                    if (md != null)
                    {
                        if (md.IsSynchronized)
                        {
                            if (Manager.StatusInfo != null)
                            {
                                Manager.StatusInfo.CompletedElement = par.RealPath;
                                Manager.StatusInfo.Process = SyncProcess.Pull;
                            }
                            OnElementSynchronized(par.RealPath);
                        }

                        // The file's write time is set to the server's, and the current Windows
                        // user is granted full control on it. Any failure here is only logged.
                        if (FileSystemService.ExistsFile(par.RealPath))
                        {
                            try
                            {
                                // The cast fails if LastSynchronizationRemote is null, which the
                                // catch below logs. The value is used only when no ComEntry came
                                // back with the callback.
                                DateTime writeTime = (DateTime)md.LastSynchronizationRemote;
                                if(par.ComEntry != null)
                                {
                                    writeTime = par.ComEntry.TryGetLastWriteTime();
                                }
                                FileSystemService.SetLastWriteTimeUtc(false, par.RealPath, writeTime);
                                FileSecurity sec = FileSystemService.GetFileAccessControl(par.RealPath);
                                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                                {
                                    sec.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
                                }
                                FileSystemService.SetFileAccessControl(par.RealPath, sec);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteError(LogSource, ex.ToString());
                            }
                        }
                    }

                    FileSystemHelper.TerminatePermanentIgnoreEvent(MetaDataEventType.Change, par.RealPath, DateTime.Now.AddMilliseconds(100));//use little delay (beause of expanding OS timestamps after file system changed event)
                    // Hands the file-system events held back during the download to the event queue,
                    // now that the ignore window is set.
                    FileSystemHelper.FillQueue();

                    return;
                }
                finally
                {
                    if (ctx != null && hasNewContext)
                    {
                        ctx.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the ignore events that PullEntry registered before starting the download, and
        /// sets HasError so the pull action fails.
        /// </summary>
        private void HandleDownloadError(Result result,ComEntry ce,bool fileExists,string path,string parentPath)
        {
            HasError = true;

            if (fileExists)
            {
                FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Delete, path);
            }
            FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Create, path);
            FileSystemHelper.RemoveIgnoreEvent(MetaDataEventType.Change, parentPath);
            FileSystemHelper.RemovePermanentIgnoreEvent(MetaDataEventType.Change, path);
            Log.Write(LogSource, LogLevel.Error, "Error downloading file: " + result.ServerEx.Message, ce.url, result.ServerEx.GetNumericCode(), ce.id);
            Log.Write(LogSource, LogLevel.Error, result.ServerEx.StackTrace);
            Log.WarnUser(result.ServerEx, result.ServerEx.Message, ce.url, result.ServerEx.GetNumericCode(), ce.id);
        }

        /// <summary>
        /// Makes sure every folder between the offline root and path exists locally with its server
        /// id, creating missing folders from the server. It uses its own context, so the rows it
        /// adds are saved apart from the caller's transaction. Returns false on any server error or
        /// creation failure.
        /// </summary>
        private bool CreateParentDirectories(string path)
        {
            //all parents from createDirectory or pull element queue
            //which should be set during this synchronization should be read from
            //db to check that they really exists otherwise folders are created here
            //and the other sync...

            List<string> parents = new List<string>();
            // Example: path C:\Off\a\b\c.txt with root C:\Off collects C:\Off\a\b and then
            // C:\Off\a, and Reverse makes creation run top-down. The loop stops at the root or,
            // for a path outside it, when GetDirectoryName returns null at the drive root.
            string p = Path.GetDirectoryName(path);
            string offlineRoot = PathConverter.OfflinePath;
            for (; p != null && !p.Equals(offlineRoot); p = Path.GetDirectoryName(p))
            {
                parents.Add(p);
            }
            parents.Reverse();

            using (IDOWContext ctx = DbHelper.GetNewContext())
            {
                foreach (string pathp in parents)
                {
                    /* Check on disk if directory exists - when directory is stored in metadata but it's creation
                    / has not been started (not cached before), then it has to be restored from database
                    / If is does not exist in database... someone dreamed us this folder → RETHINK! (after first call)
                    */
                    if (FileSystemService.ExistsDirectory(pathp))
                    {
                        // An existing folder is skipped only when ReadByFolderPath yields an id
                        // for it. A folder without an id is checked against the server and passed
                        // to CreateDirectory with the server id.
                        long? testId = OfflineFileHelper.ReadByFolderPath(pathp);
                        if (testId != null)
                        {
                            continue;
                        }
                    }
                    string relativePath = PathConverter.AbsoluteToRelative(pathp);

                    ComEntry ce = new ComEntry(PathConverter.GetUrlFromPath(pathp, true), true);
                    // The folder must exist on the server. Any error, NotFound included, stops the
                    // whole chain with false.
                    if (CommunicationService.Exists(ce).ServerEx != null)
                    {//Error response from server
                        return false;
                    }

                    try
                    {
                        MetaData md = DbHelper.GetMetaDataByPath(ctx, relativePath);
                        if (md == null)
                        {
                            // Eventually the folder is stored in the DB already but is not mapped to file system
                            md = new MetaData()
                            {
                                DowId = ce.id,
                                IsFolder = true,
                                PathString = relativePath,
                                IsMappedFolder = false
                            };
                            if (md.DowId == 0)
                            {
                                md.DowId = null; //prevent insertion of 0 id
                            }
                            DbHelper.AddMetaData(ctx, md);
                            DbHelper.SaveChanges(ctx, true);
                        }
                        // The create event is ignored before the folder is created, so the watcher
                        // does not report it as a local change.
                        FileSystemHelper.AddIgnoreEvent(MetaDataEventType.Create, pathp);
                        OfflineFileHelper.CreateDirectory(ce.id, pathp);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError(LogSource, "Error creating parent: " + e.ToString());
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when the download would leave less than 15 MiB (15 * 1024 * 1024 bytes) free on the
        /// offline drive. Example: 100 MiB free and a 90 MiB file leave 10 MiB, so the file counts
        /// as too large.
        /// </summary>
        private bool IsFileTooLarge(long fileSize)
        {
            long diskFreeSpace = FileSystemService.GetFreeSpace(PathConverter.DriveLetter);

            if ((diskFreeSpace - fileSize) < (15 * 1024 * 1024)) // not enough disk space.
            {
                return true;
            }
            return false;
        }

        private bool CheckFileTooLarge(ComEntry ce)
        {// Check if we have enough space to download file
            // Folders never count as too large; a file that does is skipped with a user warning.
            if (ce.isfile && IsFileTooLarge(ce.fileSize))
            {
                Log.Write(LogSource, LogLevel.Debug, "Not enough disk space for download, skipping file.", ce.url, null, ce.id);
                Log.WarnUser(new Warning(WarningEnum.NotEnoughDiskSpace));
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Applies the user's choice for each conflict in one new context. Push fetches the row
        /// again and pushes a delete, a move and/or the content. Pull deletes locally, moves and
        /// pulls, or drops a tombstoned row and pulls fresh. Keep secures the local copy before
        /// pulling.
        /// </summary>
        public void SolveConflicts(List<ConflictObject> conflicts)
        {
            using (IDOWContext ctx = DbHelper.GetNewContext())
            {
                foreach (ConflictObject o in conflicts)
                {
                    switch (o.Solution)
                    {
                        case ConflictObject.SolveAction.PushToServer: // Move or overwrite server file with local change
                            {
                                Log.Write(LogSource, LogLevel.Debug, "Solving conflict - PUSH to server: " + o.ToString());
                                // The row is fetched again in this context, by Id or else by path,
                                // since the conflict holds the row from the context that detected
                                // it.
                                MetaData target = DbHelper.GetMetaDataById(ctx, o.MetaData.Id);
                                if (target == null)
                                {
                                    target = DbHelper.GetMetaDataByPath(ctx, o.MetaData.PathString);
                                }
                                if (target == null)
                                {
                                    Log.Write(LogSource, LogLevel.Error, "No MetaData found in database!");
                                    continue;
                                }

                                // Update path if given
                                if (o.ComEntry != null && !target.PathString.Equals(PathConverter.GetRelativePathFromUrl(o.ComEntry.url)))
                                {
                                    // When the server copy sits at another path, that path is
                                    // stored as OldPathString, so the PushMove below moves the
                                    // server copy onto the local path before its content is
                                    // pushed.
                                    target.OldPathString = PathConverter.GetRelativePathFromUrl(o.ComEntry.url);
                                    DbHelper.SaveChanges(ctx, false);
                                }
                                else if (target.OldPathString != null)
                                {
                                    target.OldPathString = null;
                                    DbHelper.SaveChanges(ctx, false);
                                }

                                // WORKAROUND: handle push MOVE if the target should be DELETED (user delete the local selected file/folder before conflict stage)
                                if (target.IsDeleted)
                                {
                                    /* ISSUE: DRIV-141
                                     * Local file moved from A to B
                                     * Local file in A is deleted
                                     * User selects 'Push changes to server' (no other changes on the server)
                                     * Server contains the moved file with the name B
                                     * Server does not contain deleted file with name A
                                     * NOTE: Insert new entry must be created
                                     */
                                    PerformPushAction(ServerAction.PushDelete, ctx, target);
                                }
                                else
                                {
                                    /*ISSUE: DRIV-143 : Folder push fails if folder folder content has been changed localy */

                                    bool folderMove = false;// a folder move, in this case only one Push for parent folder, instead of child files

                                    // A folder only needs the move; a file is moved and then its
                                    // local content is pushed over the server copy.
                                    if (target.OldPathString != null)
                                    {
                                        if (target.IsFolder)
                                        {
                                            folderMove = true;
                                        }
                                        PerformPushAction(ServerAction.PushMove, ctx, target);
                                    }
                                    if (!folderMove)
                                    {
                                        PerformPushAction(ServerAction.Push, ctx, target);
                                    }
                                    WaitForUpload();
                                }
                            }
                            break;
                        case ConflictObject.SolveAction.PullFromServer: // Move or overwrite local file with server change
                            {
                                Log.Write(LogSource, LogLevel.Debug, "Solving conflict - PULL: " + o.ToString());
                                // A conflict without a ComEntry, as in CompareElements'
                                // server-deleted conflict, means that choosing the server side
                                // deletes the local element.
                                if (o.ComEntry == null) // Move to recycle bin
                                {
                                    PerformPullAction(ServerAction.PullDelete, ctx, Manager.GetComEntry(o.MetaData, false));
                                }
                                else if (!o.MetaData.IsDeleted)
                                {
                                    // The paths differ, so the local element is first moved to the
                                    // server's path, and then the server content is pulled there.
                                    if (!o.MetaData.PathString.Equals(PathConverter.GetRelativePathFromUrl(o.ComEntry.url)))
                                    { // Move changes from server if paths are not equal
                                        PerformPullAction(ServerAction.PullMove, ctx, o.ComEntry, PathConverter.RelativeToAbsolute(o.MetaData.PathString));
                                    }
                                    PerformPullAction(ServerAction.Pull, ctx, o.ComEntry);
                                }
                                else // Restore from local recycle bin
                                {
                                    // The tombstoned row is removed, so the pull starts from a
                                    // fresh row for the server element.
                                    MetaData md = DbHelper.GetMetaDataById(ctx, o.MetaData.Id);
                                    DbHelper.DeleteMetaData(ctx, md);
                                    DbHelper.SaveChanges(ctx, false);
                                    PerformPullAction(ServerAction.Pull, ctx, o.ComEntry);
                                }
                            }
                            break;
                        case ConflictObject.SolveAction.PullAndKeep: // Save local file and get changes from server
                            {
                                // The pull only happens when SecureFile returns a non-empty value
                                // for the local path; otherwise the conflict is left as it is.
                                Log.Write(LogSource, LogLevel.Debug, "Solving conflict - KEEP BOTH: " + o.ToString());
                                //check if local file or folder could be secured before pull
                                if (!string.IsNullOrEmpty(FileSystemHelper.SecureFile(PathConverter.RelativeToAbsolute(o.MetaData.PathString))))
                                {
                                    PerformPullAction(ServerAction.Pull, ctx, o.ComEntry);
                                }
                            }
                            break;
                    }
                    // Each conflict is saved and waited for, so a pending transfer from one
                    // conflict finishes before the next conflict starts.
                    DbHelper.SaveChanges(ctx, false);
                    WaitForUpload();
                }
            }
        }


        /// <summary>
        /// Polls IsUploading every 10 ms. When SyncStop is set, it clears the flag and returns
        /// without waiting for the callback.
        /// </summary>
        private void WaitForUpload()
        {
            while (IsUploading)
            {
                if (SyncStop)
                {
                    IsUploading = false;
                    return;
                }
                Thread.Sleep(10);
            }
        }
        #endregion // Private Methods

        /// <summary>
        /// Runs on its own thread, started from UploadAsyncCompleted for the storage-limit error.
        /// It clears the retry queue, raises the offline-exit event with ShowBalloonError as the
        /// action to run on the failing upload's info, waits one second for the balloon, and then
        /// switches synchronization for the connection.
        /// </summary>
        private void StopSynchronizing(object par)
        {
            queue.Clear();
            OfflineExitArgs e = new OfflineExitArgs();
            e.obj = par;
            e.action = new Action<object>(ShowBalloonError);
            GalneLor.Common.Data.OnOfflineExit(this, e);

            //Give time to display balloon
            Thread.Sleep(1000);

            Manager.GuiHelper.SwitchSynchronization(Manager.Connection.name);
        }

        /// <summary>
        /// Expects the EntryServerInfo that StopSynchronizing passed through OfflineExitArgs.obj.
        /// </summary>
        private void ShowBalloonError(object obj)
        {
            EntryServerInfo info = obj as EntryServerInfo;
            Log.Write(LogSource, LogLevel.Error, "Upload exception: " + info.DowId, "\n" + info.RealPath, 507);
            Log.WarnUser(new Warning(WarningEnum.QuotaExceeded, "", info.RealPath, 507, info.DowId));
        }

        /// <summary>
        /// Completes a move whose source and destination urls are equal. There is no server call:
        /// only the local sync time and the pending old paths are updated, and the remote sync time
        /// is left as it was.
        /// </summary>
        private void UpdateSameUrlMove(IDOWContext ctx, MetaData md)
        {
            /* NOTE: is necessary if an older client or this client has changed only character case (e.g. test.txt → TEST.txt) */
            Log.Trace(LogSource, "MOVE: source and destination are equal, no move required", md.PathString);
            md.LastSynchronizationLocal = md.LastModified;
            resetOldPathes(ctx, md);
        }

        /// <summary>
        /// Clears the pending move on the row and, for a folder, on every child row. Nothing is
        /// saved here; callers save afterwards or leave it to the next save in the same context.
        /// </summary>
        private void resetOldPathes(IDOWContext ctx, MetaData md)
        {
            md.OldPathString = null;
            if (md.IsFolder)
            {
                foreach (MetaData child in DbHelper.GetChildrenFrom(ctx, md.PathString))
                {
                    child.OldPathString = null;
                }
            }
        }

        private void revertOldPathes(IDOWContext ctx, MetaData md)
        {
            md.PathString = md.OldPathString;
            md.OldPathString = null;
            if (md.IsFolder)
            {
                foreach (MetaData child in DbHelper.GetChildrenFrom(ctx, md.PathString))
                {
                    child.PathString = md.OldPathString;
                    child.OldPathString = null;
                }
            }
        }
    }
}
