using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalneLor.FolderTree.Model
{
    /// <summary>
    /// The server's folders of an account as a tree, and the mapping (synchronized folders)
    /// that the user's checks ask for.
    /// </summary>
    public interface IFolderRepository
    {
        IFolder RootFolder { get; set; }
        List<IFolder> GetFolders(string rootPath, IFolder parent);
        List<MappingAction> GetPendingActions();
        void UpdateMapping(List<MappingAction> actionList);
        Task<bool> StartSynchronization();
        Task<bool> StopSynchronization();
    }

    /// <summary>
    /// One folder of the tree. IsMapped is the current state (null: only a part below is
    /// mapped), IsChecked the wanted one (null: partly checked).
    /// </summary>
    public interface IFolder
    {
        long Id { get; set; }
        string Name { get; }
        string FullPath { get; }
        IFolder Parent { get; }
        ObservableCollection<IFolder> Folders { get; }
        bool? IsMapped { get; set; }
        bool? IsChecked { get; set; }
        void SetChecked(bool? value, bool updateChildren, bool updateParent);
    }

    public enum MappingActionType
    {
        Map,
        Unmap,
        UnmapAndDelete
    }

    public class MappingAction
    {
        public MappingAction(IFolder folder, MappingActionType actionType)
        {
            Folder = folder;
            ActionType = actionType;
        }

        public IFolder Folder { get; private set; }
        public MappingActionType ActionType { get; private set; }
    }

    /// <summary>
    /// A folder on the server; its subfolders are read from the repository when first asked for.
    /// </summary>
    public class WebDavFolder : ViewModelBase, IFolder
    {
        private readonly IFolderRepository repository;
        private ObservableCollection<IFolder> folders;
        private bool? isChecked = false;

        private WebDavFolder(string fullPath, IFolderRepository repository, IFolder parent)
        {
            FullPath = fullPath;
            this.repository = repository;
            Parent = parent;
        }

        public static IFolder CreateInstance(string fullPath, IFolderRepository repository, IFolder parent)
        {
            return new WebDavFolder(fullPath, repository, parent);
        }

        public long Id { get; set; }

        public string Name => FullPath.Substring(FullPath.LastIndexOf('/') + 1);

        public string FullPath { get; private set; }

        public IFolder Parent { get; private set; }

        public bool? IsMapped { get; set; } = false;

        public ObservableCollection<IFolder> Folders
        {
            get
            {
                if (folders == null)
                    folders = new ObservableCollection<IFolder>(repository.GetFolders(FullPath, this));
                return folders;
            }
        }

        /// <summary>
        /// A check from the view goes down to the subfolders and up to the parents.
        /// </summary>
        public bool? IsChecked
        {
            get { return isChecked; }
            set { SetChecked(value, true, true); }
        }

        /// <summary>
        /// A definite value goes to the subfolders already read; a parent becomes checked or
        /// unchecked when all its subfolders agree, and partly checked otherwise.
        /// </summary>
        public void SetChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == isChecked)
                return;
            isChecked = value;
            if (updateChildren && value.HasValue && folders != null)
            {
                foreach (IFolder child in folders)
                    child.SetChecked(value, true, false);
            }
            if (updateParent && Parent != null)
            {
                var siblings = Parent.Folders;
                bool? state = siblings.All(f => f.IsChecked == true) ? true : siblings.All(f => f.IsChecked == false) ? (bool?)false : null;
                Parent.SetChecked(state, false, true);
            }
            OnChanged(nameof(IsChecked));
        }
    }
}
