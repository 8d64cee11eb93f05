/*
 * Handles the close of a file object. It decrements the entry's use count, reports the count back
 * in the in buffer, and drops the FCB when it reaches zero. An entry not flagged deleted has its
 * changes passed to Cleanup, while a deleted entry with no users left is removed from the
 * connection. Then the file object's FileEntry is freed, and for a file the cache file is closed.
 */
using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    class IOClose : AIOBase
    {
        public IOClose(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION *io, _COMM_BUFFER_OUT * pcomOutBuf, _COMM_BUFFER_IN * pcomInBuf, _IO_STATUS_BLOCK * sBlck)
        {
            // This is a clamped decrement, as in cleanup, so 0 stays 0.
            int sz = dir.UseCount - 1;
            dir.UseCount = (sz >= 0) ? sz : 0;

            int desRef = dir.UseCount;
            pcomInBuf->lFcb = desRef;
            if (0 == desRef && 0 != dir.lFcb)
            {
                dir.lFcb = 0;
            }

            bool entryDeleted = false;
            if (0 == (dir.Options & DirEntry.OverlayOption.cFlaggedDeleted))
            {
                int x = chService.Cleanup(file, dir, url, true);
                sBlck->Status = x;
                if (x != MyWorkerClass.STATUS_PENDING)
                {
                    // Every non-pending Cleanup result, failed or not, is reported as success.
                    sBlck->Status = MyWorkerClass.STATUS_SUCCESS;
                }
            }
            else if (0 == dir.UseCount)
            {
                // remove 'new' flag after user closes handle or reopens it with zero desired access -- to let the user perform cleanup normally
                dir.Options &= ~DirEntry.OverlayOption.cFlaggedAdded;
                chService.ReleaseLockToken(dir, EnumLockFlag.cDelete, 0);
                conn.DeleteDirEntry(dir);
                entryDeleted = true;
            }

            // free up fileobject-private data
            if (!entryDeleted && (null != file) && !conn.IsEmptyFE())
            {
                conn.DeleteFEbyKey(file.lFileObject);
                (file as IDisposable)?.Dispose();
                file = null;
            }

            if (dir.isfile)
            {
                FileHelper.CloseCacheFile(conn, dir);
            }
         
            return sBlck->Status;
        }
    }
}
