/*
 * Owns the state of one drive session: the connection, service and helper, plus the unmanaged in
 * and out buffers and the pointers into them. StartDriverThread builds the drive, sends the
 * connection a state message, starts the shared ping thread and returns a worker thread that has
 * not been started. StopDriverService clears the ping flag and sends the stop message. Dispose
 * removes the Windows hook and frees both buffers.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NordeTor
{
    partial class NordeTorDrive : IDisposable
    {
        private COnlineConnection conn = null;
        private GalneLor.Common.ICommunicationService service = null;
        private CommunicationHelper chService = null;

        /// <summary>
        /// Both buffers are freed with LocalFree in PutAway, so they must come from memory that
        /// LocalFree accepts.
        /// </summary>
        unsafe private byte* inbuf = null;
        unsafe private byte* outbuf = null;

        unsafe private _COMM_BUFFER_OUT *pcomOutBuf = null;
        unsafe private _COMM_BUFFER_IN *pcomInBuf = null;
        unsafe private _IO_STACK_LOCATION *irpSp = null;

        unsafe private _IO_STATUS_BLOCK *sBlck = null;

        static private string sidString = null;

        /// <summary>
        /// These are static across all drives, so one ping thread and one flag serve every
        /// connection.
        /// </summary>
        static bool pingShouldContinue = false;
        static System.Threading.Thread pingThread = null;

        public static uint logLevel = 0;

        unsafe private void PutAway()
        {
            // The hook is removed and cleared only once; both buffers are then freed and set to
            // null.
            if (MyWorkerClass.tt != null)
            {
                MyWorkerClass.UnhookWindowsHookEx((HOOKPROC*)MyWorkerClass.tt);
                MyWorkerClass.tt = null;
            }

            MyWorkerClass.LocalFree(inbuf);
            inbuf = null;

            MyWorkerClass.LocalFree(outbuf);
            outbuf = null;
        }

        public static System.Threading.Thread StartDriverThread(COnlineConnection con, GalneLor.Common.ICommunicationService service)
        {
            NordeTorDrive drv = new NordeTorDrive(con, service);
            // The thread is created but not started; the caller starts it.
            System.Threading.Thread drvThread = new System.Threading.Thread(drv.StartDriverService);
            drvThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            int error = SendConnectionMessage(con, conn_state.cs_notdefined, 0, false);
            // If the connection message fails, null is returned and no ping thread is started.
            if (error != ERROR_SUCCESS)
            {
                return null;
            }
            // A ping thread is started only while pingShouldContinue is false.
            if (!pingShouldContinue)
            {
                pingThread = new System.Threading.Thread(PingThreadFunction);
                pingThread.Priority = System.Threading.ThreadPriority.AboveNormal;
                pingThread.Start();
                MyWorkerClass.Sleep(2);
            }
            return drvThread;
        }


        public static int StopDriverService(COnlineConnection con)
        {
            pingShouldContinue = false;
            // The short sleep comes between clearing the flag and sending the stop message.
            MyWorkerClass.Sleep(2);
            SendConnectionMessage(con, conn_state.cs_stopHost, 0, false);
            // Always returns -1.
            return -1;
        }


        public static void DbgPrintCli(string Format, params object[] args)
        {
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                PutAway();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

}
