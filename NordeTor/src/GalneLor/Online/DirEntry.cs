using System;
using GalneLor.Common;
using GalneLor.Logging;
using GalneLor.Data.Database;

namespace GalneLor.Online {
  /// <summary>
  /// DirEntry class.
  /// Describes directory entry.
  /// </summary>
  [Serializable]
  public class DirEntry : ComEntry {
    /// <summary>
    /// Matches the Win32 invalid handle value, so a fresh entry starts with no open write handle.
    /// </summary>
    private const int INVALID_HANDLE_VALUE = -1;

    /// <summary>
    /// Bits of Options; 0x10 marks a folder (see Init).
    /// </summary>
    public static class OverlayOption {
      public const long cFlaggedDirty = 0x1;            // written since the last upload
      public const long cFlaggedAdded = 0x2;            // created on the drive, not yet on the server
      public const long cFlaggedDeleted = 0x4;          // delete requested, done at cleanup
      public const long cFlaggedDeleteWhenClose = 0x8;  // opened with delete-on-close
      public const long cCheckedExists = 0x20;          // known to the server (listed or asked)
      public const long cDirDeleted = 0x40;             // deleted on the server
      public const long cF5Pressed = 0x80;              // refreshed when Explorer's F5 is pressed
    }

    /// <summary>
    /// What a message to Explorer says about the entry.
    /// </summary>
    public enum MessageType {
      M_Changed,
      M_Deleted
    }

    /// <summary>
    /// Handle for file opened to write.
    /// </summary>
    public IntPtr writeHandle = new IntPtr(INVALID_HANDLE_VALUE);

    public DirEntry(string _path, bool isfile) : base(_path, isfile) {
      Init(_path);
    }

    public DirEntry(ComEntry ce, string _path) : base(ce) {
      Init(_path);
    }

    /// <summary>
    /// Bit 0x10 in Options marks a folder; it is kept in step with the base isfile flag.
    /// </summary>
    private void Init(string _path) {
      path = _path;
      if (!base.isfile) {
        Options |= 0x10;
      }
      else {
        // Clearing only this bit leaves any other option bits that came from the copied entry
        // untouched.
        Options &= ~0x10;
      }
      dirty = false;
      ignoreTruncate = false;
    }

    public override bool isfile {
      // The getter reads only the Options bit, so writing Options directly also changes what
      // isfile reports.
      get { return (Options & 0x10) == 0; }
      protected set {
        base.isfile = value;
        Options = value ?
          Options & ~0x10 :
          Options | 0x10;
      }
    }

    public DateTime serverChangeTime { get; set; }

    public DateTime refreshStamp { get; set; }

    public DateTime completeRefreshStamp { get; set; }

    /// <summary>OPTIONS</summary>
    public long Options { get; set; }

    /// <summary>HandleCount</summary>
    public int HandleCount { get; set; }

    /// <summary>UseCount</summary>
    public int UseCount { get; set; }

    /// <summary>dref</summary>
    public int dref { get; set; }

    /// <summary>Long pointer to FCB</summary>
    public long lFcb { get; set; }

    public long pirp { get; set; }

    public EnumLockFlag LockToken { get; set; } = EnumLockFlag.cNone;

    /// <summary>
    ///   EndOfFile length on the server side
    /// </summary>
    public long ServerEndOfFile { get; set; }

    /// <summary>parent</summary>
    public DirEntry parent { get; set; }

    /// <summary>
    ///   Opened as one object in the driver can forwad us another temp object as one to be updated, store.
    /// </summary>
    public DirEntry clonedObject { get; set; }

    public string path { get; set; }

    public string localpath { get; set; }

    public bool dirty { get; set; }
    public bool ignoreTruncate { get; set; }

    #region DbAccessFunctions

    /// <summary>
    /// Delete the meta-data entry associated with the directory entry from the database.
    /// - !!! does not clean anything else !!!
    /// </summary>
    /// <param name="dbhelper">DataObject</param>
    public void DeleteMetaFromDatabase(IDatabaseHelper dbhelper) {
      // Every database helper locks on the entry itself, so two metadata updates for one path run
      // one after the other.
      lock (this) {
        using (var context = dbhelper.GetNewContext()) {
          var meta = dbhelper.GetMetaDataByPath(context, path);
          if (meta != null) {
            dbhelper.DeleteMetaData(context, meta);
            dbhelper.SaveChanges(context, false);
          }
        }
      }
    }

    /// <summary>
    /// Clean all files dependent to this path (making them writable to erase).
    /// - remove database record for this path
    /// - explicitly delete working file
    /// </summary>
    /// <param name="dbhelper">DataObject</param>
    public void CleanWDFileFromMeta(IDatabaseHelper dbhelper) {
      lock (this) {
        using (var context = dbhelper.GetNewContext()) {
          var meta = dbhelper.GetMetaDataByPath(context, path);
          // Records with no working file path are left in the database; only entries that own a
          // working file get removed.
          if (meta != null && meta.WDPathString != null) {
            // A failed delete is ignored so the metadata record is still removed.
            try {
              // Clean if is it tmp or cache
              Common.Data.FileSystemService.DeleteFile(meta.WDPathString, false);
            }
            catch { }
            localpath = null;
            dbhelper.DeleteMetaData(context, meta);
            dbhelper.SaveChanges(context, false);
          }
        }
      }
    }

