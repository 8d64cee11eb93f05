/*
 * Holds the workers for information, set-information and internal-control requests. IOInfo fills
 * the basic and standard information replies. IOSetInfo handles delete disposition, rename, end of
 * file and time changes. IOInternalControl copies open and handle counts into the entry when the
 * FCB matches, and IOLock and IODummy answer without doing any work. Input structures are read at
 * offset 60 of the out buffer, and replies are written just after the in header.
 */
using System;
using System.Collections.Generic;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    class IOLock : AIOBase
    {
        public IOLock(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Every request that reaches this worker is refused.
        /// </summary>
        public override unsafe int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            return MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST;
        }
    }

    partial class IOInfo : AIOBase
    {
        public IOInfo(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Answers FileBasicInformation (times, attributes) and FileStandardInformation (sizes,
        /// delete pending, folder); a file with a cache reports the cache's size.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            byte* data = (byte*)pcomInBuf + sizeof(_COMM_BUFFER_IN);
            switch (io->FileInformationClass)
            {
                // FILE_BASIC_INFORMATION: the creation time, then last access, last write and
                // change time all taken from changeDate, then the attributes written as 8 bytes,
                // 40 bytes in all.
                case MyWorkerClass.FileBasicInformation:
                    *(long*)data = ConvertHelper.ToFileTime(dir.creationDate);
                    *(long*)(data + 8) = *(long*)(data + 16) = *(long*)(data + 24) = ConvertHelper.ToFileTime(dir.changeDate);
                    *(long*)(data + 32) = dir.isfile ? MyWorkerClass.FILE_ATTRIBUTE_NORMAL : MyWorkerClass.FILE_ATTRIBUTE_DIRECTORY;
                    sBlck->Information = 40;
                    return MyWorkerClass.STATUS_SUCCESS;
                // FILE_STANDARD_INFORMATION: AllocationSize and EndOfFile both equal the file size
                // (0 for a folder), NumberOfLinks is 1, DeletePending follows the deleted flag and
                // Directory is set for folders, 24 bytes in all.
                case MyWorkerClass.FileStandardInformation:
                    // When the cached file is not open for writing, the entry's size is first
                    // updated from the cache through FileHelper.
                    if (dir.isfile && dir.localpath != null && dir.writeHandle == new IntPtr(MyWorkerClass.INVALID_HANDLE))
                        FileHelper.SetRealCacheFileSize(conn, dir);
                    *(long*)data = *(long*)(data + 8) = dir.isfile ? dir.fileSize : 0;
                    *(uint*)(data + 16) = 1;
                    data[20] = (byte)(0 != (dir.Options & DirEntry.OverlayOption.cFlaggedDeleted) ? 1 : 0);
                    data[21] = (byte)(dir.isfile ? 0 : 1);
                    sBlck->Information = 24;
                    return MyWorkerClass.STATUS_SUCCESS;
            }
            // Any other information class is refused.
            return MyWorkerClass.STATUS_INVALID_PARAMETER;
        }
    }

    partial class IOSetInfo : AIOBase
    {
        /// <summary>
        /// Handles a delete disposition. The server must allow the delete, a locally new or changed
        /// entry must have no live child, and an entry already marked delete-on-close is refused. A
        /// delete lock is then taken. If the DeleteFile byte at offset 60 is set, the entry is
        /// flagged deleted and Explorer is told; a zero byte leaves the flags as they were.
        /// </summary>
        unsafe private int Delete(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            int canBe = chService.CanBeDeleted(dir, url);
            sBlck->Status = canBe;
            if (canBe != MyWorkerClass.STATUS_SUCCESS)
                return canBe;

            DirEntry mchild = null;

            // The child scan runs only for entries that are new or changed locally.
            if (0 != (dir.Options & (DirEntry.OverlayOption.cFlaggedAdded | DirEntry.OverlayOption.cFlaggedDirty)))
            {
                mchild = null;

                // Walks the entries that follow dir.path in the connection's order. Siblings and
                // deeper descendants are passed over. The walk stops at the first entry with
                // another parent that lies outside dir, or at the first child of dir not flagged
                // deleted; the latter leaves mchild set and the status at directory-not-empty.
                using (IEnumerator<DirEntry> it = conn.Upper_bound(dir.path, true).GetEnumerator())
                {
                    while (it.MoveNext())
                    {
                        mchild = it.Current;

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

            // A live child was found, so the delete fails with the not-empty status.
            if (mchild != null)
            {
                return sBlck->Status;
            }

            if (0 != (dir.Options & DirEntry.OverlayOption.cFlaggedDeleteWhenClose))
            {
                sBlck->Status = MyWorkerClass.STATUS_ACCESS_DENIED;

                return MyWorkerClass.STATUS_ACCESS_DENIED;
            }

            // The server's delete lock must be taken before the entry is flagged.
            int x = chService.Lock(dir, url, EnumLockFlag.cDelete);
            sBlck->Status = x;
            if (MyWorkerClass.STATUS_SUCCESS != x)
            {
                return x;
            }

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

        /// <summary>
        /// Delete (FileDispositionInformation), rename, and the end of file of a cached file;
        /// times (FileBasicInformation) are kept by the server and accepted without change.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            switch (io->FileInformationClass)
            {
                case MyWorkerClass.FileDispositionInformation:
                    return Delete(io, pcomOutBuf, pcomInBuf, sBlck);
                case MyWorkerClass.FileRenameInformation:
                    return Rename(pcomOutBuf);
                case MyWorkerClass.FileEndOfFileInformation:
                    if (!dir.isfile || dir.localpath == null)
                        return MyWorkerClass.STATUS_NOT_SUPPORTED;
                    // The new end of file is the long at offset 60; the cache file is set to it
                    // through FileHelper, and the entry is marked changed.
                    FileHelper.TruncateCacheFile(conn, dir, *(long*)((byte*)pcomOutBuf + 60));
                    dir.Options |= DirEntry.OverlayOption.cFlaggedDirty;
                    return MyWorkerClass.STATUS_SUCCESS;
                // Time changes are accepted and ignored.
                case MyWorkerClass.FileBasicInformation:
                    return MyWorkerClass.STATUS_SUCCESS;
            }
            return MyWorkerClass.STATUS_INVALID_PARAMETER;
        }

        /// <summary>
        /// FILE_RENAME_INFORMATION at offset 60: ReplaceIfExists (byte 0), FileNameLength in bytes
        /// (at 16) and the new name of the drive (at 20). An entry already on the server is moved
        /// there; the entry then stands under its new path, and a folder's contents are listed
        /// anew.
        /// </summary>
        unsafe private int Rename(_COMM_BUFFER_OUT* pcomOutBuf)
        {
            byte* info = (byte*)pcomOutBuf + 60;
            // FileNameLength is in bytes, so 24 gives 12 characters.
            string newName = new string((char*)(info + 20), 0, (int)(*(uint*)(info + 16) / 2));
            string newUrl = conn.GetUrlFromDriveName(newName);
            string newPath = conn.GetPathFromUrl(newUrl);
            DirEntry existing = conn.FindDirEntryByName(newPath);
            // An existing target is a collision unless ReplaceIfExists is set or the target is
            // this same entry.
            if (existing != null && existing != dir && 0 == info[0])
                return MyWorkerClass.STATUS_OBJECT_NAME_COLLISION;

            // Only entries that already exist on the server are moved there; a locally new entry
            // changes only its name here.
            if (0 == (dir.Options & DirEntry.OverlayOption.cFlaggedAdded))
            {
                int x = chService.Move(dir, url, newUrl);
                if (x != MyWorkerClass.STATUS_SUCCESS)
                    return x;
            }

            if (existing != null && existing != dir)
                conn.DeleteDirEntry(existing);
            // The entry is taken out and added back so the connection finds it by its new path; a
            // replaced target is dropped first.
            conn.DeleteDirEntry(dir);
            dir.path = newPath;
            dir.url = newUrl;
            dir.parent = null;
            // A folder loses cCheckedExists, so its contents, whose paths changed, are listed
            // again on the next access.
            if (!dir.isfile)
                dir.Options &= ~DirEntry.OverlayOption.cCheckedExists;
            conn.AddDirEntry(dir);
            return MyWorkerClass.STATUS_SUCCESS;
        }
    }

    class IOInternalControl : AIOBase
    {
        public IOInternalControl(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION * io, _COMM_BUFFER_OUT * pcomOutBuf, _COMM_BUFFER_IN * pcomInBuf, _IO_STATUS_BLOCK * sBlck)
        {
            // The long at offset 60 must equal this entry's FCB; then the bytes at offsets 85 and
            // 86 become the use and handle counts, each at most 255.
            if (dir.lFcb == *(long *)((byte *)pcomOutBuf + 60))
            {
                dir.UseCount = *((byte *)pcomOutBuf + 60 + 25);
                dir.HandleCount = *((byte *)pcomOutBuf + 60 + 26);
                sBlck->Status = MyWorkerClass.STATUS_SUCCESS;
                return sBlck->Status;
            }
            else
            {
                return MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST;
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
