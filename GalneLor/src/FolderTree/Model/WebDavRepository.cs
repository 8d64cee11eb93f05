/*
 * Builds the folder tree in which the user chooses remote folders to synchronize, and turns those
 * choices into map and unmap calls on the offline cache connection. GetFolders lists the direct
 * subfolders of a path, marks each as mapped, partly mapped (null) or unmapped from the cache's
 * list of mapped folders, and takes its check state from the parent. GetPendingActions walks the
 * tree from RootFolder and compares the checked state with the mapped state; UpdateMapping applies
 * the resulting actions in order. RootFolder is set only by a GetFolders call with an empty path,
 * so that call has to come before GetPendingActions.
 */
using GalneLor.Data;
using GalneLor.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using GalneLor.Offline;
using GalneLor.Data.Database;
using GalneLor.Common;
using System.Threading.Tasks;
using GalneLor.Common.Tools;
using GalneLor.Resources;
using System.Windows;

namespace GalneLor.FolderTree.Model
{
    public class WebDavRepository : IFolderRepository
    {
        private IUiConnection _uiConnection { get; set; }
        /// <summary>
        /// Evaluated on every access and null when the cache connection is not an
        /// OfflineConnectionImpl; only StartSynchronization and StopSynchronization check for that.
        /// </summary>
        private OfflineConnectionImpl conn
        {
            get { return _uiConnection.CacheConnection as OfflineConnectionImpl; }
        }

        public WebDavRepository(IUiConnection connection)
        {
            _uiConnection = connection;
        }

        public IFolder RootFolder { get; set; }
        
        public List<IFolder> GetFolders(string rootPath, IFolder parent)
        {
            return RecursePath(rootPath, parent);
        }

        private List<IFolder> RecursePath(string rootPath, IFolder parent)
        {
            // An empty path means the top level, so the parent passed in becomes the root for
            // GetPendingActions.
            if (string.IsNullOrEmpty(rootPath))
            {
                RootFolder = parent;
            }

            string path = conn.PathConverter.GetUrlFromRelativePath(rootPath, true);

            List<ComEntry> subDirs = new List<ComEntry>();
            // The listing URL is the connection's root URL, "/" and the relative path, so for the
            // top level it ends in "/". Depth 1 returns the folder itself plus its direct
            // children.
            conn.Communication.Dir(new ComEntry(conn.rootUrl + "/" + rootPath, false), subDirs, false, depth: 1);
            
            //remove first entry -> its the rootfolder -> it's not a child
            if (subDirs.Count > 0)
                subDirs.RemoveAt(0);

            // get all mapped folder
            IDictionary<string, MetaData> existingFolder = GetMappedFolder();

            List<IFolder> folders = new List<IFolder>();
            // Only directories are kept, ordered by URL, so the tree lists them in that order.
            foreach (ComEntry entry in subDirs.Where(c => !c.isfile).OrderBy(c => c.url))
            {
                // The name is the text after the last backslash in the URL, e.g.
                // "...\\Docs\\Plans" gives "Plans"; a URL without a backslash gives the whole URL.
                string name = entry.url.Substring(entry.url.LastIndexOf("\\") + 1);
                if (!string.IsNullOrEmpty(name) && !name.Equals("Papierkorb"))
                {
                    // Child paths are joined with "/": top level "" plus "Docs" gives "Docs", then
                    // "Docs/Plans". GetFullPath turns these into backslashes later.
                    IFolder folder = WebDavFolder.CreateInstance(rootPath.Length > 0 ? rootPath + "/" + name : name, this, parent);
                    folder.Id = entry.id;

                    // True when the folder or one of its parents is mapped and not deleted, null
                    // when only a descendant is mapped; otherwise IsMapped stays at the folder's
                    // default.
                    if (IsMapped(existingFolder, folder))
                    {
                        folder.IsMapped = true;
                    }
                    else if (IsChildMapped(existingFolder, folder)) 
                    {
                        folder.IsMapped = null;
                    }

                    // A checked or unchecked parent passes its state down. An indeterminate parent
                    // lets the child follow its mapping instead: checked if mapped, indeterminate
                    // if partly mapped, untouched otherwise.
                    if (parent.IsChecked == true)
                    {
                        folder.SetChecked(true, false, false);
                    }
                    else if (parent.IsChecked == false)
                    {
                        folder.SetChecked(false, false, false);
                    }
                    else
                    {
                        if (folder.IsMapped == true)
                        {
                            folder.SetChecked(true, false, false);
                        } else if (folder.IsMapped == null)
                        {
                            folder.SetChecked(null, false, false);
                        }
                    }

                    folders.Add(folder);
                }
            }
            return folders;
        }

