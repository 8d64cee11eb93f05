/*
 * Serves reads of drive files. IOReadBase.ReadFrom copies a stream into the reply buffer in 16 KB
 * chunks and reports how many bytes it copied. IORead reads from the local cache file when one
 * exists; otherwise it downloads just the requested range. IORead4Write copies the whole server
 * file into the cache before the file is first written, so later writes change a complete copy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    abstract class IOReadBase : AIOBase
    {
        /// <summary>
        /// State of the current ReadFrom call: the source position, the in-out length pointer and
        /// the destination; SetPars sets it afresh at each call.
        /// </summary>
        private long currlen;
        unsafe private uint *plen;
        unsafe private byte *currbuf;

        unsafe private void SetPars(long nstart, uint* nlen, byte* ncurrbuf)
        {
            currlen = nstart;
            plen = nlen;
            currbuf = ncurrbuf;
        }

        public IOReadBase(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Reads *nlen bytes of the source, from its position nstart when it can seek (else from
        /// where it stands), into ncurrbuf; *nlen becomes the count read. STATUS_END_OF_FILE when nothing
        /// was left to read.
        /// </summary>
        unsafe protected int ReadFrom(Stream source, long nstart, uint* nlen, byte* ncurrbuf)
        {
            SetPars(nstart, nlen, ncurrbuf);
            if (source.CanSeek)
                source.Seek(currlen, SeekOrigin.Begin);
            uint wanted = *plen;
            uint done = 0;
            byte[] chunk = new byte[0x4000];
            while (done < wanted)
            {
                // Each pass reads at most 16384 bytes or what is still wanted, so 40000 bytes take
                // passes of 16384, 16384 and 7232. A read that returns nothing ends the loop
                // early.
                int n = source.Read(chunk, 0, (int)Math.Min(chunk.Length, wanted - done));
                if (n <= 0)
                    break;
                Marshal.Copy(chunk, 0, (IntPtr)(currbuf + done), n);
                done += (uint)n;
                currlen += n;
            }
            *plen = done;
            // A short read is a success with the smaller count; only zero bytes read when some
            // were wanted counts as end of file.
            return done == 0 && wanted > 0 ? MyWorkerClass.STATUS_END_OF_FILE : MyWorkerClass.STATUS_SUCCESS;
        }
    }

    /// <summary>
    /// Reads a file: from its cache where it has one, else the range from the server.
    /// </summary>
    class IORead : IOReadBase
    {
        public IORead(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            if (!dir.isfile)
                return MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST;
            // A read at or past the known size ends at once.
            if (io->ByteOffset >= dir.fileSize)
                return MyWorkerClass.STATUS_END_OF_FILE;
            // The length is the least of the request, the buffer room after the in header and the
            // bytes left; for size 100, offset 90 and a request of 4096 it is 10.
            uint len = (uint)Math.Min(Math.Min(io->Length, MyWorkerClass.BUFFER_SIZE - sizeof(_COMM_BUFFER_IN)), dir.fileSize - io->ByteOffset);
            byte* data = (byte*)pcomInBuf + sizeof(_COMM_BUFFER_IN);
            int x;
            if (dir.localpath != null && File.Exists(dir.localpath))
            {
                using (var cache = new FileStream(dir.localpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    x = ReadFrom(cache, io->ByteOffset, &len, data);
            }
            else
            {
                // The range end is inclusive, so offset 90 with length 10 asks for bytes 90 to 99.
                x = chService.Download(dir, url, io->ByteOffset, io->ByteOffset + len - 1, out Stream stream);
                if (x != MyWorkerClass.STATUS_SUCCESS)
                    return x;
                // the server's stream starts at the range's first byte
                using (stream)
                    x = ReadFrom(stream, 0, &len, data);
            }
            // Information is the count that ReadFrom actually copied.
            sBlck->Information = len;
            return x;
        }
    }

    /// <summary>
    /// Before the first write to a file: its cache gets the server's content, so that the writes
    /// change a whole copy.
    /// </summary>
    class IORead4Write : IOReadBase
    {
        public IORead4Write(ValueType pars) : base(pars)
        {

        }

        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            if (!dir.isfile)
                return MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST;
            // Nothing is fetched when the cache already exists, the file is empty, or the entry is
            // new or changed locally, because the server copy would overwrite those local changes.
            if ((dir.localpath != null && File.Exists(dir.localpath)) || dir.fileSize == 0
                || 0 != (dir.Options & (DirEntry.OverlayOption.cFlaggedAdded | DirEntry.OverlayOption.cFlaggedDirty)))
            {
                return MyWorkerClass.STATUS_SUCCESS;
            }

            int x = chService.Download(dir, url, 0, dir.fileSize - 1, out Stream stream);
            if (x != MyWorkerClass.STATUS_SUCCESS)
                return x;
            // The cache is opened and closed through FileHelper before it is opened by path for
            // writing; if that open fails, access is denied.
            if (FileHelper.OpenCacheFile(conn, dir) == new IntPtr(MyWorkerClass.INVALID_HANDLE))
                return MyWorkerClass.STATUS_ACCESS_DENIED;
            FileHelper.CloseCacheFile(conn, dir);
            using (stream)
            using (var cache = new FileStream(dir.localpath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                stream.CopyTo(cache);
            return MyWorkerClass.STATUS_SUCCESS;
        }
    }
}
