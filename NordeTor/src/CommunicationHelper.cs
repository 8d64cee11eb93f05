using System;
using System.Collections.Generic;
using System.IO;
using GalneLor.Common;
using GalneLor.Common.ServerData;
using GalneLor.Logging;
using GalneLor.Online;

namespace NordeTor
{
    /// <summary>
    /// The drive's calls to the server for one connection; each answers an NT status code for
    /// the driver.
    /// </summary>
    class CommunicationHelper
    {
        private readonly COnlineConnection conn;
        private readonly ICommunicationService service;

        public CommunicationHelper(COnlineConnection conn, ICommunicationService service)
        {
            this.conn = conn;
            this.service = service;
        }

        /// <summary>
        /// The NT status of a server result: not found, refused or locked, or any other failure.
        /// </summary>
        public static int ToStatus(Result r)
        {
            if (r == null || r.ServerEx == null)
                return MyWorkerClass.STATUS_SUCCESS;
            switch (r.ServerEx.Code)
            {
                case ServerExceptionType.NotFound:
                    return MyWorkerClass.STATUS_OBJECT_NAME_NOT_FOUND;
                case ServerExceptionType.Forbidden:
                case ServerExceptionType.Unauthorized:
                case ServerExceptionType.NotAllowed:
                    return MyWorkerClass.STATUS_ACCESS_DENIED;
                case ServerExceptionType.Locked:
                    return MyWorkerClass.STATUS_SHARING_VIOLATION;
            }
            return MyWorkerClass.STATUS_UNSUCCESSFUL;
        }

        private static unsafe ComEntry Entry(DirEntry dir, char* url)
        {
            return new ComEntry(dir.id, new string(url), dir.isfile) { locktoken = dir.locktoken };
        }

        /// <summary>
        /// Asks the server whether the entry exists, and takes its id, size and date.
        /// </summary>
        public unsafe int Head(DirEntry dir, char* url)
        {
            ComEntry ce = Entry(dir, url);
            int x = ToStatus(service.Exists(ce));
            if (x == MyWorkerClass.STATUS_SUCCESS)
            {
                dir.id = ce.id;
                dir.fileSize = dir.ServerEndOfFile = ce.fileSize;
                dir.changeDate = dir.serverChangeTime = ce.changeDate;
            }
            return x;
        }

        /// <summary>
        /// The folder's listing from the server; the folder itself comes first.
        /// </summary>
        public int Dir(DirEntry dir, List<ComEntry> entries)
        {
            return ToStatus(service.Dir(new ComEntry(dir.url, false), entries));
        }

        public unsafe int MkDir(DirEntry dir, char* url)
        {
            ComEntry ce = Entry(dir, url);
            int x = ToStatus(service.MkDir(ce));
            // The MKCOL answer carries the new folder's id.
            if (x == MyWorkerClass.STATUS_SUCCESS)
                dir.id = ce.id;
            return x;
        }

        public unsafe int Move(DirEntry dir, char* url, string newUrl)
        {
            return ToStatus(service.Move(Entry(dir, url), new ComEntry(newUrl, dir.isfile)));
        }

        /// <summary>
        /// The bytes start to end (inclusive) of the file on the server.
        /// </summary>
        public unsafe int Download(DirEntry dir, char* url, long start, long end, out Stream stream)
        {
            stream = null;
            try
            {
                return ToStatus(service.Download(Entry(dir, url), new Range(start, end), ref stream));
            }
            catch (Exception ex)
            {
                Log.Write("ONLINE", LogLevel.Error, "Could not read " + dir.path + ": " + ex.Message);
                return MyWorkerClass.STATUS_UNSUCCESSFUL;
            }
        }

