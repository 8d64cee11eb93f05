using GalneLor.Data;
using GalneLor.ViewModel;
using GalneLor.Resources;
using System.Windows;
using System.Windows.Controls;
using GalneLor.Common.Tools;

namespace GalneLor.Views.Wizard
{
    /// <summary>
    /// Interaction logic for Wizard.xaml
    /// </summary>
    public partial class Wizard : Window
    {
        #region Private Member Variables
        private GalneLor.ViewModel.Wizard _vm;
        #endregion

        #region Constructor and initializing

        /// <summary>
        /// Constructor for Wizard; Intertwines window to GalneLor.ViewModel.Wizard.
        /// </summary>
        public Wizard(MainDataModel mdm, IFileSystemService fileSystemService)
        {
            // InitializeComponent must run first so the XAML-wired Closing handler and named
            // elements exist before the view model is attached.
            InitializeComponent();
            _vm = new GalneLor.ViewModel.Wizard(mdm, fileSystemService);
            DataContext = _vm;
            // The pages in the order of the view model's steps; the host shows the current one.
            var pages = new WizardPage[] { new AccountPage(_vm), new FolderPage(_vm), new FinishPage(_vm) };
            pageHost.Content = pages[_vm.Page];
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_vm.Page))
                    pageHost.Content = pages[_vm.Page];
            };
            // Completion reaches the window only through this event; the window closes itself
            // rather than the view model touching the view.
            _vm.WizardCompleted += Vm_WizardCompleted;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Read-property: Returns true if the wizard has been run after installation.
        /// </summary>
        public bool InitRun { get => _vm.InitRun; }

        /// <summary>
        /// Read-property: Returns true if the wizard has already been completed once.
        /// </summary>
        public bool Completed { get => _vm.IsCompleted; }

        #endregion

        #region Event Handlers & Delegates

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void Vm_WizardCompleted(object sender, System.EventArgs e)
        {
            // Close raises Closing, so this path is accepted without a prompt only if the view
            // model already set IsCompleted before raising WizardCompleted.
            Close();
        }

        /// <summary>
        /// Delegate that executes when the window is about to be closed. It sets IsCompleted to true
        /// if the user is okay with it. Otherwise the dialog aborts.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once the wizard is completed, closing is never questioned; this covers both the
            // completion path and later closes.
            if (!Completed)
            {
                // ShowDialog returns a nullable bool, so a dismissed dialog (null) counts the same
                // as No and keeps the window open.
                var result = DOWMessageBox.ShowDialog(Strings.Wizard_Closing, Strings.Cancel, DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.None);
                if (result == true)
                {
                    // Closing without finishing still marks the wizard as completed, so it is not
                    // offered again as incomplete; callers reading Completed after the window
                    // closes see true in both cases.
                    _vm.IsCompleted = true;
                }
                else
                {
                    // Cancelling here keeps the window open and leaves IsCompleted false.
                    e.Cancel = true;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Defines the generic outline of a wizard page.
    /// </summary>
    public class WizardPage : UserControl
    {
        /// <summary>
        /// Sets the wizard's viewmodel to the page's DataContext and stores it.
        /// </summary>
        public WizardPage(GalneLor.ViewModel.Wizard vm)
        {
            // VM and DataContext always refer to the same view model for pages built with this
            // constructor; pages built with the parameterless one have neither until a subclass
            // sets them.
            VM = vm;
            DataContext = vm;
        }

        /// <summary>
        /// DependencyProperty for the Title binding target.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title",
            typeof(string), typeof(WizardPage), new UIPropertyMetadata(null));

        /// <summary>
        /// CLR-wrapper around the wizard page's dependency property "Title".
        /// </summary>
        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        /// <summary>
        /// Reference to the wizard's viewmodel for this page.
        /// </summary>
        public GalneLor.ViewModel.Wizard VM { get; private set; }

        /// <summary>
        /// Optional method to implement when the wizard goes to the next page.
        /// </summary>
        public virtual void OnNext() { }

        /// <summary>
        /// Optional method to implement when the wizard goes to the previous page.
        /// </summary>
        public virtual void OnBack() { }

        /// <summary>
        /// Optional method to implement when the wizard checks for data validity.
        /// </summary>
        public virtual bool IsValid { get { return true; } }
        
        /// <summary>
        /// Constructor for the wizard page. Contains only an entry point for deriving classes.
        /// </summary>
        public WizardPage() { }
    }
}
