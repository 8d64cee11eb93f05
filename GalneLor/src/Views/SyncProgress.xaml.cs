using System;
using System.Windows;
using GalneLor.Offline;

namespace GalneLor.Views
{
    /// <summary>
    /// The progress of an account's synchronization; stops listening when closed.
    /// </summary>
    public partial class SyncProgress : Window
    {
        private readonly ViewModel.SyncProgress _vm;

        public SyncProgress(IOfflineManager manager)
        {
            InitializeComponent();
            _vm = new ViewModel.SyncProgress(manager);
            DataContext = _vm;
            Closed += (s, e) => _vm.Stop();
        }
    }
}
