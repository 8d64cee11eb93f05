using System;
using GalneLor.Common;
using GalneLor.Logging;
using GalneLor.Online;
using NordeTor.IOWorkers;

namespace NordeTor
{
    /// <summary>
    /// The drive's side of the driver: the request loop and the messages to the driver.
    /// </summary>
    partial class NordeTorDrive
    {
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Milliseconds between two pings that tell the driver the host is alive.
        /// </summary>
        private const int PING_INTERVAL = 1000;

        unsafe private NordeTorDrive(COnlineConnection con, ICommunicationService service)
        {
            conn = con;
            this.service = service;
            chService = new CommunicationHelper(con, service);
            inbuf = (byte*)MyWorkerClass.LocalAlloc(MyWorkerClass.LPTR, MyWorkerClass.BUFFER_SIZE);
            outbuf = (byte*)MyWorkerClass.LocalAlloc(MyWorkerClass.LPTR, MyWorkerClass.BUFFER_SIZE);
            pcomOutBuf = (_COMM_BUFFER_OUT*)outbuf;
            pcomInBuf = (_COMM_BUFFER_IN*)inbuf;
            irpSp = &pcomOutBuf->Stack;
            sBlck = &pcomInBuf->IoStatus;
        }

        /// <summary>
        /// The drive's thread: takes each request of the drive from the driver, lets the worker
        /// for its major function answer, and sends the answer back, until the driver stops the
        /// drive.
        /// </summary>
        unsafe public void StartDriverService()
        {
            try
            {
                using (var device = new DriverHandleHelper())
                {
                    void* h = device.GetHandle();
                    if (h == (void*)MyWorkerClass.INVALID_HANDLE)
                        return;
                    char drive = conn.drive[0];
                    uint returned;
                    while (MyWorkerClass.DeviceIoControl(h, MyWorkerClass.IOCTL_ECVFS_GET_REQUEST, &drive, sizeof(char), outbuf, MyWorkerClass.BUFFER_SIZE, &returned, null))
                    {
                        ProcessRequest();
                        MyWorkerClass.DeviceIoControl(h, MyWorkerClass.IOCTL_ECVFS_ANSWER, inbuf, MyWorkerClass.BUFFER_SIZE, null, 0, &returned, null);
                    }
                }
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Answers the request in outbuf into inbuf. The entry is found by its path in the online
        /// tree; a request that goes pending keeps its pirp on the entry until it ends.
        /// </summary>
        unsafe private void ProcessRequest()
        {
            pcomInBuf->pirp = pcomOutBuf->pirp;
            pcomInBuf->lFcb = pcomOutBuf->lFcb;
            sBlck->Status = MyWorkerClass.STATUS_SUCCESS;
            sBlck->Information = 0;

            string name = new string((char*)(outbuf + sizeof(_COMM_BUFFER_OUT) + pcomOutBuf->DataLength), 0, (int)pcomOutBuf->FileNameLength);
            string url = conn.GetUrlFromDriveName(name);
            DirEntry dir = conn.FindDirEntryByName(conn.GetPathFromUrl(url));
            byte mj = irpSp->MajorFunction;
            if (dir == null && mj != (byte)MajorFunction.IRP_MJ_CREATE)
            {
                bool closing = mj == (byte)MajorFunction.IRP_MJ_CLEANUP || mj == (byte)MajorFunction.IRP_MJ_CLOSE;
                sBlck->Status = closing ? MyWorkerClass.STATUS_SUCCESS : MyWorkerClass.STATUS_OBJECT_NAME_NOT_FOUND;
                return;
            }

            bool ownsPirp = dir != null && dir.pirp == 0;
            if (ownsPirp)
                dir.pirp = pcomOutBuf->pirp;
            int status;
            fixed (char* pUrl = url, pName = name)
            {
                var pars = new DriveParHolder { conn = conn, service = service, dir = dir, file = conn.FindFE(pcomOutBuf->lFileObject), url = pUrl, uName = pName };
                try
                {
                    IIOWorker worker = IOFactory.GetIOWorker(irpSp, pars);
                    status = worker == null ? MyWorkerClass.STATUS_INVALID_DEVICE_REQUEST : worker.ProcessIO(irpSp, pcomOutBuf, pcomInBuf, sBlck);
                }
                catch (Exception ex)
                {
                    Log.Write("ONLINE", LogLevel.Error, "Request " + mj + " on " + name + " failed: " + ex);
                    status = MyWorkerClass.STATUS_UNSUCCESSFUL;
                }
            }
            if (ownsPirp && status != MyWorkerClass.STATUS_PENDING)
                dir.pirp = 0;
            sBlck->Status = status;
        }

        /// <summary>
        /// Tells the driver about the connection's drive: cs_notdefined mounts it, cs_ping keeps
        /// the drives alive, cs_stopHost stops it. ERROR_SUCCESS or the Win32 error.
        /// </summary>
        unsafe public static int SendConnectionMessage(COnlineConnection con, conn_state state, int param, bool hard)
        {
            using (var device = new DriverHandleHelper())
            {
                void* h = device.GetHandle();
                if (h == (void*)MyWorkerClass.INVALID_HANDLE)
                    return (int)MyWorkerClass.GetLastError();
                var message = new _CONN_MESSAGE { State = (int)state, Param = param, Drive = con == null ? '\0' : con.drive[0], Hard = hard ? 1 : 0 };
                uint returned;
                if (!MyWorkerClass.DeviceIoControl(h, MyWorkerClass.IOCTL_ECVFS_CONNECTION, &message, (uint)sizeof(_CONN_MESSAGE), null, 0, &returned, null))
                    return (int)MyWorkerClass.GetLastError();
                return ERROR_SUCCESS;
            }
        }

        /// <summary>
        /// The final answer to a request that was answered STATUS_PENDING.
        /// </summary>
        unsafe public static int AnswerPending(long pirp, int status)
        {
            using (var device = new DriverHandleHelper())
            {
                var answer = new _COMM_BUFFER_IN { pirp = pirp };
                answer.IoStatus.Status = status;
                uint returned;
                if (!MyWorkerClass.DeviceIoControl(device.GetHandle(), MyWorkerClass.IOCTL_ECVFS_ANSWER, &answer, (uint)sizeof(_COMM_BUFFER_IN), null, 0, &returned, null))
                    return (int)MyWorkerClass.GetLastError();
                return ERROR_SUCCESS;
            }
        }

        /// <summary>
        /// Pings the driver until StopDriverService clears pingShouldContinue.
        /// </summary>
        private static void PingThreadFunction()
        {
            pingShouldContinue = true;
            while (pingShouldContinue)
            {
                SendConnectionMessage(null, conn_state.cs_ping, 0, false);
                MyWorkerClass.Sleep(PING_INTERVAL);
            }
        }
    }
}
