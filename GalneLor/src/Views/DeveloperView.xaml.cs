/*
 * Window that creates a new developer view model on each construction and binds it as its data
 * context.
 */
using System.Windows;

namespace GalneLor.Views
{
    public partial class DeveloperView : Window
    {
        ViewModel.DeveloperView _vm;
        public DeveloperView()
        {
            InitializeComponent();
            _vm = new ViewModel.DeveloperView();
            DataContext = _vm;
        }
    }
}
