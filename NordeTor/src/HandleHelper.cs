/*
 * Wraps one Win32 handle opened with CreateFileW on an existing path, shared for reading and
 * writing, with no access rights requested; DriverHandleHelper points it at the \\.\ECVFS device
 * path. The constructor opens the handle and GetHandle hands it out raw. Dispose closes it and
 * then sets it to INVALID_HANDLE, so the handle is closed only once however often Dispose is
 * called.
 */
using System;
using System.Runtime.InteropServices;

namespace NordeTor
{
    class HandleHelper : IDisposable
    {
        /// <summary>
        /// Starts as null; after Init it holds either the opened handle or INVALID_HANDLE.
        /// </summary>
        unsafe private void *filehandle = null;

        unsafe private void Init(char* localfilepath)
        {
            filehandle = MyWorkerClass.CreateFileW(localfilepath, 0, MyWorkerClass.FILE_SHARE_READ | MyWorkerClass.FILE_SHARE_WRITE,
                                            null, MyWorkerClass.OPEN_EXISTING, 0, null);

            // On failure the field stays INVALID_HANDLE, so users of GetHandle must check for it,
            // and CloseFileHandle skips it.
            if (filehandle == (void*)MyWorkerClass.INVALID_HANDLE)
            {
                MyWorkerClass.GetLastError();
            }
        }

        unsafe public HandleHelper(char *localfilepath)
        {
            Init(localfilepath);
        }

        unsafe private void CloseFileHandle()
        {
            if (filehandle != (void*)MyWorkerClass.INVALID_HANDLE)
            {
                MyWorkerClass.CloseHandle(filehandle);
                filehandle = (void*)MyWorkerClass.INVALID_HANDLE;
            }
        }

        unsafe public void* GetHandle()
        {
            return filehandle;
        }


        #region IDisposable Support
        /// <summary>
        /// The handle is closed only on the disposing path, which is the one Dispose() takes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseFileHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    class DriverHandleHelper : HandleHelper
    {
        /// <summary>
        /// Allocated once per process as a UTF-16 string in unmanaged memory, so the char* given to
        /// the base constructor stays valid for every instance.
        /// </summary>
        private static readonly IntPtr driverPath = Marshal.StringToHGlobalUni("\\\\.\\ECVFS");

        unsafe public DriverHandleHelper() : base((char*)driverPath.ToPointer())
        {
        }
    }
}
