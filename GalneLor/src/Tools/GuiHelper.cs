/*
 * Implements IGuiHelper by forwarding to DOWMessageBox, Global.MainDM and the Strings resources.
 */
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Resources;
using GalneLor.Views.Controls;
using System.Resources;
using System.Reflection;
using System.Windows;

namespace GalneLor.Tools
{
    public class GuiHelper : IGuiHelper
    {
        public DialogResultObject openDeleteMessageBox(string path, bool isFolder)
        {
            // isFolder picks the folder or the file prompt, and the literal "{0}" in it is
            // replaced with the path.
            return DOWMessageBox.ShowDialog(isFolder ? Strings.ReallyDeleteFolderInCloud.Replace("{0}", path) : Strings.ReallyDeleteFileInCloud.Replace("{0}", path), Strings.PrivilegeDelete, true, DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.Warning);
        }

        public void SwitchSynchronization(string name)
        {
            Global.MainDM.SwitchSynchronization(name);
        }

        public string GetResourceString(string resString)
        {
            // A new ResourceManager is built on each call; GetString returns null when no resource
            // has that name.
            var rm = new ResourceManager("GalneLor.Resources.Strings", Assembly.GetExecutingAssembly());
            return rm.GetString(resString);
        }
    }
}
