/*
 * Keeps a local cache file for each DirEntry and works on it through raw Win32 handles.
 * OpenCacheFile gives the entry a random path under the connection's cache folder the first time,
 * then opens or creates the file and stores the handle in dir.writeHandle, so later calls reuse
 * it. CloseCacheFile releases that handle. TruncateCacheFile and SetRealCacheFileSize each open
 * the file, read its size, may update dir.fileSize, and close it again.
 */
using System;
using System.Linq;
using GalneLor.Data;
using GalneLor.Online;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace NordeTor
{
    partial class FileHelper
    {
        /// <summary>
        /// Also marks "no handle open" in dir.writeHandle; OpenCacheFile treats any other value as
        /// an already open handle.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileSize(IntPtr hFile, IntPtr lpFileSizeHigh);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetFilePointer(IntPtr hFile, int lDistanceToMove, IntPtr lpDistanceToMoveHigh, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetEndOfFile(IntPtr hFile);

        private FileHelper() { }

        /// <summary>
        /// The entry's open cache file, opened (and made, in the connection's cache folder, the
        /// first time) for reading and writing; the handle is kept in dir.writeHandle until
        /// CloseCacheFile. INVALID_HANDLE_VALUE when it cannot be opened.
        /// </summary>
        public static IntPtr OpenCacheFile(Connection con, DirEntry dir)
        {
            if (dir.writeHandle != INVALID_HANDLE_VALUE)
                return dir.writeHandle;
            if (dir.localpath == null)
            {
                string folder = System.IO.Path.Combine(GalneLor.Common.Data.MainDirectory, "OnlineCache", con.name);
                System.IO.Directory.CreateDirectory(folder);
                // The "N" format gives 32 hex digits with no dashes, so each entry gets its own
                // file name.
                dir.localpath = System.IO.Path.Combine(folder, Guid.NewGuid().ToString("N"));
            }
            unsafe
            {
                fixed (char* path = dir.localpath)
                {
                    // OPEN_ALWAYS opens an existing file or creates a new one. If the open fails,
                    // -1 is stored, so the next call tries again.
                    dir.writeHandle = (IntPtr)MyWorkerClass.CreateFileW(path, MyWorkerClass.GENERIC_READ | MyWorkerClass.GENERIC_WRITE,
                        MyWorkerClass.FILE_SHARE_READ | MyWorkerClass.FILE_SHARE_WRITE, null, MyWorkerClass.OPEN_ALWAYS, 0, null);
                }
            }
            return dir.writeHandle;
        }

        public static void CloseCacheFile(Connection con, DirEntry dir)
        {
            IntPtr h = dir.writeHandle; // get WriteHandle from DirEntry 
            if (h != INVALID_HANDLE_VALUE)
            {
                CloseHandle(h);
                // Without this reset, the next OpenCacheFile would return the closed handle.
                dir.writeHandle = INVALID_HANDLE_VALUE;
            }
        }
        public static void TruncateCacheFile(Connection con, DirEntry dir, long filesize)
        {
            IntPtr h = OpenCacheFile(con, dir);
            // Truncate the file at required size.
            if (h != INVALID_HANDLE_VALUE)
            {
                uint size = GetFileSize(h, IntPtr.Zero);
                // Only shrinks the file: a 500-byte file with filesize 200 is cut to 200, while
                // filesize 800 leaves the file and dir.fileSize unchanged.
                if (size > filesize)
                {
                    // seek to offset 
                    uint retval = SetFilePointer(h, (int)filesize, IntPtr.Zero, MyWorkerClass.FILE_BEGIN);
                    // 0xFFFFFFFF is SetFilePointer's failure return. On that failure, or if
                    // SetEndOfFile fails, dir.fileSize keeps its old value.
                    if (retval != 0xFFFFFFFF)
                    {
                        if (SetEndOfFile(h) != 0)
                        {
                            // before closing handel update the file Size in DirEntry object
                            dir.fileSize = filesize;
                        }
                    }
                }
            }
            CloseCacheFile(con, dir);
        }
        public static bool SetRealCacheFileSize(Connection con, DirEntry dir)
        {
            long filesize = 0;
            IntPtr h;
            bool retval = false;
            if (dir.localpath != null)
            {
                h = FileHelper.OpenCacheFile(con, dir);
                if (h != INVALID_HANDLE_VALUE)
                {
                    filesize = GetFileSize(h, IntPtr.Zero);
                    // Returns true only when the size on disk differs from the recorded one. With
                    // no localpath, nothing is opened and the result is false.
                    if (dir.fileSize != filesize)
                    {
                        dir.fileSize = filesize;
                        retval = true;
                    }
                }
                FileHelper.CloseCacheFile(con, dir);
            }
            return retval;
        }
    }
}