    /// <summary>
    /// Create or setup working folder file entry.
    /// </summary>
    /// <param name="dbhelper">DataObject dependent</param>
    public void CreateMeta(IDatabaseHelper dbhelper, bool isUploading = false) {
      lock (this) {
        using (var context = dbhelper.GetNewContext()) {
          var foundById = false;
          MetaData mdbe = null;
          // An id of 0 means the entry has no server id yet, so lookup falls back to the path.
          if (id != 0)
            mdbe = dbhelper.GetMetaDataByDowId(context, id);
          if (mdbe == null)
            mdbe = dbhelper.GetMetaDataByPath(context, path);
          else
            foundById = true;
          if (mdbe != null) {
            // Do no delete entry from database if the position of working file is changed
            // - just clean it uncoditionaly;
            if (mdbe.WDPathString != null && !mdbe.WDPathString.Equals(localpath)) {
              try {
                Common.Data.FileSystemService.DeleteFile(mdbe.WDPathString, false);
              }
              catch { }
            }
            mdbe.WDPathString = localpath;
            mdbe.IsUploading = isUploading;
            mdbe.HashValue = hash;
            mdbe.IsDeleted = false;
            mdbe.IsFolder = !isfile;
            // Found by server id: a separate record that still holds this path would clash after
            // the rename, so it is removed first and the path moved onto the id record.
            if (foundById) {
              var cmdbe = dbhelper.GetMetaDataByPath(context, path);
              if (cmdbe != null && cmdbe.Id != mdbe.Id) {
                dbhelper.DeleteMetaData(context, cmdbe);
                dbhelper.SaveChanges(context, false);
              }
              mdbe.PathString = path;
            }

          }
          else {
            mdbe = new MetaData() {
              IsDeleted = false,
              PathString = path,
              IsFolder = !isfile,
              HashValue = hash,
              WDPathString = localpath,
              IsUploading = isUploading,
            };
            dbhelper.AddMetaData(context, mdbe);
          }
          mdbe.LastModified = changeDate;
          mdbe.LastSynchronizationLocal = creationDate;
          mdbe.LastSynchronizationRemote = lastWriteTime;
          // DowId is written only for positive ids and is never cleared by this method.
          if (id > 0)
            mdbe.DowId = id;
          dbhelper.SaveChanges(context, false);
        }
      }
    }

    /// <summary>
    /// The connection is opened and closed here; with bDetach the returned object is no longer
    /// tracked, so its changes need SaveChanges with bAttach.
    /// </summary>
    public MetaData GetMeta(IDatabaseHelper dbhelper, IDOWContext context, bool bDetach = true) {
      lock (this) {
        context.Connection.Open();
        try {
          var meta = dbhelper.GetMetaDataByPath(context, path);
          if (meta != null) {
            if (bDetach) {
              context.Detach(meta);
            }
            return meta;
          }
        }
        finally {
          context.Connection.Close();
        }

        return null;
      }
    }

    public void CleanMetyByOldPath(IDatabaseHelper dbhelper, IDOWContext context, string oldPath) {
      lock (this) {
        var meta = dbhelper.GetMetaDataByOldPath(context, oldPath);
        if (meta != null && meta.OldPathString != null) {
          Log.WriteInfo("DAM", string.Format("Setting OldPathString of {0} to null", meta.PathString));
          meta.OldPathString = null;
          context.SaveChanges();
        }
      }
    }

    /// <summary>
    ///   Save changes in the meta data; attach the object if requested
    /// </summary>
    /// <param name="context"></param>
    /// <param name="meta"></param>
    public void SaveChanges(IDatabaseHelper dbhelper, IDOWContext context, MetaData meta, bool bAttach = false) {
      // Pass bAttach for an object that was detached by GetMeta, otherwise its changes are not
      // saved.
      lock (this) {
        context.Connection.Open();

        try {
          if (bAttach)
            context.Attach(meta);
          context.SaveChanges();
        }
        finally {
          context.Connection.Close();
        }
      }
    }

    public void Dispose(IDOWContext context) {
      if (context != null) context.Dispose();
    }

    #endregion DbAccessFunctions

    public override bool Equals(object _obj) {
      // obligatory "if (ReferenceEquals(obj, null)) return false;", but it also seems to work without

      // If parameter is null return false.
      if (_obj == null) {
        return false;
      }

      // If parameter cannot be cast to DirEntry return false.
      DirEntry p = _obj as DirEntry;
      if ((object)p == null) {
        return false;
      }

      // Return true if the fields match:
      return path.Equals(p.path);
    }

    public bool Equals(DirEntry p) {
      // Return true if the fields match:
      return Equals((object)p);
    }

    public override int GetHashCode() {
      // Hashing uses the path only, to match Equals; a null path throws here.
      return path.GetHashCode();
    }

    public override string ToString() {
      return "dirEntry id=" + id + " path=" + path + " opts=" + Options + " isfile=" + isfile;
    }
  }
}
