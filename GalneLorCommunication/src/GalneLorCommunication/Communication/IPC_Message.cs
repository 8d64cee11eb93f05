/*
 * Server-side implementation of the IPC contract, answering the pipe requests sent by IPC_Client.
 * Each method first maps a local path to a connection through ConnectionFactory and returns its
 * own fallback when nothing matches. GetAllowedCommands turns the options the server reports for a
 * path into menu commands. GetStatus dispatches a chosen command to the connection's online
 * extension, its offline extension, its Communication layer or one of its own actions, and returns
 * a numeric status.
 */
using GalneLor.Common;
using GalneLor.Data;
using System.Collections.Generic;
using System.Linq;

namespace GalneLorCommunication.Communication
{

    public class IPC_Message : IPC
    {
        /// <summary>
        /// When the connection has an online extension, GetStatus hands these commands to it
        /// instead of to the Communication cases in its switch.
        /// </summary>
        private static readonly ExtensionCommands[] OnlineCommands = {
            ExtensionCommands.FILE_LOCK, ExtensionCommands.FILE_UNLOCK, ExtensionCommands.FILE_RESTORE,
            ExtensionCommands.FILE_CHECKIN, ExtensionCommands.FILE_CHECKOUT };

        public long? GetDowId(string path, bool isFile){

            // Null, empty or whitespace-only paths return before any lookup.
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            if (connection == null)
                return null;

            var comEntry = new ComEntry(connection.GetUrlFromPath(path), isFile);

            // The id is read from comEntry after the Exists call. A result carrying a ServerEx, or
            // an id of 0, yields null.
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

            // Returns the matching connection's login without contacting the server.
            return connection.login;

        }

        public ExtensionCommands[] GetAllowedCommands(string path)
        {
          
            #region Get allowed commands from server
 
            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            // With no matching connection, or with no usable options below, the single RESERVED
            // command is returned instead of an empty list.
            if (connection == null)
                return new ExtensionCommands[] { ExtensionCommands.RESERVED };
            
            var url = connection.GetUrlFromPath(path);
            ComEntryOptions[] options = null;
            // The entry is always built with true as its second argument. The options array is
            // filled through the ref argument.
            var result = connection.Communication.GetOptions(new ComEntry(url, true), ref options);

            if (result.code != 0 || options == null || options.Count() == 0)
                return new ExtensionCommands[] { ExtensionCommands.RESERVED };
            #endregion

            List<ExtensionCommands> commands = new List<ExtensionCommands>();

            // Each option adds zero, one or two commands, and POST or any unlisted option adds
            // nothing. Example: options {LOCK, PUBLISH} give FILE_LOCK, FILE_SHARE and
            // FOLDER_PUBLISH before the extras appended below.
            foreach(ComEntryOptions o in options)
            {
                switch (o)
                {
                    case ComEntryOptions.POST: continue;
                    case ComEntryOptions.CHECKIN: commands.Add(ExtensionCommands.FILE_CHECKIN); break;
                    case ComEntryOptions.DELETE: commands.Add(ExtensionCommands.DELETE_FOLDER_EVENT); break;
                    case ComEntryOptions.LOCK: commands.Add(ExtensionCommands.FILE_LOCK); break;
                    case ComEntryOptions.UNLOCK: commands.Add(ExtensionCommands.FILE_UNLOCK); break;
                    case ComEntryOptions.VERSIONCONTROL: commands.Add(ExtensionCommands.FILE_REPORT); break;
                    case ComEntryOptions.UNCHECKOUT: commands.Add(ExtensionCommands.FILE_UNCHECKOUT); break;
                    case ComEntryOptions.CREATE: commands.Add(ExtensionCommands.FOLDER_INVITE); break;
                    case ComEntryOptions.MKDIR: commands.Add(ExtensionCommands.FOLDER_DROPPOINTVALID); break;
                    case ComEntryOptions.PUBLISH:
                        commands.Add(ExtensionCommands.FILE_SHARE);
                        commands.Add(ExtensionCommands.FOLDER_PUBLISH);
                        break;
                    case ComEntryOptions.RESTORE: commands.Add(ExtensionCommands.FILE_RESTORE); break;
                }
            }

            if (connection.ConType == ConnectionType.OFFLINE)
                commands.Add(ExtensionCommands.FOLDER_MARK_TO_SYNCHRONIZE);


            // Checkout is offered only when CHECKIN is absent and either CHECKOUT or
            // VERSIONCONTROL is present. For example, {VERSIONCONTROL} adds FILE_REPORT in the
            // loop and FILE_CHECKOUT here.
            if (!options.Contains(ComEntryOptions.CHECKIN))
            {
                if (options.Contains(ComEntryOptions.CHECKOUT) || options.Contains(ComEntryOptions.VERSIONCONTROL))
                    commands.Add(ExtensionCommands.FILE_CHECKOUT);
            }

            // These four commands are appended for every path that gets this far, whatever its
            // options.
            commands.Add(ExtensionCommands.FOLDER_OFFLINE_STARTMAPPING);
            commands.Add(ExtensionCommands.FOLDER_OFFLINE_UNMAP);
            commands.Add(ExtensionCommands.SYNCHRONIZATIONRUNNING);
            commands.Add(ExtensionCommands.FOLDER_OFFLINE_SYNCHRONIZE);

            return commands.ToArray();
        }