        /// <summary>
        /// Runs when the file is closed: a new or written file goes to the upload queue, and the
        /// request waits (STATUS_PENDING) until the upload ends; anything else is done.
        /// </summary>
        public unsafe int Cleanup(FileEntry file, DirEntry dir, char* url, bool bUpload)
        {
            if (!bUpload || !dir.isfile || dir.dref > 0 || 0 == (dir.Options & (DirEntry.OverlayOption.cFlaggedDirty | DirEntry.OverlayOption.cFlaggedAdded)))
                return MyWorkerClass.STATUS_SUCCESS;

            // Reads the size through the open write handle and closes it.
            FileHelper.SetRealCacheFileSize(conn, dir);
            dir.url = new string(url);
            dir.CreateMeta(conn.DBHelper, true);
            dir.Options &= ~(DirEntry.OverlayOption.cFlaggedDirty | DirEntry.OverlayOption.cFlaggedAdded);
            dir.dref++;
            conn.SendUploadEvent(dir);
            return MyWorkerClass.STATUS_PENDING;
        }

        /// <summary>
        /// Deletes the entry on the server, and its cache and meta data here.
        /// </summary>
        public unsafe int Delete(DirEntry dir, char* url)
        {
            int x = ToStatus(service.Delete(Entry(dir, url)));
            if (x == MyWorkerClass.STATUS_SUCCESS)
                dir.CleanWDFileFromMeta(conn.DBHelper);
            return x;
        }

        /// <summary>
        /// A folder with anything in it on the server is refused, unless the copy hook's event
        /// marked it for deletion.
        /// </summary>
        public unsafe int CanBeDeleted(DirEntry dir, char* url)
        {
            if (dir.isfile || 0 != (dir.Options & DirEntry.OverlayOption.cFlaggedAdded) || conn.IsMarkedToDelete(dir))
                return MyWorkerClass.STATUS_SUCCESS;
            var entries = new List<ComEntry>();
            int x = Dir(dir, entries);
            if (x != MyWorkerClass.STATUS_SUCCESS)
                return x;
            return entries.Count > 1 ? unchecked((int)MyWorkerClass.STATUS_DIRECTORY_NOT_EMPTY) : MyWorkerClass.STATUS_SUCCESS;
        }

        /// <summary>
        /// Takes the lock flag for the entry; a file that is on the server is locked there too.
        /// </summary>
        public unsafe int Lock(DirEntry dir, char* url, EnumLockFlag flag)
        {
            if (dir.LockToken != EnumLockFlag.cNone)
                return dir.LockToken == flag ? MyWorkerClass.STATUS_SUCCESS : MyWorkerClass.STATUS_SHARING_VIOLATION;
            if (dir.isfile && 0 == (dir.Options & DirEntry.OverlayOption.cFlaggedAdded))
            {
                ComEntry ce = Entry(dir, url);
                int x = ToStatus(service.Lock(ce));
                if (x != MyWorkerClass.STATUS_SUCCESS)
                    return x;
                dir.locktoken = ce.locktoken;
            }
            dir.LockToken = flag;
            return MyWorkerClass.STATUS_SUCCESS;
        }

        /// <summary>
        /// Gives back the lock flag, and the server's lock where one was taken.
        /// </summary>
        public unsafe int Unlock(DirEntry dir, char* url, EnumLockFlag flag)
        {
            if (dir.LockToken != flag)
                return MyWorkerClass.STATUS_SUCCESS;
            int x = dir.locktoken == null ? MyWorkerClass.STATUS_SUCCESS : ToStatus(service.Unlock(Entry(dir, url)));
            ReleaseLockToken(dir, flag, 0);
            return x;
        }

        /// <summary>
        /// Forgets the lock flag and token here; the server's lock is given back by Unlock.
        /// </summary>
        public void ReleaseLockToken(DirEntry dir, EnumLockFlag flag, int bUnlock)
        {
            if (dir.LockToken != flag)
                return;
            dir.locktoken = null;
            dir.LockToken = EnumLockFlag.cNone;
        }

        /// <summary>
        /// Fetches the quota in the background into the connection's QuotaUsed and QuotaAvailable.
        /// </summary>
        public void GetQuota()
        {
            service.GetQuota((Result r, QuotaInfo quota) =>
            {
                if (r.ServerEx == null)
                {
                    conn.QuotaUsed = quota.BytesUsed;
                    conn.QuotaAvailable = quota.BytesAvailable;
                }
            });
        }
    }
}
