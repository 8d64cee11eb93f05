using GalneLor.Common;
using GalneLor.FolderExtHandler.Resources;
using SharpShell.SharpContextMenu;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalneLor.FolderExtHandler
{
	[System.Runtime.InteropServices.Guid("F9B3996B-F125-4320-B446-DACBA338F8AE")]
	[ComVisible(true)]
	public class DOWFolderContextMenu : SharpShell.SharpContextMenu.SharpContextMenu
	{
		/// <summary>
		/// Takes the first selected path, which is null when nothing is selected.
		/// </summary>
		string SelectedFile { get { return SelectedItemPaths.FirstOrDefault(); }}

		/// <summary>
		/// Determines whether this instance can a shell context menu shown, for the specified selected file collections.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance should show a shell context menu for the specified file collection; otherwise, <c>false</c>.
		/// </returns>
		protected override bool CanShowMenu()
		{
			// We can only operate on a single file
			if(SelectedItemPaths.Count()>1) return false;
			// With no selection, SelectedFile is null and ToString throws. The empty catch
			// swallows that, so the check goes on to ask the client.
			try
			{
				// Zip archives count as folders in Explorer, so they are kept out here.
				if(string.Equals(Path.GetExtension(SelectedFile.ToString()), ".zip", StringComparison.OrdinalIgnoreCase)) return false;
			}
			catch 
			{}
			var res = ProcessServerResults();
			// A missing or failed client reply gives an empty set, which still shows the menu.
			// Only a reply that contains RESERVED hides it.
			if ((res!=null) && !res.Contains(ExtensionCommands.RESERVED)) return true;
			return false;
		}

		Image Icon = Properties.Resources.dow16;

		/// <summary>
		/// Creates the context menu. This can be a single menu item or a tree of them.
		/// </summary>
		/// <returns>
		/// The context menu for the shell context menu.
		/// </returns>
		protected override ContextMenuStrip CreateMenu()
		{
			// The client is asked again here rather than reusing the answer from CanShowMenu, so
			// the two replies may differ.
			var res = ProcessServerResults();
			// handle which items are shown in the context menu

			var publish      = new ToolStripMenuItem(Strings.PublishFolder,null, OnPublish);
			var invite       = new ToolStripMenuItem(Strings.InviteToFolder,null, OnInvite);
			var dropp        = new ToolStripMenuItem(Strings.CreateDroppoint,null, OnCreateDroppoint);
			var openbrowser  = new ToolStripMenuItem(Strings.OpenInWebclient,null, OnOpenWebclient);


			publish.Enabled     = res.Contains(ExtensionCommands.FOLDER_PUBLISH);
			invite.Enabled      = res.Contains(ExtensionCommands.FOLDER_INVITE);
			dropp.Enabled       = res.Contains(ExtensionCommands.FOLDER_DROPPOINTVALID);
			// Opening in the web client is always allowed, whatever the client returns.
			openbrowser.Enabled = true;


			ToolStripItem[] tsarr;
			// The sync entry is only added, never just disabled, when the client does not allow
			// it.
			if (res.Contains(ExtensionCommands.FOLDER_MARK_TO_SYNCHRONIZE))
			{
				var syncfolder   = new ToolStripMenuItem(Strings.SynchronizeFolder,null, OnSynchronizeFolder);
				tsarr = new ToolStripItem[] {syncfolder, new ToolStripSeparator(), publish, invite, dropp, new ToolStripSeparator(), openbrowser };
			}
			else
				tsarr = new ToolStripItem[] {                                        publish, invite, dropp, new ToolStripSeparator(), openbrowser };

			// return the menu
			return new ContextMenuStrip { Items = { new ToolStripMenuItem("GalneLor Client", Icon, tsarr) } };
		}

		/// <summary>
		/// Event handler for the synchronize folder menu item. Asks the client to synchronize the selected folder.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void OnSynchronizeFolder(object sender, EventArgs e)
		{
			// The status returned by each command is ignored, so a failed send gives no feedback.
			IPC_Client.GetInstance().SendCommand(ExtensionCommands.FOLDER_MARK_TO_SYNCHRONIZE,SelectedFile);
		}

		private void OnPublish(object sender, EventArgs e)
		{
			IPC_Client.GetInstance().SendCommand(ExtensionCommands.FOLDER_PUBLISH,SelectedFile);
		}
		private void OnInvite(object sender, EventArgs e)
		{
			IPC_Client.GetInstance().SendCommand(ExtensionCommands.FOLDER_INVITE,SelectedFile);
		}

		private void OnCreateDroppoint(object sender, EventArgs e)
		{
			IPC_Client.GetInstance().SendCommand(ExtensionCommands.FOLDER_DROPPOINTVALID,SelectedFile);
		}

		private void OnOpenWebclient(object sender, EventArgs e)
		{
			IPC_Client.GetInstance().SendCommand(ExtensionCommands.FOLDER_OPENWEBCLIENT,SelectedFile);
		}

		private HashSet<ExtensionCommands> ProcessServerResults()
		{
			// Putting the results in a set makes the Contains checks cheap and collapses any
			// duplicate commands.
			return new HashSet<ExtensionCommands>(IPC_Client.GetInstance().ProcessServerResults(SelectedFile));
		}

	}
}
