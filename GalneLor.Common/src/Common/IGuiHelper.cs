using System;
using System.Linq;

namespace GalneLor.Common
{
    /// <summary>
    /// Helper class for small GUI differences (windows/messageboxes/popup windows) since otherwise it is not 
    /// posssible to get the same behaviour on all applications
    /// </summary>
    public interface IGuiHelper
    {
        /// <summary>
        /// opens a pop up message box that informs the user he has to confirm a delete process
        /// </summary>
        /// <param name="path">the path of the file that is to be deleted</param>
        /// <param name="isFolder">determines whether the deleted entity is a folder or not</param>
        DialogResultObject openDeleteMessageBox(string path, bool isFolder);

        /// <summary>
        /// Switches between un- and synchronizing for the folder with the id
        /// </summary>
        /// <param name="name">The part of the registry that is to be activated as the one to synchronize</param>
        void SwitchSynchronization(String name);


        /// <summary>
        /// Gets a resource string from the language resources. The String has to be given
        /// per resource string name.
        /// </summary>
        /// <param name="resString">Name of the resource string to get</param>
        /// <returns>The requested resource string</returns>
        String GetResourceString(String resString);
    }
}
