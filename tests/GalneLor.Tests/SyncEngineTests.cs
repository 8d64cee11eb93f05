using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Data;
using GalneLor.Logging;
using GalneLor.Offline;
using GalneLor.WebCommunication;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The GUI's part: answers the delete confirmation as the test says.
    /// </summary>
    public class TestGuiHelper : IGuiHelper
    {
        public DialogResult DeleteAnswer = DialogResult.Yes;
        public int DeleteQuestions;

        public DialogResultObject openDeleteMessageBox(string path, bool isFolder)
        {
            DeleteQuestions++;
            return new DialogResultObject { dialogResult = DeleteAnswer };
        }

        public void SwitchSynchronization(string name)
        {
        }

        public string GetResourceString(string resString)
        {
            return resString;
        }
    }

    /// <summary>
    /// The engine's stop flag is process-wide, so tests that run a connection share one
    /// collection and never run side by side.
    /// </summary>
    [Collection("engine")]
    public class SyncEngineTests : IDisposable
    {
        private readonly StorageServerFixture _store = new StorageServerFixture();
        private readonly WebCommunicationService _server;
        private readonly string _startPath = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        private readonly string _name = "conn" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly TestGuiHelper _gui = new TestGuiHelper();
        private OfflineConnectionImpl _connection;

        static SyncEngineTests()
        {
            OfflineConnectionImpl.Init();
        }

        public SyncEngineTests()
        {
            _server = _store.Client();
            Directory.CreateDirectory(_startPath);
        }

        public void Dispose()
        {
            if (_connection != null && _connection.loaded == 1)
                _connection.Disconnect(true);
            _store.Dispose();
            Directory.Delete(_startPath, true);
        }

        private string Local(string relative)
        {
            return Path.Combine(_connection.ConnectionRoot, relative);
        }

        /// <summary>
        /// As the GUI does: the factory makes the connection, Connect starts it, the GUI helper is
        /// handed in, and the root is mapped for synchronization.
        /// </summary>
        private void Connect(bool mapRoot = true, ConflictSolvingMode conflictSolving = ConflictSolvingMode.Manual, OfflineManager.ConflictOccuredEventHandler onConflict = null)
        {
            _connection = (OfflineConnectionImpl)ConnectionFactory.GetInstance().Create(ConnectionType.OFFLINE, new WebCommunicationService(),
                _name, "alice", "secret", 10000, _store.RootUrl, _startPath, "OFFLINE alice");
            _connection.SynchronizationUpload = 2;
            _connection.SynchronizationDownload = 2;
            _connection.AutoConflictSolving = conflictSolving;
            if (onConflict != null)
                _connection.ConflictOccured += onConflict;
            Assert.Equal(0, _connection.Connect());
            _connection.OfflineManager.GuiHelper = _gui;
            if (!mapRoot)
                return;
            var root = new ComEntry(_store.RootUrl, false);
            _server.Exists(root);
            root.url = _connection.ConnectionRoot;
            _connection.MapPath(root, new List<ComEntry>());
        }

        internal static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(40), "timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// The engine's own word, as the overlay icon asks it, that a local element is in step.
        /// </summary>
        private bool Synced(string relative)
        {
            return _connection.ExecuteCommand(ExtensionCommands.ICON_SYNCHRONIZED, Local(relative)) == (uint)ExtensionCommands.ICON_SYNCHRONIZED;
        }

        private string ServerText(string path)
        {
            Stream stream = null;
            try
            {
                _server.Download(new ComEntry(_store.RootUrl + path, true), new Range(0, 1 << 20), ref stream);
            }
            catch (WebCommunicationException)
            {
                return null;
            }
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void NewAndChangedLocalElementsAreUploaded()
        {
            Connect();
            Directory.CreateDirectory(Local("docs"));
            File.WriteAllText(Local(Path.Combine("docs", "a.txt")), "first");
            WaitFor(() => ServerText("/docs/a.txt") == "first" && Synced(Path.Combine("docs", "a.txt")), "the upload");

            File.WriteAllText(Local(Path.Combine("docs", "a.txt")), "second version");
            WaitFor(() => ServerText("/docs/a.txt") == "second version", "the second upload");
        }

        private static string LocalText(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (IOException)
            {
                // the engine is still writing the file
                return null;
            }
        }

        [Fact]
        public void NewAndChangedServerFilesAreDownloaded()
        {
            Connect();
            _server.MkDir(new ComEntry(_store.RootUrl + "/docs", false));
            _store.Upload(_server, "/docs/b.txt", "from server");
            WaitFor(() => LocalText(Local(Path.Combine("docs", "b.txt"))) == "from server", "the download");

            _store.Upload(_server, "/docs/b.txt", "changed on server");
            WaitFor(() => LocalText(Local(Path.Combine("docs", "b.txt"))) == "changed on server", "the second download");
        }

        [Fact]
        public void DeletesReachTheOtherSide()
        {
            Connect();
            File.WriteAllText(Local("local.txt"), "l");
            _store.Upload(_server, "/server.txt", "s");
            WaitFor(() => ServerText("/local.txt") == "l" && LocalText(Local("server.txt")) == "s" && Synced("local.txt") && Synced("server.txt"), "both files on both sides");

            File.Delete(Local("local.txt"));
            WaitFor(() => ServerText("/local.txt") == null, "the server delete");
            Assert.Equal(1, _gui.DeleteQuestions);

            _server.Delete(new ComEntry(_store.RootUrl + "/server.txt", true));
            WaitFor(() => !File.Exists(Local("server.txt")), "the local delete");
        }

        [Fact]
        public void MovesAreFollowedOnBothSides()
        {
            Connect();
            Directory.CreateDirectory(Local("docs"));
            File.WriteAllText(Local("a.txt"), "a");
            _store.Upload(_server, "/b.txt", "b");
            WaitFor(() => ServerText("/a.txt") == "a" && LocalText(Local("b.txt")) == "b" && _server.Exists(new ComEntry(_store.RootUrl + "/docs", false)).code == 0 && Synced("a.txt") && Synced("b.txt"), "the first sync");

            File.Move(Local("a.txt"), Local(Path.Combine("docs", "renamed.txt")));
            WaitFor(() => ServerText("/docs/renamed.txt") == "a" && ServerText("/a.txt") == null, "the local move on the server");

            Assert.Equal(0, _server.Move(new ComEntry(_store.RootUrl + "/b.txt", true), new ComEntry(_store.RootUrl + "/docs/b2.txt", true)).code);
            WaitFor(() => LocalText(Local(Path.Combine("docs", "b2.txt"))) == "b" && !File.Exists(Local("b.txt")), "the server move in the folder");
        }

        /// <summary>
        /// The same file changed on both sides while the connection was down.
        /// </summary>
        private void MakeConflict(ConflictSolvingMode mode, OfflineManager.ConflictOccuredEventHandler onConflict = null)
        {
            Connect();
            File.WriteAllText(Local("c.txt"), "base");
            WaitFor(() => ServerText("/c.txt") == "base" && Synced("c.txt"), "the first upload");
            _connection.Disconnect(true);
            // server times have whole seconds: each change lands in a later second
            Thread.Sleep(1100);
            _store.Upload(_server, "/c.txt", "server side");
            Thread.Sleep(1100);
            File.WriteAllText(Local("c.txt"), "local side");
            Connect(true, mode, onConflict);
        }

        /// <summary>
        /// The conflict is reported to the user as a warning, then solved by the mode.
        /// </summary>
        private void SolvedAutomatically(ConflictSolvingMode mode, string winner)
        {
            var reported = new List<Warning>();
            Log.WarningOccurredEventHandler onWarning = warning =>
            {
                lock (reported)
                {
                    if (warning.Type == WarningEnum.ConflictsOccurred && warning.Identifier.Contains(_startPath))
                        reported.Add(warning);
                }
            };
            Log.WarningOccurred += onWarning;
            try
            {
                MakeConflict(mode);
                WaitFor(() => ServerText("/c.txt") == winner && LocalText(Local("c.txt")) == winner, "the " + mode + " version on both sides");
                lock (reported)
                    Assert.NotEmpty(reported);
            }
            finally
            {
                Log.WarningOccurred -= onWarning;
            }
        }

        [Fact]
        public void ConflictIsSolvedForTheClientAutomatically()
        {
            SolvedAutomatically(ConflictSolvingMode.Client, "local side");
        }

        [Fact]
        public void ConflictIsSolvedForTheServerAutomatically()
        {
            SolvedAutomatically(ConflictSolvingMode.Server, "server side");
        }

        [Fact]
        public void ManualConflictGoesToTheGui()
        {
            var reported = new List<ConflictObject>();
            MakeConflict(ConflictSolvingMode.Manual, (sender, conflicts) =>
            {
                lock (reported)
                    reported.AddRange(conflicts);
            });
            WaitFor(() => { lock (reported) return reported.Count > 0; }, "the conflict report");
            Assert.Contains("c.txt", reported[0].ToString());
        }

        [Fact]
        public void ChangesWhileDisconnectedAreFoundAtTheNextStart()
        {
            Connect();
            File.WriteAllText(Local("keep.txt"), "k");
            File.WriteAllText(Local("gone.txt"), "g");
            WaitFor(() => ServerText("/keep.txt") == "k" && ServerText("/gone.txt") == "g" && Synced("keep.txt") && Synced("gone.txt"), "the first sync");
            _connection.Disconnect(true);

            File.Delete(Local("gone.txt"));
            File.WriteAllText(Local("new.txt"), "n");
            Connect();
            WaitFor(() => ServerText("/new.txt") == "n" && ServerText("/gone.txt") == null, "the offline changes on the server");
            Assert.Equal("k", ServerText("/keep.txt"));
        }

        [Fact]
        public void MappedServerFolderIsSyncedAndUnmappedAgain()
        {
            _server.MkDir(new ComEntry(_store.RootUrl + "/docs", false));
            _server.MkDir(new ComEntry(_store.RootUrl + "/docs/sub", false));
            _store.Upload(_server, "/docs/sub/s.txt", "s");
            _store.Upload(_server, "/other.txt", "o");
            Connect(false);

            var root = new ComEntry(_store.RootUrl, false);
            var docs = new ComEntry(_store.RootUrl + "/docs", false);
            _server.Exists(root);
            _server.Exists(docs);
            root.url = _connection.ConnectionRoot;
            docs.url = Local("docs");
            _connection.MapPath(docs, new List<ComEntry> { root });
            Assert.True(_connection.IsMapped(Local("docs")));
            WaitFor(() => LocalText(Local(Path.Combine("docs", "sub", "s.txt"))) == "s", "the mapped folder's files");
            Thread.Sleep(3000);
            Assert.False(File.Exists(Local("other.txt")));

            Assert.True(_connection.UnmapPath(Local("docs")));
            Assert.False(_connection.IsMapped(Local("docs")));
            Assert.False(Directory.Exists(Local("docs")));
            Assert.Equal("s", ServerText("/docs/sub/s.txt"));
        }

        [Fact]
        public void ExtensionQueriesAreAnsweredThroughExecuteCommand()
        {
            Connect();
            Directory.CreateDirectory(Local("docs"));
            File.WriteAllText(Local(Path.Combine("docs", "a.txt")), "a");
            string file = Local(Path.Combine("docs", "a.txt"));
            WaitFor(() => ServerText("/docs/a.txt") == "a" && Synced(Path.Combine("docs", "a.txt")), "the upload and the synchronized icon");

            Assert.Equal((uint)ExtensionCommandReturnCodes.SET, _connection.ExecuteCommand(ExtensionCommands.FOLDER_OFFLINE_CHECK, _connection.ConnectionRoot));
            Assert.Equal((uint)ExtensionCommandReturnCodes.UNSET, _connection.ExecuteCommand(ExtensionCommands.FOLDER_OFFLINE_CHECK, Local("docs")));
            Assert.Equal((uint)ExtensionCommands.SYNCHRONIZATIONRUNNING, _connection.ExecuteCommand(ExtensionCommands.SYNCHRONIZATIONRUNNING, file));
            Assert.Equal((uint)ExtensionCommandReturnCodes.UNSET, _connection.ExecuteCommand(ExtensionCommands.ICON_SYNCHRONIZED, Path.Combine(_startPath, "elsewhere.txt")));

            string asked = null;
            _connection.MappingAsked += (sender, path) => asked = path;
            Assert.Equal((uint)ExtensionCommandReturnCodes.SET, _connection.ExecuteCommand(ExtensionCommands.FOLDER_OFFLINE_STARTMAPPING, Local("docs")));
            Assert.Equal(Local("docs"), asked);
        }

        [Fact]
        public void SiblingFolderBeginningWithTheRootsNameIsNotClaimed()
        {
            Connect();
            WaitFor(() => _connection.ExecuteCommand(ExtensionCommands.SYNCHRONIZATIONRUNNING, Local("a.txt")) == (uint)ExtensionCommands.SYNCHRONIZATIONRUNNING, "the running engine");
            string sibling = Path.Combine(_connection.ConnectionRoot + "2", "a.txt");

            Assert.True(_connection.DoesPathBelongToConnection(Local("a.txt")));
            Assert.False(_connection.DoesPathBelongToConnection(sibling));
            Assert.Equal((uint)ExtensionCommandReturnCodes.UNSET, _connection.ExecuteCommand(ExtensionCommands.ICON_SYNCHRONIZED, sibling));
            Assert.Equal((uint)ExtensionCommandReturnCodes.UNSET, _connection.ExecuteCommand(ExtensionCommands.SYNCHRONIZATIONRUNNING, sibling));
        }

        [Fact]
        public void FolderRenamedOnlyInCaseWhileDisconnectedIsNotCreatedAgain()
        {
            Connect();
            Directory.CreateDirectory(Local("Docs"));
            File.WriteAllText(Local(Path.Combine("Docs", "a.txt")), "a");
            WaitFor(() => ServerText("/Docs/a.txt") == "a" && Synced(Path.Combine("Docs", "a.txt")), "the first sync");
            _connection.Disconnect(true);

            Directory.Move(Local("Docs"), Local("renaming"));
            Directory.Move(Local("renaming"), Local("docs"));
            Connect();
            WaitFor(() => _connection.OfflineManager.IsStartupDone, "the startup synchronization");
            Assert.Null(_connection.DBHelper.GetMetaDataByPath(@"\docs"));
            Assert.Null(_connection.DBHelper.GetMetaDataByPath(@"\docs\a.txt"));
        }
    }
}
