using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.WebCommunication;
using GalneLorCommunication.Communication;
using NordeTor;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The online drive, connected as the client connects it, through the driver stand-in (what
    /// Explorer's requests would be) and the storage server stand-in.
    /// </summary>
    [Collection("engine")]
    public class DriveTests : IDisposable
    {
        private const uint OPEN = MyWorkerClass.FILE_OPEN, CREATE = MyWorkerClass.FILE_CREATE;
        private readonly StorageServerFixture _store = new StorageServerFixture(quota: 1000);
        private readonly WebCommunicationService _server;
        private readonly FlakyService _service = new FlakyService();
        private readonly COnlineConnection _connection;

        /// <summary>
        /// The drive's service, whose next upload call can be made to throw as on a network
        /// failure.
        /// </summary>
        private sealed class FlakyService : WebCommunicationService, ICommunicationService
        {
            public bool FailNextUpload;

            Result ICommunicationService.Upload(ComEntry ce, string filePath, Action<EntryServerInfo> execute, bool async, bool copyForUpload, bool skipProppatch)
            {
                if (FailNextUpload)
                {
                    FailNextUpload = false;
                    throw new System.Net.WebException("The network is down");
                }
                return Upload(ce, filePath, execute, async, copyForUpload, skipProppatch);
            }
        }

        public DriveTests()
        {
            COnlineConnection.Init();
            _server = _store.Client();
            _server.MkDir(new ComEntry(_store.RootUrl + "/docs", false));
            _server.MkDir(new ComEntry(_store.RootUrl + "/docs/sub", false));
            _server.MkDir(new ComEntry(_store.RootUrl + "/empty", false));
            _store.Upload(_server, "/docs/a.txt", "hello");

            _connection = (COnlineConnection)ConnectionFactory.GetInstance().Create(ConnectionType.WEBDAV, _service,
                "drive" + Guid.NewGuid().ToString("N").Substring(0, 8), "alice", "secret", 10000, _store.RootUrl, "K", "DAM alice");
            Assert.Equal(0, _connection.Connect());
            Assert.Equal(1, _connection.loaded);
            Assert.True(Ecvfs.IsMounted('K'));
        }

        public void Dispose()
        {
            _connection.Disconnect(true);
            Assert.False(Ecvfs.IsMounted('K'));
            _store.Dispose();
        }

        private string ServerText(string path)
        {
            var ce = new ComEntry(_store.RootUrl + path, true);
            if (_server.Exists(ce).ServerEx != null)
                return null;
            Stream stream = null;
            _server.Download(ce, new GalneLor.Common.Range(0, ce.fileSize - 1), ref stream);
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private static EcvfsFile Open(string path, uint disposition = OPEN, bool directory = false)
        {
            Assert.Equal(0, Ecvfs.Create(path, disposition, directory, out EcvfsFile file));
            return file;
        }

        private static List<EcvfsFindData> List(string path)
        {
            EcvfsFile folder = Open(path, OPEN, true);
            Assert.Equal(0, Ecvfs.FindFiles(folder, "*", out List<EcvfsFindData> entries));
            Assert.Equal(0, Ecvfs.Close(folder));
            return entries;
        }

        [Fact]
        public void ListsTheRootAndASubfolder()
        {
            Assert.Equal(new[] { "docs", "empty" }, List("K:\\").Select(e => e.Name));
            List<EcvfsFindData> docs = List("K:\\docs");
            Assert.Equal(new[] { "a.txt", "sub" }, docs.Select(e => e.Name));
            Assert.Equal(new[] { false, true }, docs.Select(e => e.IsDirectory));
            Assert.Equal(5, docs[0].Size);

            EcvfsFile folder = Open("K:\\docs", OPEN, true);
            Assert.Equal(0, Ecvfs.FindFiles(folder, "*.txt", out List<EcvfsFindData> texts));
            Assert.Equal(new[] { "a.txt" }, texts.Select(e => e.Name));
            Ecvfs.Close(folder);
            Assert.Equal(MyWorkerClass.STATUS_OBJECT_NAME_NOT_FOUND, Ecvfs.Create("K:\\docs\\missing", OPEN, true, out _));
        }

        [Fact]
        public void ReadsAFileWithTheServersBytes()
        {
            EcvfsFile file = Open("K:\\docs\\a.txt");
            Assert.Equal(0, Ecvfs.Read(file, 1, 100, out byte[] data));
            Assert.Equal("ello", Encoding.UTF8.GetString(data));
            Assert.Equal(MyWorkerClass.STATUS_END_OF_FILE, Ecvfs.Read(file, 5, 10, out _));
            Assert.Equal(0, Ecvfs.Close(file));
        }

        [Fact]
        public void ANewFileIsUploadedWhenClosed()
        {
            EcvfsFile file = Open("K:\\docs\\new.txt", CREATE);
            Assert.Equal(0, Ecvfs.Write(file, 0, Encoding.UTF8.GetBytes("new content")));
            Assert.Equal(0, Ecvfs.Write(file, 4, Encoding.UTF8.GetBytes("CONTENT")));
            Assert.Null(ServerText("/docs/new.txt"));
            Assert.Equal(0, Ecvfs.Close(file));
            Assert.Equal("new CONTENT", ServerText("/docs/new.txt"));

            Assert.Equal(MyWorkerClass.STATUS_OBJECT_NAME_COLLISION, Ecvfs.Create("K:\\docs\\new.txt", CREATE, false, out _));
        }

        [Fact]
        public void AFailedUploadFailsTheCloseAndTellsTheUser()
        {
            var messages = new List<object>();
            _connection.ShowMessage += (sender, message, parameter) => messages.Add(message);
            EcvfsFile file = Open("K:\\big.bin", CREATE);
            Assert.Equal(0, Ecvfs.Write(file, 0, new byte[2000]));
            Assert.Equal(MyWorkerClass.STATUS_ACCESS_DENIED, Ecvfs.Close(file));
            Assert.Equal(new object[] { GalneLor.Common.Messages.ConnectionMessage.UPLOAD_FAILED }, messages);
            Assert.Null(ServerText("/big.bin"));
        }

        private static int WriteAndClose(string path, string content)
        {
            EcvfsFile file = Open(path, CREATE);
            Assert.Equal(0, Ecvfs.Write(file, 0, Encoding.UTF8.GetBytes(content)));
            return Ecvfs.Close(file);
        }

        [Fact]
        public void AnUploadCallThatThrowsFailsItsCloseAndLaterUploadsStillRun()
        {
            _service.FailNextUpload = true;
            Assert.Equal(MyWorkerClass.STATUS_ACCESS_DENIED, WriteAndClose("K:\\docs\\failed.txt", "failed"));
            // the file waits in the delayed list, which takes files last changed a while ago
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(0, WriteAndClose("K:\\docs\\next.txt", "next"));
            Assert.Equal("next", ServerText("/docs/next.txt"));
            SyncEngineTests.WaitFor(() => ServerText("/docs/failed.txt") == "failed", "the retried upload");
        }

        [Fact]
        public void AListedFileOpensUnderAnotherLetterCase()
        {
            List("K:\\docs");
            Assert.Equal(0, Ecvfs.Create("K:\\docs\\A.TXT", MyWorkerClass.FILE_OPEN_IF, false, out EcvfsFile file));
            Assert.Equal(0, Ecvfs.Close(file));
        }

        [Fact]
        public void WritingAFileOnTheServerChangesItsWholeCopy()
        {
            EcvfsFile file = Open("K:\\docs\\a.txt");
            Assert.Equal(0, Ecvfs.Write(file, 5, Encoding.UTF8.GetBytes(" world")));
            Assert.Equal(0, Ecvfs.Close(file));
            Assert.Equal("hello world", ServerText("/docs/a.txt"));
        }

        [Fact]
        public void DeletesAFileAndAnEmptyFolderButNotAFullOne()
        {
            EcvfsFile file = Open("K:\\docs\\a.txt");
            Assert.Equal(0, Ecvfs.Delete(file));
            Assert.Equal(0, Ecvfs.Close(file));
            Assert.Null(ServerText("/docs/a.txt"));
            Assert.Equal(new[] { "sub" }, List("K:\\docs").Select(e => e.Name));

            EcvfsFile full = Open("K:\\docs", OPEN, true);
            Assert.Equal(unchecked((int)MyWorkerClass.STATUS_DIRECTORY_NOT_EMPTY), Ecvfs.Delete(full));
            Assert.Equal(0, Ecvfs.Close(full));
            Assert.Equal(0, _server.Exists(new ComEntry(_store.RootUrl + "/docs", false)).code);

            EcvfsFile empty = Open("K:\\empty", OPEN, true);
            Assert.Equal(0, Ecvfs.Delete(empty));
            Assert.Equal(0, Ecvfs.Close(empty));
            Assert.NotNull(_server.Exists(new ComEntry(_store.RootUrl + "/empty", false)).ServerEx);
            Assert.Equal(new[] { "docs" }, List("K:\\").Select(e => e.Name));
        }

        [Fact]
        public void AFolderMarkedByTheCopyHookGoesWithItsContent()
        {
            _server.MkDir(new ComEntry(_store.RootUrl + "/newdir", false));
            _store.Upload(_server, "/newdir/n.txt", "n");
            Assert.Equal(0u, new IPC_Message().GetStatus(ExtensionCommands.DELETE_FOLDER_EVENT, "K:\\newdir"));

            EcvfsFile file = Open("K:\\newdir\\n.txt");
            Assert.Equal(0, Ecvfs.Delete(file));
            Assert.Equal(0, Ecvfs.Close(file));
            Assert.Equal("n", ServerText("/newdir/n.txt"));

            EcvfsFile folder = Open("K:\\newdir", OPEN, true);
            Assert.Equal(0, Ecvfs.Delete(folder));
            Assert.Equal(0, Ecvfs.Close(folder));
            Assert.Null(ServerText("/newdir/n.txt"));
            Assert.NotNull(_server.Exists(new ComEntry(_store.RootUrl + "/newdir", false)).ServerEx);
        }

        [Fact]
        public void RenamesOnTheServer()
        {
            EcvfsFile file = Open("K:\\docs\\a.txt");
            Assert.Equal(0, Ecvfs.Rename(file, "\\docs\\b.txt", false));
            Assert.Equal(0, Ecvfs.Read(file, 0, 10, out byte[] data));
            Assert.Equal("hello", Encoding.UTF8.GetString(data));
            Assert.Equal(0, Ecvfs.Close(file));
            Assert.Null(ServerText("/docs/a.txt"));
            Assert.Equal("hello", ServerText("/docs/b.txt"));
            Assert.Equal(new[] { "b.txt", "sub" }, List("K:\\docs").Select(e => e.Name));

            EcvfsFile folder = Open("K:\\docs\\sub", OPEN, true);
            Assert.Equal(MyWorkerClass.STATUS_OBJECT_NAME_COLLISION, Ecvfs.Rename(folder, "\\docs\\b.txt", false));
            Ecvfs.Close(folder);
        }

        [Fact]
        public void QueriesSizeAndTimes()
        {
            var server = new ComEntry(_store.RootUrl + "/docs/a.txt", true);
            _server.Exists(server);
            EcvfsFile file = Open("K:\\docs\\a.txt");
            Assert.Equal(0, Ecvfs.QueryInformation(file, MyWorkerClass.FileStandardInformation, out byte[] standard));
            Assert.Equal(5, BitConverter.ToInt64(standard, 8));
            Assert.Equal(0, standard[21]);
            Assert.Equal(0, Ecvfs.QueryInformation(file, MyWorkerClass.FileBasicInformation, out byte[] basic));
            Assert.Equal(server.changeDate, DateTime.FromFileTimeUtc(BitConverter.ToInt64(basic, 16)));
            Assert.Equal(MyWorkerClass.FILE_ATTRIBUTE_NORMAL, BitConverter.ToUInt32(basic, 32));
            Assert.Equal(MyWorkerClass.STATUS_INVALID_PARAMETER, Ecvfs.QueryInformation(file, 99, out _));
            Ecvfs.Close(file);

            EcvfsFile folder = Open("K:\\docs", OPEN, true);
            Assert.Equal(0, Ecvfs.QueryInformation(folder, MyWorkerClass.FileStandardInformation, out standard));
            Assert.Equal(1, standard[21]);
            Ecvfs.Close(folder);
        }

        [Fact]
        public void UserCommandsOfTheExtensionsReachTheServer()
        {
            var ipc = new IPC_Message();
            var bob = _store.Client("bob", "pw");
            var entry = new ComEntry(_store.RootUrl + "/docs/a.txt", true);

            Assert.Equal(1u, ipc.GetStatus(ExtensionCommands.FILE_LOCK, "K:\\docs\\a.txt"));
            Assert.NotNull(bob.Lock(entry).ServerEx);
            Assert.Equal(1u, ipc.GetStatus(ExtensionCommands.FILE_UNLOCK, "K:\\docs\\a.txt"));
            Assert.Null(bob.Lock(entry).ServerEx);
            Assert.Equal(0u, ipc.GetStatus(ExtensionCommands.FILE_LOCK, "K:\\docs\\a.txt"));
            bob.Unlock(entry);

            Assert.Equal(1u, ipc.GetStatus(ExtensionCommands.FILE_CHECKOUT, "K:\\docs\\a.txt"));
            Assert.Equal(1u, ipc.GetStatus(ExtensionCommands.FILE_CHECKIN, "K:\\docs\\a.txt"));

            _store.Upload(_server, "/docs/a.txt", "second");
            Assert.Equal(1u, ipc.GetStatus(ExtensionCommands.FILE_RESTORE, "K:\\docs\\a.txt"));
            Assert.Equal("hello", ServerText("/docs/a.txt"));
        }
    }
}