        public List<MappingAction> GetPendingActions()
        {
            List<MappingAction> actionList = new List<MappingAction>();
            AddPendingActions(RootFolder, actionList);
            return actionList;
        }

        /// <summary>
        /// A folder whose definite check state equals its mapped state needs no action, and neither
        /// does its subtree. Checked but not mapped gives one Map for the whole subtree. Unchecked
        /// while mapped or partly mapped (false against null) gives UnmapAndDelete. In both cases
        /// recursion stops there. An indeterminate folder that is mapped gets Unmap plus a Map for
        /// each checked direct child, and the walk then continues into its children, as it does for
        /// an indeterminate, partly mapped folder.
        /// </summary>
        private void AddPendingActions(IFolder parent, List<MappingAction> actionList)
        {
            if (parent.IsChecked.HasValue && parent.IsChecked == parent.IsMapped)
                return;

            List<IFolder> childs = parent.Folders.Where(f => !string.IsNullOrEmpty(f.FullPath)).ToList();

            if (parent.IsChecked == true && parent.IsChecked != parent.IsMapped)
            {
                actionList.Add(new MappingAction(parent, MappingActionType.Map));
                return;
            }

            if (parent.IsChecked == false && parent.IsChecked != parent.IsMapped)
            {
                actionList.Add(new MappingAction(parent, MappingActionType.UnmapAndDelete));
                return;
            }

            if (!parent.IsChecked.HasValue && parent.IsMapped == true)
            {
                actionList.Add(new MappingAction(parent, MappingActionType.Unmap));

                foreach (IFolder child in parent.Folders)
                {
                    if (child.IsChecked == true)
                    {
                        actionList.Add(new MappingAction(child, MappingActionType.Map));
                    }
                }
            }

            foreach(IFolder child in childs)
            {
                AddPendingActions(child, actionList);
            }

        }

