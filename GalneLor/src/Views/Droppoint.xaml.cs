/*
 * Dialog whose bound view model starts from the current link and the mail-notification flag. It
 * reports the user's choice through a three-state Result: true for OK, false for delete, null for
 * cancel. Callers read Result and IsMailNotificationEnabled after it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneLor.Views
{
    public partial class Droppoint : Window
    {
        private ViewModel.Droppoint _vm;

        public Droppoint(string currentLink, bool eMailNotification)
        {
            InitializeComponent();
            _vm = new ViewModel.Droppoint(currentLink, eMailNotification);
            DataContext = _vm;
        }

        /// <summary>
        /// Stays null if the window is closed any other way, which reads the same as cancel.
        /// </summary>
        public bool? Result { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focuses and selects the link only when its box is shown, so the user can copy or
            // overwrite it at once.
            if (TextBox_Link.Visibility == Visibility.Visible)
            {
                TextBox_Link.Focus();
                TextBox_Link.SelectAll();
            }
        }

        public bool IsMailNotificationEnabled
        {
            get { return _vm.IsMailNotificationEnabled; }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            Close();
        }

        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
    }
}