        public uint GetStatus(ExtensionCommands operation, string path)
        {

            // Separated here to make it easier to read
            if (operation == ExtensionCommands.CLIENT_OPEN_DASHBOARD)
            {
                // The dashboard command needs no path, so it is handled before the null check; it
                // returns uint.MaxValue.
                GalneLor.Common.Data.OnOpenDashboard();
                return uint.MaxValue;
            }

            if (path == null)
                return uint.MaxValue;

            var connection = ConnectionFactory.GetInstance().FindByPath(path);

            // Returned when no connection owns the path.
            if (connection == null)
                return 0xFFFFFFF0u;

            // The online drive runs the file commands through its own command factory.
            var online = connection.GetOnlineExt();
            // This check runs before the switch, so for these five commands the Communication
            // cases below run only when there is no online extension.
            if (online != null && OnlineCommands.Contains(operation))
                return online.ExecuteCommand(operation, path);

            var url = connection.GetUrlFromPath(path);
            // Operations that match no case reach the final return with this untouched Result.
            Result result = new Result();

            switch(operation){
                case ExtensionCommands.FILE_LOCK:
                    result = connection.Communication.Lock(new ComEntry(url, true));
                    break;
                case ExtensionCommands.FILE_UNLOCK:
                    result = connection.Communication.Unlock(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.FILE_RESTORE:
                    result = connection.Communication.Restore(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.FILE_CHECKIN:
                    result = connection.Communication.CheckIn(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.FILE_CHECKOUT:
                    result = connection.Communication.CheckOut(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.FILE_UNCHECKOUT:
                    result = connection.Communication.UnCheckOut(new ComEntry(url, true));
                    break;   
                case ExtensionCommands.FILE_REPORT:
                    // These cases return the connection's own status directly and bypass result.
                    return connection.ShowVersionHistory(url);   
                case ExtensionCommands.FILE_SHARE:
                    return connection.Share(url, true, false);   
                case ExtensionCommands.FILE_SHARE_MAIL:
                    return connection.Share(url, true, true);
                case ExtensionCommands.FOLDER_OFFLINE_SYNCHRONIZE:
                    // Synchronize is acknowledged with 0 here without consulting the offline
                    // extension.
                    return 0;
                case ExtensionCommands.FOLDER_PUBLISH:
                    return connection.Share(url, false, false);
                case ExtensionCommands.FOLDER_OFFLINE_MAP:
                    connection.OpenTreeView(path);
                    return 0;
                case ExtensionCommands.FOLDER_MARK_TO_SYNCHRONIZE:
                    connection.MarkFolderToSych(url);
                    return 0;
                case ExtensionCommands.ICON_UNSYNCHRONIZED:
                case ExtensionCommands.ICON_SYNCHRONIZED:
                case ExtensionCommands.FOLDER_OFFLINE_CHECK:
                case ExtensionCommands.FOLDER_OFFLINE_STARTMAPPING:
                case ExtensionCommands.FOLDER_OFFLINE_UNMAP:
                case ExtensionCommands.SYNCHRONIZATIONRUNNING:
                    // Icon, check, mapping and sync-running commands all go to the offline
                    // extension; a connection without one returns 0xFFFFFFF1u.
                    var offlineExt = connection.GetOfflineExt();
                    if (offlineExt == null)
                        return 0xFFFFFFF1u;
                    return offlineExt.ExecuteCommand(operation, path);
                case ExtensionCommands.FOLDER_INVITE:
                    return connection.InviteToPath(path);
                case ExtensionCommands.FOLDER_DROPPOINTVALID:
                    return connection.CreateDroppoint(url);
                case ExtensionCommands.FOLDER_OPENWEBCLIENT:
                    return connection.OpenWebclient(url);
                    
                case ExtensionCommands.DELETE_FOLDER_EVENT:
                    var onlineExt = connection.GetOnlineExt();
                    // Without an online extension the delete event is dropped, but 0 is still
                    // returned.
                    if (onlineExt != null)
                        onlineExt.MarkFolderToDelete(path);
                    return 0;          
            }

            // Reached by the six Communication cases and by any operation that no case matches.
            return (uint)result.code; 

        }
    }
}
