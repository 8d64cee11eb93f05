using System.Linq;
using System.Windows;
using GalneLor.Common;

namespace GalneLor.Views
{
    /// <summary>
    /// The warnings the client has shown (ViewModel.UserLog).
    /// </summary>
    public partial class UserLog : Window
    {
        private readonly ViewModel.UserLog _vm;

        public UserLog()
        {
            InitializeComponent();
            _vm = new ViewModel.UserLog();
            DataContext = _vm;
            Closed += (s, e) => _vm.Dispose();
        }

        private void WarningList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _vm.SelectedWarnings.Clear();
            _vm.SelectedWarnings.AddRange(warningList.SelectedItems.Cast<ViewModel.UserLog.LogWarning>());
        }

        /// <summary>
        /// Selects the row of the warning and scrolls it into view.
        /// </summary>
        public void ScrollToWarning(Warning warning)
        {
            ViewModel.UserLog.LogWarning row = _vm.Warnings.LastOrDefault(w => w.Warning == warning);
            if (row == null)
                return;
            warningList.SelectedItem = row;
            warningList.ScrollIntoView(row);
        }
    }
}
