/*
 * Code-behind for the advanced options window. It creates and binds its view model from the
 * connection manager and file system service, and closes itself when the view model raises
 * CloseEvent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data;

namespace GalneLor.Views
{
    public partial class AdvancedOptions : Window
    {
        public ViewModel.AdvancedOptions _vm { get; private set; }

        public AdvancedOptions(IUiConnectionManager connectionManager, IFileSystemService fileSystemService)
        {
            InitializeComponent();
            _vm = new ViewModel.AdvancedOptions(connectionManager, fileSystemService);
            DataContext = _vm;
            _vm.CloseEvent += ViewModelClosed;
            // The password box is not bound, so the stored proxy password is copied in here and
            // each edit is pushed back through SetPassword.
            proxyPassword.Password = _vm.ProxyPassword;
        }

        private void ViewModelClosed(object sender, EventArgs e)
        {
            Close();
        }

        private void ProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _vm.SetPassword(((PasswordBox)sender).Password, e);
        }
    }
}
