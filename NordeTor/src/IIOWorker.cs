/*
 * Declares the parameter bundle that every I/O worker receives for a request, and the single
 * method through which each worker handles one request using the driver's buffers and status
 * block.
 */
using System;

using GalneLor.Online;

namespace NordeTor
{
    public struct DriveParHolder
    {
        public COnlineConnection conn;
        public GalneLor.Common.ICommunicationService service;
        public ValueType timeOut;
        public bool bTimeOut;
        public DirEntry dir;
        public FileEntry file;

        unsafe public char* url;
        unsafe public char* uName;
    }

    public interface IIOWorker
    {
        unsafe int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck);
    }
}
