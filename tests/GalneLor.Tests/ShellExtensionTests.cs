extern alias copyhook;
extern alias filemenu;
extern alias foldermenu;
extern alias overlay;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using Microsoft.Win32;
using SharpShell.Interop;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// Each extension with its IPC_Client replaced through its seam by one that answers as told
    /// and records what is sent.
    /// </summary>
    [Collection("engine")]
    public class ShellExtensionTests
    {
        private class FolderMenuClient : foldermenu::GalneLor.Common.IPC_Client
        {
            public foldermenu::GalneLor.Common.ExtensionCommands[] Allowed = { };
            public readonly List<string> Sent = new List<string>();
            public FolderMenuClient() { SetInstance(this); }
            public override foldermenu::GalneLor.Common.ExtensionCommands[] ProcessServerResults(string selectedFile) => Allowed;
            public override uint SendCommand(foldermenu::GalneLor.Common.ExtensionCommands cmd, string selectedFile) { Sent.Add(cmd + " " + selectedFile); return 0; }
        }

        private class FileMenuClient : filemenu::GalneLor.Common.IPC_Client
        {
            public filemenu::GalneLor.Common.ExtensionCommands[] Allowed = { };
            public readonly List<string> Sent = new List<string>();
            public FileMenuClient() { SetInstance(this); }
            public override filemenu::GalneLor.Common.ExtensionCommands[] ProcessServerResults(string selectedFile) => Allowed;
            public override uint SendCommand(filemenu::GalneLor.Common.ExtensionCommands cmd, string selectedFile) { Sent.Add(cmd + " " + selectedFile); return 0; }
        }

        private class OverlayClient : overlay::GalneLor.Common.IPC_Client
        {
            public uint Answer;
            public readonly List<string> Asked = new List<string>();
            public OverlayClient() { SetInstance(this); }
            public override uint SendCommand(overlay::GalneLor.Common.ExtensionCommands cmd, string selectedFile) { Asked.Add(cmd + " " + selectedFile); return Answer; }
        }

        private class CopyHookClient : copyhook::GalneLor.Common.IPC_Client
        {
            public readonly List<string> Sent = new List<string>();
            public CopyHookClient() { SetInstance(this); }
            public override uint SendCommand(copyhook::GalneLor.Common.ExtensionCommands cmd, string selectedFile) { Sent.Add(cmd + " " + selectedFile); return 0; }
        }

        /// <summary>
        /// A real WCF channel, over HTTP to a port where no client listens (Mono opens no named-pipe
        /// client channel); it is kept in the list to be looked at after the call.
        /// </summary>
        internal static T Channel<T>(List<ICommunicationObject> made)
        {
            T channel = new ChannelFactory<T>(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:1/PipeIPC")).CreateChannel();
            made.Add((ICommunicationObject)channel);
            return channel;
        }

        private class CopyHookChannels : copyhook::GalneLor.Common.IPC_Client
        {
            public readonly List<ICommunicationObject> Made = new List<ICommunicationObject>();
            protected override copyhook::GalneLor.Common.IPC WCF_Client() => Channel<copyhook::GalneLor.Common.IPC>(Made);
        }

        private class FileMenuChannels : filemenu::GalneLor.Common.IPC_Client
        {
            public readonly List<ICommunicationObject> Made = new List<ICommunicationObject>();
            protected override filemenu::GalneLor.Common.IPC WCF_Client() => Channel<filemenu::GalneLor.Common.IPC>(Made);
        }

        private class FolderMenuChannels : foldermenu::GalneLor.Common.IPC_Client
        {
            public readonly List<ICommunicationObject> Made = new List<ICommunicationObject>();
            protected override foldermenu::GalneLor.Common.IPC WCF_Client() => Channel<foldermenu::GalneLor.Common.IPC>(Made);
        }

        private class OverlayChannels : overlay::GalneLor.Common.IPC_Client
        {
            public readonly List<ICommunicationObject> Made = new List<ICommunicationObject>();
            protected override overlay::GalneLor.Common.IPC WCF_Client() => Channel<overlay::GalneLor.Common.IPC>(Made);
        }

        private static List<ToolStripMenuItem> Items(ContextMenuStrip strip)
        {
            return ((ToolStripMenuItem)strip.Items[0]).DropDownItems.OfType<ToolStripMenuItem>().ToList();
        }

        [Fact]
        public void MenusFollowTheAllowedCommandsAndSendTheClickedOne()
        {
            var folderClient = new FolderMenuClient();
            var folderMenu = new foldermenu::GalneLor.FolderExtHandler.DOWFolderContextMenu();
            folderClient.Allowed = new[] { foldermenu::GalneLor.Common.ExtensionCommands.RESERVED };
            Assert.Null(folderMenu.QueryContextMenu(new[] { "/sync/docs" }));

            folderClient.Allowed = new[] { foldermenu::GalneLor.Common.ExtensionCommands.FOLDER_PUBLISH, foldermenu::GalneLor.Common.ExtensionCommands.FOLDER_MARK_TO_SYNCHRONIZE };
            List<ToolStripMenuItem> items = Items(folderMenu.QueryContextMenu(new[] { "/sync/docs" }));
            Assert.Equal(new[] { "Synchronize folder", "Publish folder", "Open in web client" }, items.Where(i => i.Enabled).Select(i => i.Text));
            Assert.Equal(new[] { "Invite to folder", "Create droppoint" }, items.Where(i => !i.Enabled).Select(i => i.Text));
            items[1].PerformClick();
            Assert.Equal(new[] { "FOLDER_PUBLISH /sync/docs" }, folderClient.Sent);

            var fileClient = new FileMenuClient();
            var fileMenu = new filemenu::GalneLor.FileMenuExt.GalneLorFileMenuExt();
            Assert.Null(fileMenu.QueryContextMenu(new[] { "/sync/a.txt" }));
            Assert.Null(fileMenu.QueryContextMenu(new[] { "/sync/a.txt", "/sync/b.txt" }));
            fileClient.Allowed = new[] { filemenu::GalneLor.Common.ExtensionCommands.FILE_SHARE };
            items = Items(fileMenu.QueryContextMenu(new[] { "/sync/a.txt" }));
            Assert.True(items.All(i => i.Enabled));
            items.Single(i => i.Text == "Share by mail").PerformClick();
            Assert.Equal(new[] { "FILE_SHARE_MAIL /sync/a.txt" }, fileClient.Sent);
        }

        [Fact]
        public void EachExtensionCallClosesItsChannel()
        {
            var copyHook = new CopyHookChannels();
            copyHook.ProcessServerResults("/sync/a.txt");
            copyHook.SendCommand(copyhook::GalneLor.Common.ExtensionCommands.DELETE_FOLDER_EVENT, "/sync/docs");
            copyHook.GetDowId("/sync/a.txt", true);
            copyHook.GetDowUsername("/sync/a.txt");
            var fileMenu = new FileMenuChannels();
            fileMenu.ProcessServerResults("/sync/a.txt");
            fileMenu.SendCommand(filemenu::GalneLor.Common.ExtensionCommands.FILE_SHARE, "/sync/a.txt");
            fileMenu.GetDowId("/sync/a.txt", true);
            fileMenu.GetDowUsername("/sync/a.txt");
            var folderMenu = new FolderMenuChannels();
            folderMenu.ProcessServerResults("/sync/docs");
            folderMenu.SendCommand(foldermenu::GalneLor.Common.ExtensionCommands.FOLDER_PUBLISH, "/sync/docs");
            folderMenu.GetDowId("/sync/docs", false);
            folderMenu.GetDowUsername("/sync/docs");
            var overlayClient = new OverlayChannels();
            overlayClient.ProcessServerResults("/sync/a.txt");
            overlayClient.SendCommand(overlay::GalneLor.Common.ExtensionCommands.ICON_SYNCHRONIZED, "/sync/a.txt");
            overlayClient.GetDowId("/sync/a.txt", true);
            overlayClient.GetDowUsername("/sync/a.txt");

            List<ICommunicationObject> made = copyHook.Made.Concat(fileMenu.Made).Concat(folderMenu.Made).Concat(overlayClient.Made).ToList();
            Assert.Equal(16, made.Count);
            Assert.All(made, channel => Assert.Equal(CommunicationState.Closed, channel.State));
        }

        [Fact]
        public void OverlayShowsOnlyOnTheSynchronizedReplyInsideTheOfflineFolder()
        {
            string home = Path.Combine(Path.GetTempPath(), "alice");
            string root = Path.Combine(home, "Sync");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\velvaza\GalneLor Client"))
                key.SetValue("OfflinePath", root);
            var client = new OverlayClient();
            var handler = new overlay::GalneLorOverlayIcon.GalneLorOverlayIcon();
            string file = Path.Combine(root, "Docs", "a.txt");

            client.Answer = (uint)overlay::GalneLor.Common.ExtensionCommands.ICON_SYNCHRONIZED;
            Assert.NotNull(handler.IsMemberOf(file, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL));
            client.Answer = (uint)overlay::GalneLor.Common.ExtensionCommands.ICON_UNSYNCHRONIZED;
            Assert.Null(handler.IsMemberOf(file, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL));
            client.Answer = uint.MaxValue;
            Assert.Null(handler.IsMemberOf(file, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL));
            Assert.Null(handler.IsMemberOf(Path.Combine(home, "Other", "a.txt"), FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL));
            Assert.Equal(3, client.Asked.Count);
            Assert.All(client.Asked, asked => Assert.StartsWith("ICON_SYNCHRONIZED ", asked));
        }

        [Fact]
        public void CopyHookReportsFolderDeletesOnly()
        {
            var client = new CopyHookClient();
            var hook = new copyhook::GalneLorCopyHook.DowCopyHook();
            const uint yes = (uint)copyhook::GalneLorCopyHook.eCOPYCALLBACK_STATUS.IDYES;
            Assert.Equal(yes, hook.CopyCallback(IntPtr.Zero, (uint)copyhook::GalneLorCopyHook.eSHELL_FILE_OPERATIONS.FO_COPY, 0, "/sync/docs", 0x10, "/sync/copy", 0));
            Assert.Equal(yes, hook.CopyCallback(IntPtr.Zero, (uint)copyhook::GalneLorCopyHook.eSHELL_FILE_OPERATIONS.FO_DELETE, 0, "/sync/docs", 0x10, null, 0));
            Assert.Equal(new[] { "DELETE_FOLDER_EVENT /sync/docs" }, client.Sent);
        }
    }
}
