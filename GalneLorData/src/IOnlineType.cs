/*
 * Contract for an online item: marking a folder for deletion and running extension commands.
 */
using GalneLor.Common;

namespace GalneLor.Data
{
    public interface IOnlineType
    {
        void MarkFolderToDelete(string path);
        uint ExecuteCommand(ExtensionCommands cmd, string path);
    }
}
