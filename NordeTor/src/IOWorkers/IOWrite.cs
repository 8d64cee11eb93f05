using System;
using System.Diagnostics.CodeAnalysis;
using GalneLor.Online;


namespace NordeTor.IOWorkers
{
    partial class IOWrite : AIOBase
    {
        /// <summary>
        /// The worker for write requests.
        /// </summary>
        public IOWrite(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Writes the request's data into the file's cache at the request's offset; the file is
        /// then written (cFlaggedDirty) and goes to the server when closed.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            if (!dir.isfile)
                return MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST;
            IntPtr h = FileHelper.OpenCacheFile(conn, dir);
            if (h == new IntPtr(MyWorkerClass.INVALID_HANDLE))
                return MyWorkerClass.STATUS_ACCESS_DENIED;

            int high = (int)(io->ByteOffset >> 32);
            uint written = 0;
            if (MyWorkerClass.SetFilePointer((void*)h, (int)io->ByteOffset, &high, MyWorkerClass.FILE_BEGIN) == 0xFFFFFFFF
                || !MyWorkerClass.WriteFile((void*)h, (byte*)pcomOutBuf + sizeof(_COMM_BUFFER_OUT), pcomOutBuf->DataLength, &written, null))
            {
                return MyWorkerClass.STATUS_UNSUCCESSFUL;
            }

            dir.Options |= DirEntry.OverlayOption.cFlaggedDirty;
            dir.fileSize = Math.Max(dir.fileSize, io->ByteOffset + written);
            dir.changeDate = DateTime.UtcNow;
            sBlck->Information = written;
            return MyWorkerClass.STATUS_SUCCESS;
        }
    }
}
