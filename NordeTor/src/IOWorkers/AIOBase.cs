/*
 * Base of the request workers. It keeps the DriveParHolder boxed as a ValueType, exposes the
 * holder's fields as properties, and builds a CommunicationHelper from the holder's connection and
 * service.
 */
using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    abstract class AIOBase : IIOWorker
    {
        protected ValueType paramsHolder = null;
        protected CommunicationHelper chService = null;

        public abstract unsafe int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck);

        protected virtual COnlineConnection conn => ((DriveParHolder)paramsHolder).conn;

        protected virtual DirEntry dir
        {
            get => ((DriveParHolder)paramsHolder).dir;
            set
            {
                // DriveParHolder is a struct, so the setter unboxes a copy, changes it and boxes
                // it again into paramsHolder; the box the caller passed is not changed, so the new
                // value is seen only through this worker.
                var holder = (DriveParHolder)paramsHolder;
                holder.dir = value;
                paramsHolder = holder;
            }
        }

        protected virtual FileEntry file
        {
            get => ((DriveParHolder)paramsHolder).file;
            set
            {
                var holder = (DriveParHolder)paramsHolder;
                holder.file = value;
                paramsHolder = holder;
            }
        }


        unsafe protected virtual char* uName => ((DriveParHolder)paramsHolder).uName;
        unsafe protected virtual char* url => ((DriveParHolder)paramsHolder).url;

        /// <summary>
        /// Casting pars throws InvalidCastException if it is not a DriveParHolder.
        /// </summary>
        protected AIOBase(ValueType pars)
        {
            paramsHolder = pars;
            chService = new CommunicationHelper(((DriveParHolder)pars).conn, ((DriveParHolder)pars).service);
        }
    }
}
