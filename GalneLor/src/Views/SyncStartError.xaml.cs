using System.Windows;
using GalneLor.Data;

namespace GalneLor.Views
{
    /// <summary>
    /// Shown when the synchronization of an account cannot start because its folder is not
    /// usable; leads to the account's options.
    /// </summary>
    public partial class SyncStartError : Window
    {
        private readonly UiConnection _connection;

        public SyncStartError(UiConnection connection)
        {
            InitializeComponent();
            _connection = connection;
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            Close();
            _connection.ShowOptionsWindow();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
