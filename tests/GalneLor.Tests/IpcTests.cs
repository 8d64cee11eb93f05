extern alias foldermenu;
extern alias service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Offline;
using GalneLor.WebCommunication;
using GalneLorCommunication.Communication;
using Microsoft.Win32;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The client's IPC_Message over a connected sync folder, as the extensions reach it.
    /// </summary>
    [Collection("engine")]
    public class IpcMessageTests : IDisposable
    {
        private readonly StorageServerFixture _store = new StorageServerFixture();
        private readonly string _startPath = Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid().ToString("N"));
        private readonly OfflineConnectionImpl _connection;
        private readonly IPC_Message _ipc = new IPC_Message();

        static IpcMessageTests()
        {
            OfflineConnectionImpl.Init();
        }

        public IpcMessageTests()
        {
            WebCommunicationService server = _store.Client();
            server.MkDir(new ComEntry(_store.RootUrl + "/docs", false));
            _store.Upload(server, "/docs/a.txt", "a");

            _connection = (OfflineConnectionImpl)ConnectionFactory.GetInstance().Create(ConnectionType.OFFLINE, new WebCommunicationService(),
                "ipc" + Guid.NewGuid().ToString("N").Substring(0, 8), "alice", "secret", 10000, _store.RootUrl, _startPath, "OFFLINE alice");
            // pulls come at once, a local change waits a minute for its push
            _connection.SynchronizationUpload = 60;
            _connection.SynchronizationDownload = 2;
            Assert.Equal(0, _connection.Connect());
            _connection.OfflineManager.GuiHelper = new TestGuiHelper();
            var root = new ComEntry(_store.RootUrl, false);
            server.Exists(root);
            root.url = _connection.ConnectionRoot;
            _connection.MapPath(root, new List<ComEntry>());
        }

        public void Dispose()
        {
            _connection.Disconnect(true);
            _store.Dispose();
            Directory.Delete(_startPath, true);
        }

        private string Local(params string[] parts)
        {
            return Path.Combine(new[] { _connection.ConnectionRoot }.Concat(parts).ToArray());
        }

        [Fact]
        public void AllowedCommandsComeFromTheServerForPathsOfAConnection()
        {
            ExtensionCommands[] allowed = _ipc.GetAllowedCommands(Local("docs", "a.txt"));
            Assert.Contains(ExtensionCommands.FILE_LOCK, allowed);
            Assert.Contains(ExtensionCommands.FILE_CHECKOUT, allowed);
            Assert.Contains(ExtensionCommands.DELETE_FOLDER_EVENT, allowed);
            Assert.DoesNotContain(ExtensionCommands.FILE_CHECKIN, allowed);

            Assert.Equal(new[] { ExtensionCommands.RESERVED }, _ipc.GetAllowedCommands(Path.Combine(Path.GetTempPath(), "nowhere.txt")));
            Assert.Equal(0xFFFFFFF0u, _ipc.GetStatus(ExtensionCommands.FILE_LOCK, Path.Combine(Path.GetTempPath(), "nowhere.txt")));
        }

        [Fact]
        public void IconStateFollowsTheSynchronization()
        {
            string file = Local("docs", "a.txt");
            SyncEngineTests.WaitFor(() => File.Exists(file) && _ipc.GetStatus(ExtensionCommands.ICON_SYNCHRONIZED, file) == (uint)ExtensionCommands.ICON_SYNCHRONIZED, "the downloaded file shown synchronized");
            // past the moment in which the download's own writes are ignored
            Thread.Sleep(1000);
            File.WriteAllText(file, "changed");
            SyncEngineTests.WaitFor(() => _ipc.GetStatus(ExtensionCommands.ICON_SYNCHRONIZED, file) == (uint)ExtensionCommands.ICON_UNSYNCHRONIZED, "the pending change");
        }

        [Fact]
        public void CommandsReachTheConnectionsEvents()
        {
            string shared = null;
            _connection.ShareSelected += (sender, url, isFile, asMail) => shared = url + (asMail ? " mail" : "");
            Assert.Equal(1u, _ipc.GetStatus(ExtensionCommands.FILE_SHARE_MAIL, Local("docs", "a.txt")));
            Assert.Equal(_store.RootUrl + "/docs/a.txt mail", shared);

            // the folder menu's click, through the extension's own IPC_Client and the pipe
            string marked = null;
            _connection.MarkFolderToSynchronize += (sender, url) => marked = url;
            ExplorerExample.Pipes.Join();
            ContextMenuStrip strip = new foldermenu::GalneLor.FolderExtHandler.DOWFolderContextMenu().QueryContextMenu(new[] { Local("docs") });
            ((ToolStripMenuItem)strip.Items[0]).DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Synchronize folder").PerformClick();
            Assert.Equal(_store.RootUrl + "/docs", marked);
        }
    }

    /// <summary>
    /// The client side of the IPC pipe and the proxy settings (005).
    /// </summary>
    public class IpcClientTests
    {
        private class Channels : IPC_Client
        {
            public readonly List<ICommunicationObject> Made = new List<ICommunicationObject>();
            protected override IPC WCF_Client() => ShellExtensionTests.Channel<IPC>(Made);
        }

        private class Proxy : ProxySingleton
        {
        }

        [Fact]
        public void EachCallClosesItsChannel()
        {
            var client = new Channels();
            Assert.Empty(client.ProcessServerResults("/sync/a.txt"));
            Assert.Equal(uint.MaxValue, client.SendCommand(ExtensionCommands.FILE_LOCK, "/sync/a.txt"));
            Assert.Null(client.GetDowId("/sync/a.txt", true));
            Assert.Null(client.GetDowUsername("/sync/a.txt"));
            Assert.Equal(4, client.Made.Count);
            Assert.All(client.Made, channel => Assert.Equal(CommunicationState.Closed, channel.State));
        }

        [Fact]
        public void SetProxyHandsBackTheConfiguredProxy()
        {
            IWebProxy proxy = null;
            new Proxy { server = "proxy.local", port = 3128, login = "bob", password = "pw" }.SetProxy(ref proxy);
            Assert.Equal(new Uri("http://proxy.local:3128"), ((WebProxy)proxy).Address);
            Assert.Equal("bob", ((NetworkCredential)proxy.Credentials).UserName);
        }
    }

    /// <summary>
    /// The Windows service's side of the ServiceIPC pipe.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly string _sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
        private readonly string _first = Path.Combine(Path.GetTempPath(), "watched-" + Guid.NewGuid().ToString("N"));
        private readonly string _second = Path.Combine(Path.GetTempPath(), "watched-" + Guid.NewGuid().ToString("N"));
        private readonly service::DOWService.IPC.Server _server = new service::DOWService.IPC.Server();

        public ServiceTests()
        {
            Directory.CreateDirectory(_first);
            Directory.CreateDirectory(_second);
            using (RegistryKey key = Registry.Users.CreateSubKey(_sid + @"\SOFTWARE\velvaza\GalneLor Client"))
                key.SetValue("OfflinePath", _first);
        }

        public void Dispose()
        {
            service::DOWService.SynchronizationStates.Clear();
            Registry.Users.DeleteSubKeyTree(_sid, false);
            Directory.Delete(_first, true);
            Directory.Delete(_second, true);
        }

        private object DirtyFlag()
        {
            using (RegistryKey key = Registry.Users.OpenSubKey(_sid + @"\SOFTWARE\velvaza\GalneLor Client"))
                return key.GetValue("NeedsStartupSync");
        }

        [Fact]
        public void ChangeWhileTheClientDoesNotSyncMarksTheUser()
        {
            Assert.False(_server.SetSynchronizationPath(_sid, _second));
            _server.SetSynchronizationState(_sid, false);
            _server.IsAlive();
            File.WriteAllText(Path.Combine(_first, "a.txt"), "a");
            SyncEngineTests.WaitFor(() => DirtyFlag() != null, "NeedsStartupSync");
            Assert.Equal(1, DirtyFlag());

            // the watch moves with the folder
            using (RegistryKey key = Registry.Users.OpenSubKey(_sid + @"\SOFTWARE\velvaza\GalneLor Client", true))
                key.DeleteValue("NeedsStartupSync");
            Assert.True(_server.SetSynchronizationPath(_sid, _second));
            Thread.Sleep(1200);
            File.WriteAllText(Path.Combine(_first, "b.txt"), "b");
            Thread.Sleep(1500);
            Assert.Null(DirtyFlag());
            File.WriteAllText(Path.Combine(_second, "c.txt"), "c");
            SyncEngineTests.WaitFor(() => DirtyFlag() != null, "NeedsStartupSync");
        }
    }
}
