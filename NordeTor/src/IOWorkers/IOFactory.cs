/*
 * Maps a request's major function code to a new worker for it and passes each worker the same
 * parameter holder. Flush and lock requests get IODummy, which only reports success. A code
 * without a case yields null after a debug trace, so callers must check for null.
 */
using System;

namespace NordeTor.IOWorkers
{
    class IOFactory
    {
        /// <summary>
        /// The constructor is private, so the class is used only through its static method.
        /// </summary>
        private IOFactory()
        {
        }

        /// <summary>
        /// Each call creates a new worker; nothing is cached.
        /// </summary>
        unsafe public static IIOWorker GetIOWorker(_IO_STACK_LOCATION *irpSp, ValueType pars)
        {
            IIOWorker worker = null;
            byte mjfun = irpSp->MajorFunction;
            switch (mjfun)
            {
                case (byte)MajorFunction.IRP_MJ_CREATE:
                    worker = new IOWorkers.IOCreate(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_CLOSE:
                    worker = new IOWorkers.IOClose(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_READ:
                    worker = new IOWorkers.IORead(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_WRITE:
                    worker = new IOWorkers.IOWrite(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_QUERY_INFORMATION:
                    worker = new IOWorkers.IOInfo(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_SET_INFORMATION:
                    worker = new IOWorkers.IOSetInfo(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_FLUSH_BUFFERS:
                    worker = new IOWorkers.IODummy(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_DIRECTORY_CONTROL:
                    worker = new IOWorkers.IODirectory(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_INTERNAL_DEVICE_CONTROL:
                    worker = new IOWorkers.IOInternalControl(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_LOCK_CONTROL:
                    worker = new IOWorkers.IODummy(pars);
                    break;
                case (byte)MajorFunction.IRP_MJ_CLEANUP:
                    worker = new IOWorkers.IOClean(pars);
                    break;
                // This worker fills a file's cache with the server content before the file is
                // written.
                case (byte)MajorFunction.IRP_MJ_READ4WRITE:
                    worker = new IOWorkers.IORead4Write(pars);
                    break;
                // Unknown codes leave worker null, which is what the method returns.
                default:
                    System.Diagnostics.Debug.WriteLine(string.Format("Not Implemented={0}", mjfun));
                    break;
            }
            
            return worker;
        }
    }
}
