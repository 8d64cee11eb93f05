using System.Windows;

namespace GalneLor.Views.Wizard
{
    /// <summary>
    /// The account page; the password box cannot be bound, so it hands its text on.
    /// </summary>
    public partial class AccountPage : WizardPage
    {
        public AccountPage(ViewModel.Wizard vm) : base(vm)
        {
            InitializeComponent();
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            VM.Password = password.Password;
        }
    }

    public partial class FolderPage : WizardPage
    {
        public FolderPage(ViewModel.Wizard vm) : base(vm)
        {
            InitializeComponent();
        }
    }

    public partial class FinishPage : WizardPage
    {
        public FinishPage(ViewModel.Wizard vm) : base(vm)
        {
            InitializeComponent();
        }
    }
}
