/*
 * Custom message box window with a title, message text, up to three buttons and an optional
 * warning or error icon. Every constructor passes its arguments to Init, which builds the XAML
 * components and sets button labels and icon visibility from the Buttons and Icons choices. The
 * static helpers create the window through the application dispatcher. The ShowDialog helpers set
 * _isDialog so the button handlers can report a DialogResult. Show instead opens a topmost
 * non-modal window and returns at once.
 */
using System.Windows;

namespace GalneLor
{
    /// <summary>
    /// Interaction logic for DOWMessageBox.xaml
    /// </summary>
    public partial class DOWMessageBox : Window
    {
        public enum Icons
        {
            None,
            Warning,
            Error
        }

        public enum Buttons
        {
            Ok,
            OkCancel,
            YesNo,
            YesNoCancel
        }

        /// <summary>
        /// DialogResult can only be set on a window opened with ShowDialog, so Exit checks this
        /// flag first. Only the static ShowDialog helpers set it.
        /// </summary>
        private bool _isDialog;

        public DOWMessageBox(string message)
        {
            // With no title given, the localized application title from the resource strings is
            // used.
            Init(GalneLor.Resources.Strings.Title, message, Buttons.Ok, Icons.None);
        }

        public DOWMessageBox(string message, string title)
        {
            Init(title, message, Buttons.Ok, Icons.None);
        }

        public DOWMessageBox(string message, string title, Buttons buttons)
        {
            Init(title, message, buttons, Icons.None);
        }

        public DOWMessageBox(string message, string title, Buttons buttons, Icons icons)
        {
            Init(title, message, buttons, icons);
        }

        public static bool? ShowDialog(string message, string title, Buttons buttons = Buttons.Ok, Icons icons = Icons.None)
        {
            bool? result = null;
            // Invoke runs synchronously on the UI thread, so callers on worker threads block until
            // the dialog closes. The result is then read from the captured variable. It is true
            // for button1, false for button2, and null for button3 or closing the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var msgBox = new DOWMessageBox(message, title, buttons, icons);
                msgBox._isDialog = true;
                result = msgBox.ShowDialog();
            });
            return result;
        }

        public static Common.DialogResultObject ShowDialog(string message, string title, bool saveDecisionCheckbox, Buttons buttons = Buttons.Ok, Icons icons = Icons.None)
        {
            var result = new Common.DialogResultObject();
            Application.Current.Dispatcher.Invoke(() =>
            {
                var msgBox = new DOWMessageBox(message, title, buttons, icons);
                msgBox._isDialog = true;
                msgBox.saveDecisionCheckbox.Visibility = saveDecisionCheckbox ? Visibility.Visible : Visibility.Collapsed;
                // Only button1 maps to Yes. Button2, button3 or closing the window all give No.
                result.dialogResult = msgBox.ShowDialog() == true ? System.Windows.Forms.DialogResult.Yes : System.Windows.Forms.DialogResult.No;
                result.applyToAll = msgBox.saveDecisionCheckbox.IsChecked == true;
            });
            return result;
        }

        public static void Show(string message, string title, Buttons buttons = Buttons.Ok, Icons icons = Icons.None)
        {
            // With no running Application the call returns without showing anything.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var msgBox = new DOWMessageBox(message, title, buttons, icons);
                    // Topmost keeps the non-modal box in front, since nothing waits on it.
                    msgBox.Topmost = true;
                    msgBox.Show();
                });
            }
        }

        private void Init(string title, string message, Buttons buttons, Icons icons)
        {
            InitializeComponent();
            DataContext = this;

            this.Title = title;
            Message1.Text = message;
            saveDecisionCheckbox.IsChecked = false;

            InitButtons(buttons);
            InitIcons(icons);
        }

        private void InitButtons(Buttons buttons)
        {
            switch (buttons)
            {
                case Buttons.Ok:
                    button1.Content = GalneLor.Resources.Strings.OK;
                    // Hidden, unlike Collapsed, keeps the button's layout space, so button1 stays
                    // where it is.
                    button2.Visibility = Visibility.Hidden;
                    break;
                case Buttons.OkCancel:
                    button1.Content = GalneLor.Resources.Strings.OK;
                    button2.Content = GalneLor.Resources.Strings.Cancel;
                    break;
                case Buttons.YesNo:
                    button1.Content = GalneLor.Resources.Strings.Yes;
                    button2.Content = GalneLor.Resources.Strings.No;
                    break;
                case Buttons.YesNoCancel:
                    button1.Content = GalneLor.Resources.Strings.Yes;
                    button2.Content = GalneLor.Resources.Strings.No;
                    // Only YesNoCancel makes button3 visible; the other cases leave it as the XAML
                    // defines it.
                    button3.Content = GalneLor.Resources.Strings.Cancel;
                    button3.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void InitIcons(Icons icons)
        {
            // The grid is shown for any icon; the switch below then picks which icon inside it is
            // visible.
            if (icons != Icons.None)
                iconGrid.Visibility = Visibility.Visible;
            switch (icons)
            {
                case Icons.Warning:
                    iconWarning.Visibility = Visibility.Visible;
                    break;
                case Icons.Error:
                    iconError.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            Exit(true);
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            Exit(false);
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            // Exit with no argument leaves DialogResult null, matching a cancel or a closed
            // window.
            Exit();
        }

        private void Exit(bool? result = null)
        {
            if (_isDialog)
                DialogResult = result;
            Close();
        }
    }
}
