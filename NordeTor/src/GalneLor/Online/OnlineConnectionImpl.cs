using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

using GalneLor.Common;
using GalneLor.Logging;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Data.Database;

namespace GalneLor.Online {
  public abstract class OnlineConnectionImpl : OnlineConnection {
    [DllImport("shfolder.dll", CharSet = CharSet.Auto)] internal static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, StringBuilder lpszPath);

    /// <summary>
    /// The set is ordered by ByPath, so adding an entry whose path differs only in case or trailing
    /// backslash counts as a duplicate.
    /// </summary>
    protected ISet<DirEntry> entries = new SortedSet<DirEntry>(new ByPath());

    protected List<string> foldersToDelete = new List<string>();

    protected object entriesLock = new object();

    protected UploadProcess upload { get; private set; }

    public IDatabaseHelper DBHelper { get; private set; }

    private IFileSystemService FileSystemService { get; } = GalneLor.Common.Data.FileSystemService;

    private Semaphore SynSemaphore = new Semaphore(1, 1);

    public event EventHandler<DirEntry> UploadEvent;

    public void SendUploadEvent(DirEntry dir) {
      if (UploadEvent != null)
        UploadEvent(SynSemaphore, dir);
    }

    protected OnlineConnectionImpl() { }

    protected OnlineConnectionImpl(ICommunicationService communication,
        string connName, string _login, string _pass, string _rootUrl, string _rootPath)
      : base(communication, connName, _login, _pass, _rootUrl, _rootPath, 100000) {
      drive = _rootPath;
      NeedsStartUpSynch = false;
      communication.UseExtension = false;
    }

    public override int Connect() {
      ConnectionFactory.GetInstance().Add(this);

      // A second Connect keeps the existing database and only registers the connection again.
      if (DBHelper != null) { // already connected
        return 0;
      }

      string path = System.IO.Path.Combine(GalneLor.Common.Data.MainDirectory, "OnlineDBs");
      if (!FileSystemService.ExistsDirectory(path))
        FileSystemService.CreateDirectory(path);
      path = System.IO.Path.Combine(path, login + ".db");

      DBHelper = new DatabaseHelper(path, null);
      DBHelper.CheckCreateDatabase(FileSystemService);
      // The database is cleared on every new connect, so metadata does not survive between
      // sessions.
      DBHelper.ClearDatabase();

      // Start the order processing
      upload = UploadProcess.GetInstance(this, Communication);

      return 0;
    }

    public override int Disconnect(bool bhard) {
      if (DBHelper == null) { // does not connect
        return 0;
      }

      using (var context = DBHelper.GetNewContext()) {
        // Temporary working files are deleted on disk, even if that fails, and their records are
        // always dropped.
        foreach (var md in DBHelper.GetOnlineTmpFiles(context)) {
          if (md.WDPathString != null) {
            try {
              FileSystemService.DeleteFile(md.WDPathString, false);
            }
            catch { }
          }
          DBHelper.DeleteMetaData(context, md);
        }
        DBHelper.SaveChanges(context, false);
      }

      ConnectionFactory.GetInstance().Delete(this);

      return 0;
    }


    public override string GetPathExtension() {
      // We don't need at the moment to make differences in names of folders, but connection according to the picture.
      // We send, however, the name of connection for a more clear compatibility with shared interface.
      return name;
    }

    public DirEntry FindDirEntryByName(string name) {
      lock (entriesLock) {
        return FindDirEntryByName(entries, name);
      }
    }

    public static DirEntry FindDirEntryByName(ISet<DirEntry> set, string name) {
      try {
        // The lookup is a linear scan with case-sensitive matching, unlike the case-insensitive
        // set order.
        return set.FirstOrDefault(e => e.path.Equals(name));
      }
      catch (KeyNotFoundException) {
        // got it
      }
      return null;
    }

    public DirEntry AddDirEntry(DirEntry entry) {
      lock (entriesLock) {
        // When Add fails, the entry already stored is returned, so callers must use the result and
        // not their own object. It is found by the set's own order, which ignores case and a
        // trailing backslash.
        if (!entries.Add(entry)) {
          return entries.FirstOrDefault(e => new ByPath().Compare(e, entry) == 0);
        }
        return entry;
      }
    }

    public virtual bool DeleteDirEntry(DirEntry entry) {
      lock (entriesLock) {
        if (!entry.isfile) {
          var path = entry.path;
          // The trailing backslash keeps a sibling folder such as "A\\Bc" from being removed with
          // "A\\B".
          if (!path.EndsWith("\\"))
            path += "\\";
          foreach (var n in entries.Where(d => d.path.StartsWith(path)).ToList())
            entries.Remove(n);
        }

        return entries.Remove(entry);
      }
    }

    public ICollection<DirEntry> GetEntries() {
      lock (entriesLock) {
        return new List<DirEntry>(entries);
      }
    }

    public bool IsEmpty() {
      // Reads Count without entriesLock.
      return entries.Count == 0;
    }

    public ISet<DirEntry> GetSortedSet() {
      lock (entriesLock) {
        return new SortedSet<DirEntry>(entries, new ByPath());
      }
    }

    protected void ClearEntries() {
      lock (entriesLock) {
        entries.Clear();
      }
    }

    // Returns the entries whose paths start with the given path,
    // or which are not less than the given path.
    public IEnumerable<DirEntry> Upper_bound(string path, bool bStartWithOrUpper) {
      lock (entriesLock) {
        return Upper_bound(entries, path, bStartWithOrUpper);
      }
    }

