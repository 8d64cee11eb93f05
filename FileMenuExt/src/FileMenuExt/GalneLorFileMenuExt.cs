/*
 * Explorer context-menu extension built on SharpShell that adds a "GalneLor Client" submenu for
 * one selected item. CanShowMenu asks the pipe server, via IPC_Client, which commands the path
 * allows. CreateMenu asks again and enables the two share items only if FILE_SHARE is listed. Each
 * click sends one command with the selected path through the shared IPC_Client instance and
 * ignores the returned status.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using SharpShell.SharpContextMenu;

using GalneLor.Common;
using System.Drawing;

namespace GalneLor.FileMenuExt
{
    [ComVisible(true)]
    [Guid("C2C026DC-63AE-433F-B6C3-C4B12EB91DE3")]
    public class GalneLorFileMenuExt : SharpContextMenu
    {
        /// <summary>
        /// Returns the first selected path, or null when nothing is selected.
        /// </summary>
        private String SelectedFile
        {
            get { return SelectedItemPaths.FirstOrDefault(); }
        }

        private Image Icon = Properties.Resources.dow16;

        protected override bool CanShowMenu()
        {
            // A multi-selection hides the menu before any pipe call is made.
            if (SelectedItemPaths.Count() > 1) { return false; }

            var serverCommands = ProcessServerResults();

            // A failed call yields an empty array, so an unreachable server hides the menu.
            // RESERVED is checked only in the first position.
            if (serverCommands == null || serverCommands.Length == 0 || serverCommands[0] == ExtensionCommands.RESERVED) { return false; }
            
            return true;
        }

        protected override ContextMenuStrip CreateMenu()
        {
            // Queries the server again instead of reusing the CanShowMenu result, so the list
            // reflects the state at menu creation.
            ExtensionCommands[] serverCommands = ProcessServerResults();

            // create items
            var itemReport = new ToolStripMenuItem(Resources.Strings.Report, null, OnReport);
            
            // The report item above is always enabled, while both share items depend on
            // FILE_SHARE.
            var itemShareLink = new ToolStripMenuItem(Resources.Strings.Share_Link, null, OnShare);
            itemShareLink.Enabled = Array.Exists(serverCommands, (el) => { return (el == ExtensionCommands.FILE_SHARE); });
            
            var itemShareMail = new ToolStripMenuItem(Resources.Strings.Share_Mail, null, OnShareMail);
            itemShareMail.Enabled = Array.Exists(serverCommands, (el) => { return (el == ExtensionCommands.FILE_SHARE); });

            var itemSub = new ToolStripMenuItem("GalneLor Client", Icon, new ToolStripItem[]{ itemReport, new ToolStripSeparator(), itemShareLink, itemShareMail });

            var menu = new ContextMenuStrip();
            menu.Items.Add(itemSub);

            return menu;
        }

        private void OnReport(object sender, EventArgs e)
        {            
            IPC_Client.GetInstance().SendCommand(ExtensionCommands.FILE_REPORT, SelectedFile);
        }

        private void OnShare(object sender, EventArgs e)
        {
            IPC_Client.GetInstance().SendCommand(ExtensionCommands.FILE_SHARE, SelectedFile);
        }

        private void OnShareMail(object sender, EventArgs e)
        {
            IPC_Client.GetInstance().SendCommand(ExtensionCommands.FILE_SHARE_MAIL, SelectedFile);
        }

        /// <summary>
        /// Virtual, so a subclass can supply the command list without going through IPC_Client.
        /// </summary>
        protected virtual ExtensionCommands[] ProcessServerResults()
        {
            return IPC_Client.GetInstance().ProcessServerResults(SelectedFile); 
        }
    }
}
