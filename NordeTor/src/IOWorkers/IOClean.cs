/*
 * Handles a cleanup request. It drops the handle's search pattern and decrements the entry's
 * handle count, and it does more only when the last handle is gone. An entry flagged for deletion
 * is then deleted on the server unless it is already gone there; if that delete fails, the flag is
 * cleared and Explorer is told. Otherwise pending changes go to CommunicationHelper.Cleanup, and a
 * delete lock is released for an entry that is clean and unreferenced.
 */
using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    class IOClean : AIOBase
    {
        public IOClean(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION *io, _COMM_BUFFER_OUT * pcomOutBuf, _COMM_BUFFER_IN * pcomInBuf, _IO_STATUS_BLOCK * sBlck)
        {
            if (null != file && null != file.Pattern)
            {
                file.Pattern = null;
            }

            // The decrement is clamped at zero: 1 becomes 0, and 0 stays 0.
            int sz = dir.HandleCount - 1;
            dir.HandleCount = (sz >= 0) ? sz : 0;

            // Other handles are still open, so the status already in the block is returned without
            // touching the server.
            if (dir.HandleCount > 0)
            {
                return sBlck->Status;
            }

            if (0 != (dir.Options & DirEntry.OverlayOption.cFlaggedDeleted))
            {
                sBlck->Status = MyWorkerClass.STATUS_SUCCESS;

                // Skips the remote delete when the entry is already deleted on the server.
                if (0 == (dir.Options & DirEntry.OverlayOption.cDirDeleted))
                {
                    if (conn.CheckDeletedElement(dir))
                    {
                        return sBlck->Status;
                    }
                    else
                    {
                        int x = chService.Delete(dir, url);
                        sBlck->Status = x;

                        if (x != MyWorkerClass.STATUS_SUCCESS)
                        {
                            // A failed server delete is reported with this fixed status. The
                            // deleted flag is cleared so the entry shows again, and Explorer is
                            // told it changed.
                            sBlck->Status = unchecked((int)0xC0000121);
                            dir.Options &= ~DirEntry.OverlayOption.cFlaggedDeleted;
                            conn.PostMessageToExplorer(dir, DirEntry.MessageType.M_Changed, 0);
                            return sBlck->Status;
                        }
                        else
                        {
                            dir.Options |= DirEntry.OverlayOption.cDirDeleted;
                        }
                    }
                }
                // After a remote delete that succeeded or was skipped, the entry is marked deleted
                // and its delete-on-close flag is cleared.
                dir.Options &= ~DirEntry.OverlayOption.cFlaggedDeleteWhenClose;
                dir.Options |= DirEntry.OverlayOption.cFlaggedDeleted;
                return sBlck->Status;
            }

            int s = chService.Cleanup(file, dir, url, true);
            sBlck->Status = s;
            if (s != MyWorkerClass.STATUS_PENDING)
            {
                // Every result other than pending is reported as success, including failures;
                // pending passes through unchanged.
                sBlck->Status = s != MyWorkerClass.STATUS_SUCCESS ? MyWorkerClass.STATUS_SUCCESS : sBlck->Status;
            }

            if (0 == (dir.Options & (DirEntry.OverlayOption.cFlaggedDirty | DirEntry.OverlayOption.cFlaggedAdded)))
            {
                // The delete lock is released only when all of these hold: the entry has no new or
                // changed flags, it holds a lock, its cleanup is not pending and its dref is zero.
                if (EnumLockFlag.cNone != dir.LockToken && s != MyWorkerClass.STATUS_PENDING && dir.dref == 0)
                {
                    chService.Unlock(dir, url, EnumLockFlag.cDelete);
                }
            }

            return sBlck->Status;
        }
    }
}
