// Stand-in for Explorer's part, an example and no more: it connects a sync folder as the client
// does (mapping the account's root when the mapping window is asked), waits for the paths, then
// for each path given creates the shell extensions, hands them the path, shows what the menus
// offer and clicks each enabled item, asks the overlay, and calls the copy hook as for a folder
// delete. What reaches the client is printed.
// The extensions' other end is the client's IPC_Message, joined in-process (Pipe.cs).
//
//   xvfb-run -a mono ExplorerExample.exe URL LOGIN PASSWORD STARTPATH NAME PATH...
extern alias copyhook;
extern alias filemenu;
extern alias foldermenu;
extern alias overlay;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Offline;
using GalneLor.WebCommunication;
using SharpShell.Interop;

namespace ExplorerExample
{
    /// <summary>
    /// The client's answers to the engine: deletes are confirmed, resource names stand as text.
    /// </summary>
    public class GuiHelper : IGuiHelper
    {
        public DialogResultObject openDeleteMessageBox(string path, bool isFolder) => new DialogResultObject { dialogResult = DialogResult.Yes };
        public void SwitchSynchronization(string name) { }
        public string GetResourceString(string resString) => resString;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: ExplorerExample URL LOGIN PASSWORD STARTPATH NAME PATH...");
                return 2;
            }
            OfflineConnectionImpl.Init();
            RegistryHelper.SettingOfflinePath = args[3];
            var connection = (OfflineConnectionImpl)ConnectionFactory.GetInstance().Create(ConnectionType.OFFLINE, new WebCommunicationService(),
                args[4], args[1], args[2], 100000, args[0], args[3], "OFFLINE " + args[1]);
            connection.MappingAsked += (sender, path) =>
            {
                // The user ticks the account's root in the mapping window.
                Console.WriteLine("client: mapping window asked for " + path + ", maps the root");
                var root = new ComEntry(args[0], false);
                connection.Communication.Exists(root);
                root.url = connection.ConnectionRoot;
                connection.MapPath(root, new List<ComEntry>());
            };
            connection.ShareSelected += (sender, url, isFile, asMail) => Console.WriteLine("client: share " + url + (asMail ? " by mail" : ""));
            connection.CreateDroppointSelected += (sender, url) => Console.WriteLine("client: droppoint " + url);
            connection.OpenWebclientSelected += (sender, url) => Console.WriteLine("client: web client " + url);
            connection.VersionHistorySelected += (sender, url) => Console.WriteLine("client: version history " + url);
            connection.InviteSelected += (sender, url) => Console.WriteLine("client: invitation " + url);
            connection.MarkFolderToSynchronize += (sender, url) => Console.WriteLine("client: mark to synchronize " + url);
            int connected = connection.Connect();
            Console.WriteLine("connect " + connection.ConnectionRoot + ": " + connected);
            connection.OfflineManager.GuiHelper = new GuiHelper();
            for (int wait = 0; wait < 120 && !args.Skip(5).All(p => File.Exists(p) || Directory.Exists(p)); wait++)
                Thread.Sleep(500);
            Pipes.Join();

            foreach (string path in args.Skip(5))
            {
                bool isFolder = Directory.Exists(path);
                Console.WriteLine(path + (isFolder ? " (folder)" : " (file)"));
                SharpShell.SharpContextMenu.SharpContextMenu menu = isFolder
                    ? (SharpShell.SharpContextMenu.SharpContextMenu)new foldermenu::GalneLor.FolderExtHandler.DOWFolderContextMenu()
                    : new filemenu::GalneLor.FileMenuExt.GalneLorFileMenuExt();
                ContextMenuStrip strip = menu.QueryContextMenu(new[] { path });
                if (strip == null)
                    Console.WriteLine("  no menu");
                else
                {
                    var items = ((ToolStripMenuItem)strip.Items[0]).DropDownItems.OfType<ToolStripMenuItem>().ToList();
                    foreach (ToolStripMenuItem item in items)
                        Console.WriteLine("  menu: " + item.Text + (item.Enabled ? "" : " (disabled)"));
                    foreach (ToolStripMenuItem click in items.Where(i => i.Enabled))
                    {
                        Console.WriteLine("  click: " + click.Text);
                        click.PerformClick();
                    }
                }
                var icon = new overlay::GalneLorOverlayIcon.GalneLorOverlayIcon().IsMemberOf(path, isFolder ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL);
                Console.WriteLine("  overlay: " + (icon == null ? "none" : "synchronized"));
                if (isFolder)
                    new copyhook::GalneLorCopyHook.DowCopyHook().CopyCallback(IntPtr.Zero, (uint)copyhook::GalneLorCopyHook.eSHELL_FILE_OPERATIONS.FO_DELETE, 0, path, (uint)FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY, null, 0);
            }
            connection.Disconnect(true);
            return 0;
        }
    }
}
