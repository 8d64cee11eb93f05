using System;
using System.Windows;

namespace GalneLor.Views
{
    /// <summary>
    /// The public link of an element: its password and expiry (ViewModel.Share).
    /// </summary>
    public partial class Share : Window
    {
        private readonly ViewModel.Share _vm;

        public Share(string currentLink, DateTime? currentDate, bool isPasswordEnabled, string currentPassword)
        {
            InitializeComponent();
            _vm = new ViewModel.Share(currentLink, currentDate, isPasswordEnabled, currentPassword);
            DataContext = _vm;
        }

        /// <summary>
        /// The password to publish with; null when none is used.
        /// </summary>
        public string Password => _vm.UsePassword ? _vm.Password : null;

        public DateTime? ExpirationDate => _vm.UseExpirationDate ? _vm.ExpirationDate : null;

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