        /// <summary>
        /// Actions run in list order and stop at the first one that fails; only unmap steps can
        /// fail, because MapFolder always returns true. Folders from Unmap actions are cleaned up
        /// afterwards even after a failure, and a failure shows a single error dialog.
        /// </summary>
        public void UpdateMapping(List<MappingAction> actionList)
        {
            bool success = true;
            List<IFolder> unmappedFolders = new List<IFolder>();
            foreach(MappingAction action in actionList)
            {
                switch (action.ActionType)
                {
                    case MappingActionType.Map:
                        success = MapFolder(action.Folder);
                        break;

                    case MappingActionType.Unmap:
                        unmappedFolders.Add(action.Folder);
                        success = UnmapFolder(action.Folder, false);
                        break;

                    case MappingActionType.UnmapAndDelete:
                        success = UnmapFolder(action.Folder, true);
                        break;
                }

                if (!success)
                    break;
            }

            foreach (IFolder folder in unmappedFolders)
            {
                CheckUnmappedFolder(folder);
            }

            if (!success)
            {
                DOWMessageBox.ShowDialog(Strings.ErrorUnmapping, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
            }
        }

        private bool MapFolder(IFolder folder)
        {
            // create entry of current folder
            ComEntry entry = new ComEntry(GetFullPath(folder), false);
            entry.id = folder.Id;

            //create entries of parent folder
            List<ComEntry> parents = new List<ComEntry>();
            // Ancestors are collected nearest first, up to the root, each with its id.
            for (IFolder parent = folder.Parent; parent != null; parent = parent.Parent)
            {
                ComEntry parentEntry = new ComEntry(GetFullPath(parent), false);
                parentEntry.id = parent.Id;
                parents.Add(parentEntry);
            }

            conn.MapPath(entry, parents);

            return true;
        }

        private bool UnmapFolder(IFolder folder, bool deleteFolder)
        {
            string currentPath = GetFullPath(folder);

            // delete and unmap current folder
            if (!conn.UnmapPath(currentPath, deleteFolder, true))
            {
                return false;
            }

            return true;
        }

        private bool CheckUnmappedFolder(IFolder folder)
        {
            string currentPath = GetFullPath(folder);

            // remove unmapped children of current folder
            if (!conn.RemoveUnmappedChildren(currentPath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keys are the metadata PathString values; two entries with the same path make
        /// Dictionary.Add throw an ArgumentException.
        /// </summary>
        public IDictionary<string, MetaData> GetMappedFolder()
        {
            // Ordner einmal holen
            List<MetaData> listMetadata = conn.GetMappedFolders();
            IDictionary<string, MetaData> dict = new Dictionary<string, MetaData>();

            foreach (MetaData meta in listMetadata)
            {
                dict.Add(meta.PathString, meta);
            }

            return dict;
        }

        public bool IsMapped(IFolder folder)
        {
            string currentPath = GetFullPath(folder);
            return conn.IsMapped(currentPath);
        }

        /// <summary>
        /// Checks the exact relative path first, then each ancestor, by cutting at the last
        /// backslash and ending with "\" for the root. The first entry found decides, and a deleted
        /// entry counts as unmapped. For "\Docs\Plans" the lookups are "\Docs\Plans", then "\Docs",
        /// then "\" (the empty cut becomes "\"); if none is present the result is false. A path
        /// without a backslash skips the loop and returns false.
        /// </summary>
        public bool IsMapped(IDictionary<string, MetaData> mappedFolders, IFolder folder)
        { 
            string currentPath = GetFullPath(folder);
            string path = conn.AbsoluteToRelative(currentPath);

            // existiert ordner direkt?
            if (mappedFolders.ContainsKey(path))
                return !mappedFolders[path].IsDeleted;

            // existiert ein parent-ordner gemappt?
            if (string.IsNullOrEmpty(path) || path.Equals("\\"))
                return false;

            string tmpPath = path;
            int index;
            index = tmpPath.LastIndexOf('\\');

            // hole höchste übergeordnete existierende ordner
            while (index >= 0)
            {
                tmpPath = tmpPath.Substring(0, index);

                if (string.IsNullOrEmpty(tmpPath))
                {
                    tmpPath = "\\";
                }

                // ordner existiert in einem parent ordner
                if (mappedFolders.ContainsKey(tmpPath))
                {
                    // wenn er gelöscht ist,aber noch auf der festplatte herumliegt, dann gilt er als nicht gemappt
                    return !mappedFolders[tmpPath].IsDeleted;
                }
                else if (tmpPath.Equals("\\"))
                {
                    return false;
                }

                index = tmpPath.LastIndexOf('\\');
            }

            return false;
        }

        public bool IsChildMapped(IFolder folder)
        {
            string currentPath = GetFullPath(folder);
            return conn.IsChildMapped(currentPath);
        }

        /// <summary>
        /// The path counts as partly mapped only when some mapped path lies strictly below it. For
        /// the folder "\Docs" the check uses "\Docs\", which matches "\Docs\Plans" but not "\Docs"
        /// itself or "\Documents".
        /// </summary>
        public bool IsChildMapped(IDictionary<string, MetaData> mappedFolders, IFolder folder)
        {
            string currentPath = GetFullPath(folder);
            string path = conn.AbsoluteToRelative(currentPath);

            // füge ein \ hinzu, sonst findet indexof auch localfs findet 
            if (!path.EndsWith("\\")) 
                path += '\\';

            foreach(var dicEntry in mappedFolders)
            {
                if (dicEntry.Value.PathString.StartsWith(path) && !dicEntry.Value.PathString.Equals(path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Folder paths use "/"; they are converted to "\" before the connection resolves the full
        /// path.
        /// </summary>
        private string GetFullPath(IFolder folder)
        {
            string path = folder.FullPath.Replace('/', '\\');
            return conn.GetFullPathFromPath(path);
        }

        /// <summary>
        /// Switches only when conn.loaded is 0 and then starts a pull; StopSynchronization switches
        /// only when it is 1. Otherwise, including when conn is null, both return false without
        /// switching.
        /// </summary>
        public async Task<bool> StartSynchronization()
        {
            if (conn != null && conn.loaded == 0)
            {
                await _uiConnection.SwitchSynchronizationAsync();
                conn.OfflineManager.RunPull();
                return true;
            }
            return false;
        }

        public async Task<bool> StopSynchronization()
        {
            if (conn != null && conn.loaded == 1)
            {
                await _uiConnection.SwitchSynchronizationAsync();
                return true;
            }
            return false;
        }
    }
}
