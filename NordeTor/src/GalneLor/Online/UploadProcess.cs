using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;

using GalneLor.Common;
using GalneLor.Logging;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Data.Database;

using static GalneLor.Common.Messages.ConnectionMessage;


namespace GalneLor.Online {
  /// <summary>
  /// Online upload handler: retrieve files saved to disk and whose meta-data entries are marked as "uploading",
  /// and perform upload. Additionally, it clears the "uploading" mark of meta-data entries whose files have been removed.
  /// </summary>
  public class UploadProcess {
    private const int TIMEOUT = 500;

    // To protect the initial tail of the files list
    private Semaphore UploadSemaphore = new Semaphore(1, 1);

    /// <summary>
    /// Keyed by working file path; a path already in the queue is not uploaded again until
    /// Completed removes it.
    /// </summary>
    protected ConcurrentDictionary<string, MetaData> queue = new ConcurrentDictionary<string, MetaData>();

    private int uploadEventCount = 0; 

    private OnlineConnectionImpl conn { get; set; }

    private ICommunicationService service { get; set; }

    protected UploadProcess(OnlineConnectionImpl nCon, ICommunicationService nService) {
      conn = nCon;
      conn.UploadEvent += StepUpload;
      service = nService;
    }

    /// <summary>
    ///   Step online Upload
    /// </summary>
    internal void StepUpload(object o, DirEntry pdir) {
      try {
        if (pdir != null) {
          // The upload works on a copy while clonedObject points back to the live entry, which
          // Completed updates.
          DirEntry dir = ObjectCopier.Clone(pdir); //clone
          dir.clonedObject = pdir;
          var md = conn.DBHelper.GetMetaDataByPath(pdir.path);
          // This counter counts uploads that are still pending; finalizeUpload processes the
          // delayed list only once it drops back to zero.
          Interlocked.Increment(ref uploadEventCount);
          ComEntryUpload(dir, md);
        }
      }
      catch (Exception ex) {
        Log.Write("ONLINE", GalneLor.Logging.LogLevel.Error, "Could not upload: " + pdir + " exception = " + ex.Message);
      }
    }

    internal static UploadProcess GetInstance(OnlineConnectionImpl con, ICommunicationService service) {
      return new UploadProcess(con, service);
    }

    private void uploadListDelayed() {
      // If we are not connected anymore then exit the upload routine
      if (conn.loaded > 0) {
        using (IDOWContext context = conn.DBHelper.GetNewContext()) {
          var uploadingEnties = conn.DBHelper.GetUploadingListDelayed(context, TIMEOUT);

          // Do not return files with WDPathString != null and not exists, because otherwise some files will
          // never be updated to the server and also because we need to clean meta-data.
          var toSave = false;
          foreach (var md in uploadingEnties) {
            if (md.WDPathString == null || !Common.Data.FileSystemService.ExistsFile(md.WDPathString)) {

              // Mark file as uploaded anyway - or we will repeat it uselessly
              md.IsUploading = false;
              md.WDPathString = null;
              toSave = true;
            }
            else {
              // Detached entries still to upload are read after the save and are not changed by
              // it.
              context.Detach(md);
            }
          }
          if (toSave) {
            context.SaveChanges();
          }

          foreach (var md in uploadingEnties) {
            // Without this call you can get an exception
            if (conn.loaded <= 0) {
              return;
            }

            // Make an update query on the server
            if (md.IsUploading)
              ComEntryUpload(md);
          }
        }
      }
    }

    /// <summary>
    /// Co: Creates ComEnty from MetaData and triggers a CO since this is no DirEntry the version will not be updated.
    /// </summary>
    /// <param name="md"></param>
    /// <returns></returns>
    private void ComEntryUpload(MetaData md) {

      var ce = md.GetComEntry();
      ce.url = conn.GetUrlFromPath(ce.url);
      ce.changeDate = md.LastModified;
      // Throws if either synchronization timestamp is null.
      ce.creationDate = md.LastSynchronizationLocal.Value;
      ce.lastWriteTime = md.LastSynchronizationRemote.Value;
      ComEntryUpload(ce, md);
    }

