using GalneLor.Resources;
using GalneLor.ViewModel.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace GalneLor.Views.Controls
{
    /// <summary>
    /// Interaction logic for Balloon.xaml
    /// </summary>
    public partial class Balloon : UserControl
    {
        /// <summary>
        /// Each balloon owns its own view model, created once per message.
        /// </summary>
        private GalneLor.ViewModel.Controls.Balloon _vm;

        /// <summary>
        /// Is called when the user wants to hide the balloon.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Collapsed rather than Hidden so the balloon stops taking layout space; the control
            // itself is not removed from its parent.
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the specified message in a balloon control.
        /// </summary>
        /// <param name="message">The message to display</param>
        public Balloon(string message, BitmapImage image = null)
        {
            InitializeComponent();
            // The message goes only to the view model; the view binds to it through DataContext.
            _vm = new GalneLor.ViewModel.Controls.Balloon(message);
            DataContext = _vm;
            // With no image the icon keeps whatever source the XAML gives it.
            if (image != null)
            {
                this.icon.Source = image;
            }
        }
    }
}
