using System;
using System.Collections.Generic;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    /// <summary>
    /// Always fails with the same status the factory uses for no matching entry; lock requests are
    /// routed to IODummy instead.
    /// </summary>
    class IOLock : AIOBase
    {
        public IOLock(ValueType pars) : base(pars)
        {

        }

        public override unsafe int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            return unchecked((int)0xC0000010);
        }
    }

    partial class IOInfo : AIOBase
    {
        public IOInfo(ValueType pars) : base(pars)
        {

        }
    }

    partial class IOSetInfo : AIOBase
    {
        /// <summary>
        /// Handles a delete request. The server check runs first and any failure ends the request.
        /// </summary>
        unsafe private int Delete(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            int canBe = chService.CanBeDeleted(dir, url);
            sBlck->Status = canBe;
            if (canBe != MyWorkerClass.STATUS_SUCCESS)
                return canBe;

            DirEntry mchild = null;

            // Only new or dirty entries are searched locally for children, since they may not be
            // known to the server yet.
            if (0 != (dir.Options & (DirEntry.OverlayOption.cFlaggedAdded | DirEntry.OverlayOption.cFlaggedDirty)))
            {
                mchild = null;

                // Walks entries sorted after this path. The walk stops at the first entry that is
                // outside this directory and has a different parent.
                using (IEnumerator<DirEntry> it2 = conn.Upper_bound(dir.path, true).GetEnumerator())
                {
                    while (it2.MoveNext())
                    {
                        mchild = it2.Current;

                        if (conn.FindParent(mchild) != dir && mchild.path.IndexOf(dir.path) == -1)
                        {
                            if (conn.FindParent(dir) != conn.FindParent(mchild))
                            {
                                mchild = null;
                                break;
                            }
                        }
                        else if (conn.FindParent(mchild) == dir && 0 == (mchild.Options & DirEntry.OverlayOption.cFlaggedDeleted))
                        {
                            sBlck->Status = unchecked((int)MyWorkerClass.STATUS_DIRECTORY_NOT_EMPTY);
                            break;
                        }

                        mchild = null;
                    }
                }
            }

            if (mchild != null)
            {
                return sBlck->Status;
            }

            // An entry already set to delete on close is refused with an access error.
            if (0 != (dir.Options & DirEntry.OverlayOption.cFlaggedDeleteWhenClose))
            {
                sBlck->Status = unchecked((int)0xC0000022);

                return unchecked((int)0xC0000022);
            }

            // A delete lock is taken before the entry is marked deleted.
            int x = chService.Lock(dir, url, EnumLockFlag.cDelete);
            sBlck->Status = x;
            if (MyWorkerClass.STATUS_SUCCESS != x)
            {
                return x;
            }

            // A nonzero byte at offset 60 of the driver buffer requests deletion; zero leaves the
            // entry unmarked.
            if (0 != *((byte *)pcomOutBuf + 60))
            {
                dir.Options |= DirEntry.OverlayOption.cFlaggedDeleted;
                conn.PostMessageToExplorer(dir, DirEntry.MessageType.M_Deleted, 0);
            }

            return sBlck->Status;
        }

        public IOSetInfo(ValueType pars) : base(pars)
        {

        }
    }

    class IOInternalControl : AIOBase
    {
        public IOInternalControl(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Accepts the driver's counts only if the FCB at offset 60 matches this entry. UseCount is
        /// at offset 85 and HandleCount at offset 86, one byte each.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION * io, _COMM_BUFFER_OUT * pcomOutBuf, _COMM_BUFFER_IN * pcomInBuf, _IO_STATUS_BLOCK * sBlck)
        {
            if (dir.lFcb == *(long *)((byte *)pcomOutBuf + 60))
            {
                dir.UseCount = *((byte *)pcomOutBuf + 60 + 25);
                dir.HandleCount = *((byte *)pcomOutBuf + 60 + 26);
                sBlck->Status = MyWorkerClass.STATUS_SUCCESS;
                return sBlck->Status;
            }
            else
            {
                return unchecked((int)0xC0000010);
            }
        }
    }

    class IODummy : AIOBase
    {
        public IODummy(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION * io, _COMM_BUFFER_OUT * pcomOutBuf, _COMM_BUFFER_IN * pcomInBuf, _IO_STATUS_BLOCK * sBlck)
        {
            sBlck->Status = MyWorkerClass.STATUS_SUCCESS;

            return sBlck->Status;
        }
    }
}
