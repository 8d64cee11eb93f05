/*
 * Contract for an offline item: opening a tree view, a Crc value and extension commands.
 */
using GalneLor.Common;

namespace GalneLor.Data
{
    public interface IOfflineType
    {
        void OpenTreeView(string path);
        long Crc { get; set; }
        uint ExecuteCommand(ExtensionCommands cmd, string path);
    }
}