    public static IEnumerable<DirEntry> Upper_bound(ISet<DirEntry> set, string path, bool bStartWithOrUpper) {
      // The prefix test is case-sensitive, while the other branch compares without case.
      return new SortedSet<DirEntry>(
          bStartWithOrUpper ? set.Where(entry => entry.path.StartsWith(path))
              : set.Where(entry => 0 <= string.Compare(entry.path, path, true)),
              new ByPath());
    }

    /// <summary>
    ///   Create an entry
    /// </summary>
    /// <param name="centry">the comentry</param>
    /// <param name="_path">the DOW file path</param>
    /// <returns>the resulting dir entry</returns>
    public DirEntry CreateDirEntry(ComEntry centry, string _path) {
      var dirEntry = new DirEntry(centry, _path);
      return AddDirEntry(dirEntry);
    }

    /// <summary>
    /// Converts URL to DOW drive path of online tree
    /// </summary>
    /// <param name="surl">URL with "/" as directory separator</param>
    /// <returns>path with "\" as directory separator</returns>
    public override string GetPathFromUrl(string surl) {

      int index = surl.IndexOf(rootUrl);
      if (index >= 0) {
        //Online tree path in "DOW" style
        string cpath = startPath + name;
        index += rootUrl.Length;
        if (index < surl.Length) {
          // For example, with startPath "C:\\", name "Repo" and a URL ending in "/x/y", this gives
          // "C:\\Repo\\x\\y".
          cpath += surl.Substring(index);
        }
        return cpath.Replace('/', '\\');
      }

      return surl;
    }

    /// <summary>
    /// Converts DOW drive path of online tree to URL
    /// </summary>
    /// <param name="path">path - i.e. C:\Online\Repo\File</param>
    /// <returns>URL with "/" as directory separator</returns>
    public override string GetUrlFromPath(string path) {
      string surl = rootUrl;

      int index = path.IndexOf(startPath);
      // The test needs text after startPath plus name, so the bare root path falls through to the
      // drive-letter branch.
      if (index >= 0 && index + name.Length + startPath.Length < path.Length) {
        surl += path.Substring(index + name.Length + startPath.Length);
        return surl.Replace('\\', '/');
      }

      // The null check comes after path.IndexOf above, so a null path throws before reaching it.
      if (path != null && path[0] == drive[0]) {
        index = path.IndexOf("\\");
        if (index != -1) {
          surl += path.Substring(index);
          surl = surl.Replace("\\", "/");
        }
      }

      return surl;
    }

    /// <summary>
    ///   If false the connection will ignore the path in getresoure web method
    ///   and will return the online drive itself without a subfolder
    /// </summary>
    /// <param name="path">the path</param>
    /// <returns>true if path belongs to the connection</returns>
    public override bool DoesPathBelongToConnection(string path) {
      if (path == null || path[0] != drive[0]) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// find comentry object
    /// </summary>
    /// <param name="dir">object</param>
    /// <returns>founded entry</returns>
    public DirEntry FindParent(DirEntry dir) {
      if (dir.parent != null) return dir.parent;

      int lastIndex = dir.path.LastIndexOf("\\");
      // A path with no backslash makes LastIndexOf return -1 and Substring throw.
      string parentPath = dir.path.Substring(0, lastIndex);

      // Otherwise the comparison goes to depth of the drive.
      if (parentPath.Length < name.Length)
        return null;

      dir.parent = FindDirEntryByName(parentPath);
      if (dir.parent == null && IsRoot(dir))
        return null;

      return dir.parent;
    }

    public virtual bool IsRoot(DirEntry dir) { return false; }

    public virtual uint EndOfTheClosePending(long lpirpValue, DirEntry dir, uint status) { return 0; }


    #region implementation of OnlineType interface
    public override IOnlineType GetOnlineExt() { return this; }
    #endregion implementation of IOnlineType interface

    public override void MarkFolderToDelete(string path)  {
      if (string.IsNullOrWhiteSpace(path))
        return;
      if (!path.EndsWith("\\")) 
          path += "\\";
      // The drive part before the first backslash is replaced by startPath plus the connection
      // name.
      path = path.Substring(path.IndexOf("\\"));
      path = startPath + this.name + path;
      // A path is skipped when an already marked folder contains it; a parent marked later does
      // not remove child entries marked earlier.
      if (foldersToDelete.FirstOrDefault(p => path.StartsWith(p)) == null)
        foldersToDelete.Add(path);
    }

    /// <summary>
    /// Cleans collection of deleted foldersToDelete. Check an url of argument 
    /// (true - means it has already been deleted).
    /// </summary>
    /// <param name="dir">an path to element</param>
    /// <returns>true - element has already been deleted </returns>
    public bool CheckDeletedElement(DirEntry dir)  {
      if (dir == null || string.IsNullOrWhiteSpace(dir.path))
        return false;
      var path = dir.path;
      if (!path.EndsWith("\\"))
        path += "\\";
      var res = foldersToDelete.FirstOrDefault(p => path.StartsWith(p));
      if (res == null)
        return false;
      else if (res.Equals(path)){ //Remove an element from collection if fund and it is last element 
        foldersToDelete.Remove(res);
        return false;
      }
      return true; //The element is inside removed folder.
    }
  }
}
