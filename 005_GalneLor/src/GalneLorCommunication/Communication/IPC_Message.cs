using GalneLor.Common;
using GalneLor.Data;
using System.Collections.Generic;
using System.Linq;

namespace GalneLorCommunication.Communication
{

    public class IPC_Message : IPC
    {

        public long? GetDowId(string path, bool isFile){

            if (string.IsNullOrWhiteSpace(path))
                return null;

            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            if (connection == null)
                return null;

            var comEntry = new ComEntry(connection.GetUrlFromPath(path), isFile);

            if (connection.Communication.Exists(comEntry).ServerEx == null && comEntry.id != 0)
                return comEntry.id;

            return null;

        }

        public string GetDowUsername(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            if (connection == null)
                return null;

            return connection.login;

        }

        public ExtensionCommands[] GetAllowedCommands(string path)
        {
          
            #region Get allowed commands from server
 
            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            if (connection == null)
                return new ExtensionCommands[] { ExtensionCommands.IGNORE };
            
            var url = connection.GetUrlFromPath(path);
            ComEntryOptions[] options = null;
            var result = connection.Communication.GetOptions(new ComEntry(url, true), out options);

            if (result.code != 0 || options == null || options.Count() == 0)
                return new ExtensionCommands[] { ExtensionCommands.IGNORE };
            #endregion

            List<ExtensionCommands> commands = new List<ExtensionCommands>();

            foreach(ComEntryOptions o in options)
            {
                switch (o)
                {
                    case ComEntryOptions.EXECUTE: continue;
                    case ComEntryOptions.CHECKIN: commands.Add(ExtensionCommands.CHECK_IN); break;
                    case ComEntryOptions.DELETE: commands.Add(ExtensionCommands.DELETE); break;
                    case ComEntryOptions.LOCK: commands.Add(ExtensionCommands.LOCK_FILE); break;
                    case ComEntryOptions.UNLOCK: commands.Add(ExtensionCommands.UNLOCK_FILE); break;
                    case ComEntryOptions.REVISION: commands.Add(ExtensionCommands.VERSIONS); break;
                    case ComEntryOptions.UNCHECKOUT: commands.Add(ExtensionCommands.UNCHECK_OUT); break;
                    case ComEntryOptions.PUT: commands.Add(ExtensionCommands.INVITE_TO_PATH); break;
                    case ComEntryOptions.MKCOL: commands.Add(ExtensionCommands.DROPPOINT_IN_PERSONAL_FOLDER); break;
                    case ComEntryOptions.NOTIFICATION:
                        commands.Add(ExtensionCommands.SHARE);
                        commands.Add(ExtensionCommands.DROPPOINT);
                        break;
                    case ComEntryOptions.RESTORE: commands.Add(ExtensionCommands.RESTORE); break;
                }
            }

            if (connection.ConType == ConnectionType.Folder)
                commands.Add(ExtensionCommands.SYNCHRONIZATION);


            if (!options.Contains(ComEntryOptions.CHECKIN))
            {
                if (options.Contains(ComEntryOptions.CHECKOUT) || options.Contains(ComEntryOptions.REVISION))
                    commands.Add(ExtensionCommands.CHECK_OUT);
            }

            commands.Add(ExtensionCommands.COPY_OFFLINE);
            commands.Add(ExtensionCommands.BRING_BACK_ONLINE);
            commands.Add(ExtensionCommands.ALIVE);
            commands.Add(ExtensionCommands.REFRESH);

            return commands.ToArray();
        }

        public uint GetStatus(ExtensionCommands operation, string path)
        {

            // Separated here to make it easier to read
            if (operation == ExtensionCommands.DASHBOARD)
            {
                GalneLor.Common.Data.OnOpenDashboard();
                return uint.MaxValue;
            }

            if (path == null)
                return uint.MaxValue;

            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            if (connection == null)
                return 0xFFFFFFF0u;

            var url = connection.GetUrlFromPath(path);
            Result result = new Result();

            switch(operation){
                case ExtensionCommands.LOCK_FILE:
                    result = connection.Communication.Lock(new ComEntry(url, true));
                    break;
                case ExtensionCommands.UNLOCK_FILE:
                    result = connection.Communication.Unlock(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.RESTORE:
                    result = connection.Communication.Restore(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.CHECK_IN:
                    result = connection.Communication.CheckIn(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.CHECK_OUT:
                    result = connection.Communication.CheckOut(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.UNCHECK_OUT:
                    result = connection.Communication.UnCheckOut(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.VERSIONS:
                    return connection.ShowVersionHistory(url);   
                case ExtensionCommands.SHARE:
                    return connection.Share(url, true, false);   
                case ExtensionCommands.SHARE_CHANGE_BUTTON_BACKGROUND:
                    return connection.Share(url, true, true);
                case ExtensionCommands.REFRESH:
                    return 0;
                case ExtensionCommands.DROPPOINT:
                    return connection.Share(url, false, false);
                case ExtensionCommands.TREEVIEW:
                    connection.OpenTreeView(path);
                    return 0;
                case ExtensionCommands.SYNCHRONIZATION:
                    connection.MarkFolderToSych(url);
                    return 0;
                case ExtensionCommands.UNDO_CHECKOUT:
                case ExtensionCommands.DISCARD:
                case ExtensionCommands.MOVE:
                case ExtensionCommands.CHECK_AVAILABILITY:
                case ExtensionCommands.COPY_OFFLINE:
                case ExtensionCommands.BRING_BACK_ONLINE:
                case ExtensionCommands.ALIVE:
                    var offlineExt = connection.GetOfflineExt();
                    if (offlineExt == null)
                        return 0xFFFFFFF1u;
                    return offlineExt.ExecuteCommand(operation, path);
                case ExtensionCommands.INVITE_TO_PATH:
                    return connection.InviteToPath(path);
                case ExtensionCommands.DROPPOINT_IN_PERSONAL_FOLDER:
                    return connection.CreateDroppoint(url);
                case ExtensionCommands.WEBOPEN:
                    return connection.OpenWebclient(url);
                    
                case ExtensionCommands.MARK_DELETE:
                    var onlineExt = connection.GetOnlineExt();
                    if (onlineExt != null)
                        onlineExt.MarkFolderToDelete(path);
                    return 0;          
                case ExtensionCommands.DELETE:
                    result = connection.Communication.Delete(new ComEntry(url, true));
                    break;              
            }

            return (uint)result.code; 

        }
    }
}
