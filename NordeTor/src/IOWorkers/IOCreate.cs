using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    partial class IOCreate : AIOBase
    {
        /// <summary>
        /// Asks the server about a file only for open and overwrite of a non-directory.
        /// </summary>
        unsafe private int CheckRemoteFile(uint disp, int bDir, GalneLor.Online.DirEntry dir, char* url)
        {
            if (0 == bDir && (disp == MyWorkerClass.FILE_OPEN || disp == MyWorkerClass.FILE_OVERWRITE))
            {
                // and requested creating NOT A DIRECTORY (so it is a file) - then check if this file already exists on server
                if (-1 == dir.path.LastIndexOf('.'))
                    return MyWorkerClass.STATUS_SUCCESS;

                dir.Options |= DirEntry.OverlayOption.cCheckedExists;
                return chService.Head(dir, url);
            }

            return MyWorkerClass.STATUS_SUCCESS;
        }

        /// <summary>
        /// False for dispositions that need an existing file; true for those that may create one.
        /// </summary>
        private bool CheckOptions(uint disp)
        {
            switch (disp)
            {
                case MyWorkerClass.FILE_OPEN:
                case MyWorkerClass.FILE_OVERWRITE:
                    return false;
            }

            return true;
        }

        public IOCreate(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Opens an entry of the drive, or creates it as the disposition allows: a folder on the
        /// server at once, a file in the cache (it is uploaded when closed). Entries come from the
        /// listing of their parent, which is read from the server the first time.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            uint disp = io->Options >> 24;
            int bDir = (int)(io->Options & MyWorkerClass.FILE_DIRECTORY_FILE);
            string path = conn.GetPathFromUrl(new string(url));

            if (dir == null)
                dir = Lookup(path);
            if (dir == null)
            {
                var probe = new DirEntry(path, 0 == bDir) { url = new string(url) };
                int x = CheckRemoteFile(disp, bDir, probe, url);
                if (0 != (probe.Options & DirEntry.OverlayOption.cCheckedExists) && x == MyWorkerClass.STATUS_SUCCESS)
                    dir = conn.AddDirEntry(probe);
                else if (!CheckOptions(disp))
                    return MyWorkerClass.STATUS_OBJECT_NAME_NOT_FOUND;
                else if ((x = Create(probe)) != MyWorkerClass.STATUS_SUCCESS)
                    return x;
                else
                    dir = conn.AddDirEntry(probe);
            }
            else if (disp == MyWorkerClass.FILE_CREATE)
            {
                return MyWorkerClass.STATUS_OBJECT_NAME_COLLISION;
            }
            else if (dir.isfile && (disp == MyWorkerClass.FILE_SUPERSEDE || disp == MyWorkerClass.FILE_OVERWRITE || disp == MyWorkerClass.FILE_OVERWRITE_IF))
            {
                FileHelper.TruncateCacheFile(conn, dir, 0);
                dir.fileSize = 0;
                dir.Options |= DirEntry.OverlayOption.cFlaggedDirty;
            }

            if (dir.isfile && 0 != bDir)
                return unchecked((int)0xC0000103); // STATUS_NOT_A_DIRECTORY

            // The first open gives the entry the driver's FCB; later opens share it.
            if (0 == dir.lFcb)
                dir.lFcb = pcomOutBuf->lFcb;
            pcomInBuf->lFcb = dir.lFcb;
            dir.UseCount++;
            dir.HandleCount++;
            file = new FileEntry(pcomOutBuf->lFileObject);
            conn.AddFE(file);
            return MyWorkerClass.STATUS_SUCCESS;
        }

        /// <summary>
        /// The entry of a path, after its parent folders were listed; null when it is not there.
        /// </summary>
        private DirEntry Lookup(string path)
        {
            DirEntry entry = conn.FindDirEntryByName(path);
            if (entry != null)
                return entry;
            var probe = new DirEntry(path, false) { url = conn.GetUrlFromPath(path) };
            if (conn.IsRoot(probe))
            {
                probe.url = conn.rootUrl;
                return conn.AddDirEntry(probe);
            }
            int last = path.LastIndexOf('\\');
            DirEntry parent = last > 0 ? Lookup(path.Substring(0, last)) : null;
            if (parent == null || parent.isfile || 0 != (parent.Options & DirEntry.OverlayOption.cFlaggedAdded))
                return null;
            if (0 == (parent.Options & DirEntry.OverlayOption.cCheckedExists))
            {
                using (var r = new Refresh(conn, ((DriveParHolder)paramsHolder).service, parent, true))
                    r.refreshDir(false);
            }
            return conn.FindDirEntryByName(path);
        }

        /// <summary>
        /// A new folder is made on the server; a new file starts as an empty cache file.
        /// </summary>
        unsafe private int Create(DirEntry entry)
        {
            if (!entry.isfile)
            {
                int x = chService.MkDir(entry, url);
                entry.Options |= DirEntry.OverlayOption.cCheckedExists;
                return x;
            }
            entry.Options |= DirEntry.OverlayOption.cFlaggedAdded;
            entry.changeDate = entry.creationDate = DateTime.UtcNow;
            if (FileHelper.OpenCacheFile(conn, entry) == new IntPtr(MyWorkerClass.INVALID_HANDLE))
                return MyWorkerClass.STATUS_ACCESS_DENIED;
            FileHelper.CloseCacheFile(conn, entry);
            return MyWorkerClass.STATUS_SUCCESS;
        }
    }
}
