// Stand-in for Explorer's part, an example and no more: it connects a sync folder as the client
// does, then for each path given creates the shell extensions, hands them the path, shows what the
// menus offer and clicks an item, asks the overlay, and calls the copy hook as for a folder delete.
// The extensions' other end is the client's IPC_Message, joined in-process (Pipe.cs).
//
//   xvfb-run -a mono ExplorerExample.exe URL LOGIN PASSWORD STARTPATH NAME PATH...
extern alias copyhook;
extern alias filemenu;
extern alias foldermenu;
extern alias overlay;
using System;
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
            var connection = (OfflineConnectionImpl)ConnectionFactory.GetInstance().Create(ConnectionType.OFFLINE, new WebCommunicationService(),
                args[4], args[1], args[2], 100000, args[0], args[3], "OFFLINE " + args[1]);
            connection.MappingAsked += (sender, path) => Console.WriteLine("client: mapping window asked for " + path);
            connection.ShareSelected += (sender, url, isFile, asMail) => Console.WriteLine("client: share " + url + (asMail ? " by mail" : ""));
            int connected = connection.Connect();
            Console.WriteLine("connect " + connection.ConnectionRoot + ": " + connected);
            Thread.Sleep(5000);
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
                    ToolStripMenuItem click = items.FirstOrDefault(i => i.Enabled);
                    if (click != null)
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