    /// <summary>
    /// Upload delayed file to the sever.
    /// This flag is set mainly when working file (MetaData.WDPathString) is a memory mapped file.
    /// </summary>
    /// <param name="ce">file or folder comentry</param>
    /// <param name="md">MetaData</param>
    private bool ComEntryUpload(ComEntry ce, MetaData md) {
      // Held until Completed or a failure path releases it, so only one upload runs at a time.
      UploadSemaphore.WaitOne();
      Interlocked.Decrement(ref uploadEventCount);
      if (queue.ContainsKey(md.WDPathString)) {
        // Releases the semaphore here because no upload callback will follow.
        UploadSemaphore.Release();
        return false; //No need to upload, processed during queue iteration
      }
      //Add was separated from if since add return true even value exists.
      queue.GetOrAdd(md.WDPathString, md); 
      DirEntry dir = null;
      if (ce.GetType() == typeof(DirEntry)) {
        dir = (DirEntry)ce;
      }
      try {
        //DirEntry - does not contains all the values sometimes.
        if (dir != null) {
          // Zero dates fall back to the entry's refresh and server timestamps.
          if (ce.changeDate.CompareTo(DateTime.MinValue) == 0) {
            ce.changeDate = dir.refreshStamp;
          }
          if (ce.creationDate.CompareTo(DateTime.MinValue) == 0) {
            ce.creationDate = dir.serverChangeTime;
          }
        }
        var withoutRename = true;
        var withoutChangeDate = false;
        var async = false;
        var r = service.Upload(ce, md.WDPathString, Completed, withoutRename, withoutChangeDate, async);
        if (r.ServerEx != null) {
          try {
            if (dir != null) {
              // Finishes the pending close with ACCESS_DENIED so the waiting request is not left
              // open.
              conn.EndOfTheClosePending(dir.pirp, dir, 0xc0000022 /* ACCESS_DENIED */);
            }
          } catch { }
          finally {
            releaseUploadSemaphore();
            Log.Write("ONLINE", GalneLor.Logging.LogLevel.Error,
              "Upload exception 11: " + r.ServerEx);
          }
          return false;
        }
      }
      catch (Exception ex) {
        Log.Write("ONLINE ", GalneLor.Logging.LogLevel.Error,
            "Upload exception 1: path" + md.WDPathString + "\n trace:" + ex.StackTrace);
        // No upload callback follows: the path leaves the queue, the semaphore is released and a
        // waiting close is failed as for an upload that reports an error.
        queue.TryRemove(md.WDPathString, out _);
        releaseUploadSemaphore();
        if (dir != null)
          conn.EndOfTheClosePending(dir.pirp, dir, 0xc0000022 /* ACCESS_DENIED */);
        return false;
      }
      return true;
    }

    protected virtual void Completed(EntryServerInfo esi) {
      try {
        if (esi != null) {
          // The dictionary indexer throws when RealPath is not queued; the outer finally still
          // releases the semaphore.
          var mdout = queue[esi.RealPath];
          try {
            if (esi.ComEntry != null && esi.ComEntry.GetType() == typeof(DirEntry)) {
              var dir = (DirEntry)esi.ComEntry;
              conn.EndOfTheClosePending(dir.pirp, dir, esi.HasError ? 0xc0000022 /* ACCESS_DENIED */ : 0);
              // Drops the reference taken for the upload and clears the pending request on the
              // live entry.
              dir.clonedObject.dref--;
              dir.clonedObject.pirp = 0;
              dir.clonedObject = null;
            }
            // A failed Thumbs.db upload shows no message and keeps its uploading flag.
            if (esi.HasError && !esi.RealPath.EndsWith(@"\Thumbs.db")) {
              conn.OnShowMessage(UPLOAD_FAILED, esi.RealPath);
              var metaPath = (mdout == null ? "" : mdout.PathString);
              if (esi.CustomException != null) {
                Log.Write("ONLINE ", LogLevel.Error,
                  "Upload exception 11: " + esi.DowId + "\n trace:" + esi.CustomException, esi.CustomException + " " + metaPath);
              }
              else if (esi.ServerException.GetNumericCode() == 507) {
                Log.Write("ONLINE ", LogLevel.Error,
                  "Upload exception 21: " + esi.DowId + "\n trace:" + esi.ServerException, esi.ServerException + " " + metaPath, esi.ServerException.GetNumericCode());
                Log.WarnUser(esi.ServerException, "Quota exceeded", esi.RealPath, 507, esi.DowId, false);
              }
              else if (metaPath != null && metaPath.IndexOf(':') == -1) { //We have no local path - no need to mount again.
                Log.Write("ONLINE ", LogLevel.Error,
                  "Upload exception 21: " + esi.DowId + "\n trace:" + esi.ServerException, esi.ServerException + " " + metaPath, esi.ServerException.GetNumericCode());

                Log.WarnUser(esi.ServerException, esi.ServerException.Message, esi.RealPath, null, esi.DowId, false);
              }
            }
            else {
              SwitchOffOploadInDb(esi, mdout);
            }
          }
          finally {
            queue.TryRemove(esi.RealPath, out mdout);
          }
        }
      }
      finally {
        finalizeUpload();
      }
    }

    private void finalizeUpload() {
      try {
        releaseUploadSemaphore();
        //We have to up all sub-folder meta data and finalize them.
        if (uploadEventCount == 0)
          uploadListDelayed();
      }
      catch (Exception ex) {
        Log.Write("ONLINE ", GalneLor.Logging.LogLevel.Error, "Could not upload list delayed.\n trace:" + ex.StackTrace);
      }
    }

    private void releaseUploadSemaphore() {
      try{
        // Release throws if the count is already at its maximum; this can happen because some
        // paths release more than once.
        UploadSemaphore.Release();
      }catch { }
    }

    protected virtual void SwitchOffOploadInDb(EntryServerInfo esi, MetaData mdout) {
      try {
        using (var context = conn.DBHelper.GetNewContext()) {
          var iresult = conn.DBHelper.GetMetaDataById(context, mdout.Id);
          iresult.IsUploading = false;
          iresult.HashValue = esi.ComEntry.hash;
          conn.DBHelper.SaveChanges(context, false);
          // Without a recorded working file the uploaded copy on disk is not needed and is
          // deleted.
          if (iresult.WDPathString == null) {
            try {
              Common.Data.FileSystemService.DeleteFile(esi.RealPath, false);
            }
            catch { }
          }
        }
      }
      catch (Exception ex) {
        Log.Write("ONLINE ", GalneLor.Logging.LogLevel.Error,
          "Upload exception 3: dowid:" + esi.RealPath + " " + ex + "\n trace:" + ex.StackTrace);
      }
    }
  }
}
