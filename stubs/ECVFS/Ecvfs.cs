// Stand-in for the ECVFS kernel file-system driver (device \\.\ECVFS) that the online drive
// (011) serves, and for the Win32 calls of MyWorkerClass. The real driver is a Windows kernel
// module; this one lives in the process: a caller (Explorer's part: Ecvfs.Create, Read, Write,
// ...) builds a request in the drive's buffer layout and waits; the drive's loop takes it with
// DeviceIoControl, answers, and the caller gets the status and the data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NordeTor
{
    /// <summary>
    /// The NT major function codes, plus this driver's IRP_MJ_READ4WRITE: fill the cache before a
    /// write.
    /// </summary>
    public enum MajorFunction : byte
    {
        IRP_MJ_CREATE = 0x00,
        IRP_MJ_CLOSE = 0x02,
        IRP_MJ_READ = 0x03,
        IRP_MJ_WRITE = 0x04,
        IRP_MJ_QUERY_INFORMATION = 0x05,
        IRP_MJ_SET_INFORMATION = 0x06,
        IRP_MJ_FLUSH_BUFFERS = 0x09,
        IRP_MJ_DIRECTORY_CONTROL = 0x0c,
        IRP_MJ_INTERNAL_DEVICE_CONTROL = 0x0f,
        IRP_MJ_LOCK_CONTROL = 0x11,
        IRP_MJ_CLEANUP = 0x12,
        IRP_MJ_READ4WRITE = 0x1c
    }

    /// <summary>
    /// What a connection message tells the driver: a new host for a drive, a ping, or stop.
    /// </summary>
    public enum conn_state
    {
        cs_notdefined,
        cs_ping,
        cs_stopHost
    }

    /// <summary>
    /// MajorFunction first, then the parameters of the request: Options (create: disposition in
    /// the high byte, FILE_DIRECTORY_FILE in the low bits) or Length, the information class, and
    /// the byte offset of a read or write.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct _IO_STACK_LOCATION
    {
        [FieldOffset(0)] public byte MajorFunction;
        [FieldOffset(1)] public byte MinorFunction;
        [FieldOffset(2)] public byte Flags;
        [FieldOffset(3)] public byte Control;
        [FieldOffset(4)] public uint Options;
        [FieldOffset(4)] public uint Length;
        [FieldOffset(8)] public uint FileInformationClass;
        [FieldOffset(12)] public long ByteOffset;
    }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct _IO_STATUS_BLOCK
    {
        [FieldOffset(0)] public int Status;
        [FieldOffset(8)] public long Information;
    }

    /// <summary>
    /// A request from the driver: this 60-byte header, the request's data at offset 60
    /// (DataLength bytes), then the file name (FileNameLength characters, "\" for the root).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 60)]
    public struct _COMM_BUFFER_OUT
    {
        [FieldOffset(0)] public _IO_STACK_LOCATION Stack;
        [FieldOffset(20)] public long lFcb;
        [FieldOffset(28)] public long lFileObject;
        [FieldOffset(36)] public long pirp;
        [FieldOffset(44)] public uint DataLength;
        [FieldOffset(48)] public uint FileNameLength;
        [FieldOffset(52)] public char Drive;
    }

    /// <summary>
    /// The answer to the request pirp: the FCB (or, for a close, the references left), the
    /// status, and from offset 32 the data (IoStatus.Information bytes).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct _COMM_BUFFER_IN
    {
        [FieldOffset(0)] public long pirp;
        [FieldOffset(8)] public long lFcb;
        [FieldOffset(16)] public _IO_STATUS_BLOCK IoStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CONN_MESSAGE
    {
        public int State;
        public int Param;
        public char Drive;
        public int Hard;
    }

    public struct HOOKPROC
    {
        private IntPtr proc;
    }

    /// <summary>
    /// The Win32 calls and constants of the drive. File handles go to kernel32 (here the native
    /// stand-in beside this file); the device's handles go to <see cref="Ecvfs"/>.
    /// </summary>
    public static class MyWorkerClass
    {
        public const int STATUS_SUCCESS = 0;
        public const int STATUS_PENDING = 0x103;
        public const int STATUS_NO_MORE_FILES = unchecked((int)0x80000006);
        public const int STATUS_BUFFER_OVERFLOW = unchecked((int)0x80000005);
        public const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);
        public const int STATUS_INVALID_PARAMETER = unchecked((int)0xC000000D);
        public const int STATUS_NO_SUCH_DEVICE = unchecked((int)0xC000000E);
        public const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);
        public const int STATUS_END_OF_FILE = unchecked((int)0xC0000011);
        public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
        public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
        public const int STATUS_OBJECT_NAME_COLLISION = unchecked((int)0xC0000035);
        public const int STATUS_SHARING_VIOLATION = unchecked((int)0xC0000043);
        public const int STATUS_IO_TIMEOUT = unchecked((int)0xC00000B5);
        public const int STATUS_NOT_SUPPORTED = unchecked((int)0xC00000BB);
        public const uint STATUS_DIRECTORY_NOT_EMPTY = 0xC0000101;

        // create dispositions and options (Stack.Options)
        public const uint FILE_SUPERSEDE = 0, FILE_OPEN = 1, FILE_CREATE = 2, FILE_OPEN_IF = 3, FILE_OVERWRITE = 4, FILE_OVERWRITE_IF = 5;
        public const uint FILE_DIRECTORY_FILE = 1;

        // information classes
        public const uint FileDirectoryInformation = 1, FileBasicInformation = 4, FileStandardInformation = 5,
            FileRenameInformation = 10, FileDispositionInformation = 13, FileEndOfFileInformation = 20;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
        public const byte SL_RESTART_SCAN = 1;

        public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        public const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2;
        public const uint OPEN_EXISTING = 3, OPEN_ALWAYS = 4;
        public const int INVALID_HANDLE = -1;
        public const uint FILE_BEGIN = 0;

        public const uint IOCTL_ECVFS_CONNECTION = 0x222000, IOCTL_ECVFS_GET_REQUEST = 0x222004, IOCTL_ECVFS_ANSWER = 0x222008;
        public const uint BUFFER_SIZE = 0x10000;
        public const uint LPTR = 0x40;

        /// <summary>
        /// The keyboard hook of the host, if one is set.
        /// </summary>
        public static unsafe void* tt = null;

        [ThreadStatic] private static uint lastError;

        public static uint GetLastError() { return lastError; }

        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }

        public static unsafe void* LocalAlloc(uint flags, uint bytes)
        {
            IntPtr p = Marshal.AllocHGlobal((int)bytes);
            for (uint i = 0; (flags & LPTR) != 0 && i < bytes; i++)
                ((byte*)p)[i] = 0;
            return (void*)p;
        }

        public static unsafe void LocalFree(void* p)
        {
            if (p != null)
                Marshal.FreeHGlobal((IntPtr)p);
        }

        public static unsafe bool UnhookWindowsHookEx(HOOKPROC* hook) { return true; }

        public static unsafe void* CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template)
        {
            if (new string(name) == Ecvfs.DEVICE)
                return (void*)Ecvfs.Open();
            IntPtr h = Kernel32.CreateFileW(name, access, share, security, disposition, flags, template);
            if (h == (IntPtr)INVALID_HANDLE)
                lastError = (uint)Marshal.GetLastWin32Error();
            return (void*)h;
        }

        public static unsafe bool CloseHandle(void* h)
        {
            if (Ecvfs.Close((IntPtr)h))
                return true;
            return Kernel32.CloseHandle((IntPtr)h) != 0;
        }

        public static unsafe uint SetFilePointer(void* h, int distance, int* high, uint method)
        {
            return Kernel32.SetFilePointer((IntPtr)h, distance, high, method);
        }

        public static unsafe bool WriteFile(void* h, byte* buffer, uint count, uint* done, void* overlapped)
        {
            return Kernel32.WriteFile((IntPtr)h, buffer, count, done, overlapped) != 0;
        }

        public static unsafe bool DeviceIoControl(void* h, uint code, void* inBuffer, uint inSize, void* outBuffer, uint outSize, uint* returned, void* overlapped)
        {
            uint error = Ecvfs.Control((IntPtr)h, code, (byte*)inBuffer, inSize, (byte*)outBuffer, outSize, returned);
            lastError = error;
            return error == 0;
        }

        private static unsafe class Kernel32
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern int CloseHandle(IntPtr h);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint SetFilePointer(IntPtr h, int distance, int* high, uint method);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern int WriteFile(IntPtr h, byte* buffer, uint count, uint* done, void* overlapped);
        }
    }

    /// <summary>
    /// An open file of the drive, as the caller holds it: its name, file object and FCB.
    /// </summary>
    public sealed class EcvfsFile
    {
        public char Drive;
        public string Name;
        public long FileObject;
        public long Fcb;
        internal bool Prepared;
    }

    /// <summary>
    /// One entry of a directory listing (FILE_DIRECTORY_INFORMATION).
    /// </summary>
    public sealed class EcvfsFindData
    {
        public string Name;
        public long Size;
        public bool IsDirectory;
        public DateTime LastWriteTime;
    }

    /// <summary>
    /// The driver: one volume per drive letter whose host said cs_notdefined; requests wait in
    /// the volume's queue until the host's loop takes them, and the caller waits for the answer.
    /// A cleanup answered STATUS_PENDING waits for a second answer to the same request.
    /// </summary>
    public static class Ecvfs
    {
        public const string DEVICE = @"\\.\ECVFS";
        private const uint ERROR_NOT_READY = 21, ERROR_ALREADY_ASSIGNED = 85, ERROR_INVALID_PARAMETER = 87, ERROR_OPERATION_ABORTED = 995;
        private const int ANSWER_TIMEOUT = 60000;

        private sealed class Request
        {
            public long Id;
            public MajorFunction Function;
            public byte[] Buffer;
            public int Status;
            public long Fcb;
            public byte[] Answer = new byte[0];
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        }

        private sealed class Volume
        {
            public readonly BlockingCollection<Request> Queue = new BlockingCollection<Request>();
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();
        }

        private static readonly ConcurrentDictionary<char, Volume> volumes = new ConcurrentDictionary<char, Volume>();
        private static readonly ConcurrentDictionary<long, Request> inFlight = new ConcurrentDictionary<long, Request>();
        private static readonly ConcurrentDictionary<long, bool> handles = new ConcurrentDictionary<long, bool>();
        private static long lastId;
        private const long HANDLE_BASE = 0x40000000;

        public static bool IsMounted(char drive)
        {
            return volumes.ContainsKey(char.ToUpperInvariant(drive));
        }

        internal static IntPtr Open()
        {
            long h = HANDLE_BASE + Interlocked.Increment(ref lastId);
            handles[h] = true;
            return (IntPtr)h;
        }

        internal static bool Close(IntPtr h)
        {
            return handles.TryRemove((long)h, out _);
        }

        internal static unsafe uint Control(IntPtr h, uint code, byte* inBuffer, uint inSize, byte* outBuffer, uint outSize, uint* returned)
        {
            if (!handles.ContainsKey((long)h))
                return ERROR_INVALID_PARAMETER;
            if (returned != null)
                *returned = 0;
            switch (code)
            {
                case MyWorkerClass.IOCTL_ECVFS_CONNECTION:
                    return Connection((_CONN_MESSAGE*)inBuffer);
                case MyWorkerClass.IOCTL_ECVFS_GET_REQUEST:
                    return NextRequest(char.ToUpperInvariant(*(char*)inBuffer), outBuffer, outSize, returned);
                case MyWorkerClass.IOCTL_ECVFS_ANSWER:
                    Answer((_COMM_BUFFER_IN*)inBuffer, inSize);
                    return 0;
            }
            return ERROR_INVALID_PARAMETER;
        }

        private static unsafe uint Connection(_CONN_MESSAGE* message)
        {
            char drive = char.ToUpperInvariant(message->Drive);
            switch ((conn_state)message->State)
            {
                case conn_state.cs_notdefined:
                    return volumes.TryAdd(drive, new Volume()) ? 0 : ERROR_ALREADY_ASSIGNED;
                case conn_state.cs_ping:
                    return 0;
                case conn_state.cs_stopHost:
                    if (!volumes.TryRemove(drive, out Volume volume))
                        return ERROR_NOT_READY;
                    volume.Stop.Cancel();
                    // Every request still queued is also in flight.
                    foreach (Request r in inFlight.Values)
                        if (BitConverter.ToChar(r.Buffer, 52) == drive)
                            Finish(r, MyWorkerClass.STATUS_NO_SUCH_DEVICE, 0, null);
                    return 0;
            }
            return ERROR_INVALID_PARAMETER;
        }

        private static unsafe uint NextRequest(char drive, byte* outBuffer, uint outSize, uint* returned)
        {
            if (!volumes.TryGetValue(drive, out Volume volume))
                return ERROR_NOT_READY;
            Request request;
            try
            {
                request = volume.Queue.Take(volume.Stop.Token);
            }
            catch (OperationCanceledException)
            {
                return ERROR_OPERATION_ABORTED;
            }
            Marshal.Copy(request.Buffer, 0, (IntPtr)outBuffer, Math.Min(request.Buffer.Length, (int)outSize));
            if (returned != null)
                *returned = (uint)request.Buffer.Length;
            return 0;
        }

        private static unsafe void Answer(_COMM_BUFFER_IN* answer, uint size)
        {
            if (!inFlight.TryGetValue(answer->pirp, out Request request) || answer->IoStatus.Status == MyWorkerClass.STATUS_PENDING)
                return;
            byte[] data = null;
            if (request.Function == MajorFunction.IRP_MJ_READ || request.Function == MajorFunction.IRP_MJ_QUERY_INFORMATION
                || request.Function == MajorFunction.IRP_MJ_DIRECTORY_CONTROL)
            {
                data = new byte[Math.Min(answer->IoStatus.Information, size - sizeof(_COMM_BUFFER_IN))];
                Marshal.Copy((IntPtr)((byte*)answer + sizeof(_COMM_BUFFER_IN)), data, 0, data.Length);
            }
            Finish(request, answer->IoStatus.Status, answer->lFcb, data);
        }

        private static void Finish(Request request, int status, long fcb, byte[] data)
        {
            if (!inFlight.TryRemove(request.Id, out _))
                return;
            request.Status = status;
            request.Fcb = fcb;
            request.Answer = data ?? new byte[0];
            request.Done.Set();
        }

        /// <summary>
        /// Sends one request for the file and waits for the drive's answer.
        /// </summary>
        public static unsafe int Send(EcvfsFile file, MajorFunction function, _IO_STACK_LOCATION stack, byte[] data, out byte[] answer)
        {
            answer = new byte[0];
            if (!volumes.TryGetValue(file.Drive, out Volume volume))
                return MyWorkerClass.STATUS_NO_SUCH_DEVICE;
            data = data ?? new byte[0];
            var request = new Request { Id = Interlocked.Increment(ref lastId), Function = function };
            request.Buffer = new byte[sizeof(_COMM_BUFFER_OUT) + data.Length + file.Name.Length * 2];
            stack.MajorFunction = (byte)function;
            fixed (byte* p = request.Buffer)
            {
                var header = (_COMM_BUFFER_OUT*)p;
                header->Stack = stack;
                header->lFcb = file.Fcb;
                header->lFileObject = file.FileObject;
                header->pirp = request.Id;
                header->DataLength = (uint)data.Length;
                header->FileNameLength = (uint)file.Name.Length;
                header->Drive = file.Drive;
            }
            Buffer.BlockCopy(data, 0, request.Buffer, sizeof(_COMM_BUFFER_OUT), data.Length);
            Encoding.Unicode.GetBytes(file.Name, 0, file.Name.Length, request.Buffer, sizeof(_COMM_BUFFER_OUT) + data.Length);
            inFlight[request.Id] = request;
            volume.Queue.Add(request);
            if (!request.Done.Wait(ANSWER_TIMEOUT))
            {
                inFlight.TryRemove(request.Id, out _);
                return MyWorkerClass.STATUS_IO_TIMEOUT;
            }
            answer = request.Answer;
            if (function == MajorFunction.IRP_MJ_CREATE)
                file.Fcb = request.Fcb;
            return request.Status;
        }

        /// <summary>
        /// Opens (or creates, by disposition) a file or folder of a mounted drive, e.g. "K:\docs".
        /// </summary>
        public static int Create(string path, uint disposition, bool directory, out EcvfsFile file)
        {
            string name = path.Substring(2);
            file = new EcvfsFile
            {
                Drive = char.ToUpperInvariant(path[0]),
                Name = name.Length > 1 ? name.TrimEnd('\\') : "\\",
                FileObject = Interlocked.Increment(ref lastId),
                Fcb = Interlocked.Increment(ref lastId)
            };
            var stack = new _IO_STACK_LOCATION { Options = disposition << 24 | (directory ? MyWorkerClass.FILE_DIRECTORY_FILE : 0) };
            return Send(file, MajorFunction.IRP_MJ_CREATE, stack, null, out _);
        }

        public static int Read(EcvfsFile file, long offset, int length, out byte[] data)
        {
            return Send(file, MajorFunction.IRP_MJ_READ, new _IO_STACK_LOCATION { Length = (uint)length, ByteOffset = offset }, null, out data);
        }

        /// <summary>
        /// The first write to an open file asks the drive to fill its cache (IRP_MJ_READ4WRITE).
        /// </summary>
        public static int Write(EcvfsFile file, long offset, byte[] data)
        {
            if (!file.Prepared)
            {
                int status = Send(file, MajorFunction.IRP_MJ_READ4WRITE, new _IO_STACK_LOCATION(), null, out _);
                if (status != MyWorkerClass.STATUS_SUCCESS)
                    return status;
                file.Prepared = true;
            }
            return Send(file, MajorFunction.IRP_MJ_WRITE, new _IO_STACK_LOCATION { Length = (uint)data.Length, ByteOffset = offset }, data, out _);
        }

        public static int QueryInformation(EcvfsFile file, uint informationClass, out byte[] data)
        {
            return Send(file, MajorFunction.IRP_MJ_QUERY_INFORMATION,
                new _IO_STACK_LOCATION { Length = 64, FileInformationClass = informationClass }, null, out data);
        }

        public static int SetInformation(EcvfsFile file, uint informationClass, byte[] information)
        {
            return Send(file, MajorFunction.IRP_MJ_SET_INFORMATION,
                new _IO_STACK_LOCATION { Length = (uint)information.Length, FileInformationClass = informationClass }, information, out _);
        }

        /// <summary>
        /// Marks the file for deletion on close (FILE_DISPOSITION_INFORMATION).
        /// </summary>
        public static int Delete(EcvfsFile file)
        {
            return SetInformation(file, MyWorkerClass.FileDispositionInformation, new byte[] { 1 });
        }

        /// <summary>
        /// Renames to a name of the same drive, e.g. "\docs\b.txt" (FILE_RENAME_INFORMATION).
        /// </summary>
        public static int Rename(EcvfsFile file, string newName, bool replace)
        {
            byte[] info = new byte[20 + newName.Length * 2];
            info[0] = (byte)(replace ? 1 : 0);
            BitConverter.GetBytes(newName.Length * 2).CopyTo(info, 16);
            Encoding.Unicode.GetBytes(newName).CopyTo(info, 20);
            int status = SetInformation(file, MyWorkerClass.FileRenameInformation, info);
            if (status == MyWorkerClass.STATUS_SUCCESS)
                file.Name = newName;
            return status;
        }

        /// <summary>
        /// Lists a folder opened with Create; pattern as FindFirstFile takes it ("*" for all).
        /// </summary>
        public static int FindFiles(EcvfsFile folder, string pattern, out List<EcvfsFindData> entries)
        {
            entries = new List<EcvfsFindData>();
            var stack = new _IO_STACK_LOCATION { Length = 4096, Flags = MyWorkerClass.SL_RESTART_SCAN, FileInformationClass = MyWorkerClass.FileDirectoryInformation };
            byte[] data = Encoding.Unicode.GetBytes(pattern);
            while (true)
            {
                int status = Send(folder, MajorFunction.IRP_MJ_DIRECTORY_CONTROL, stack, data, out byte[] answer);
                if (status == MyWorkerClass.STATUS_NO_MORE_FILES)
                    return MyWorkerClass.STATUS_SUCCESS;
                if (status != MyWorkerClass.STATUS_SUCCESS)
                    return status;
                for (int at = 0; ;)
                {
                    entries.Add(new EcvfsFindData
                    {
                        LastWriteTime = DateTime.FromFileTimeUtc(BitConverter.ToInt64(answer, at + 24)),
                        Size = BitConverter.ToInt64(answer, at + 40),
                        IsDirectory = (BitConverter.ToUInt32(answer, at + 56) & MyWorkerClass.FILE_ATTRIBUTE_DIRECTORY) != 0,
                        Name = Encoding.Unicode.GetString(answer, at + 64, BitConverter.ToInt32(answer, at + 60))
                    });
                    int next = BitConverter.ToInt32(answer, at);
                    if (next == 0)
                        break;
                    at += next;
                }
                stack.Flags = 0;
                data = null;
            }
        }

        /// <summary>
        /// Cleanup (the last handle goes: deletes and uploads happen here) and close. Returns the
        /// cleanup's status.
        /// </summary>
        public static int Close(EcvfsFile file)
        {
            int status = Send(file, MajorFunction.IRP_MJ_CLEANUP, new _IO_STACK_LOCATION(), null, out _);
            Send(file, MajorFunction.IRP_MJ_CLOSE, new _IO_STACK_LOCATION(), null, out _);
            return status;
        }
    }
}
