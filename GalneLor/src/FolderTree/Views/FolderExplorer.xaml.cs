using System.Windows;
using GalneLor.Data;
using GalneLor.FolderTree.Model;

namespace GalneLor.FolderTree.Views
{
    /// <summary>
    /// The account's folders on the server, checked where synchronized; OK applies the changed
    /// checks as mapping actions (WebDavRepository).
    /// </summary>
    public partial class FolderExplorer : Window
    {
        private readonly WebDavRepository _repository;

        public FolderExplorer(UiConnection connection)
        {
            InitializeComponent();
            _repository = new WebDavRepository(connection);
            IFolder root = WebDavFolder.CreateInstance("", _repository, null);
            root.IsMapped = _repository.IsMapped(root);
            root.SetChecked(root.IsMapped == true ? true : _repository.IsChildMapped(root) ? (bool?)null : false, false, false);
            folderTree.ItemsSource = root.Folders;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _repository.UpdateMapping(_repository.GetPendingActions());
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
