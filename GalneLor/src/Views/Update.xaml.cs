using System.Windows;
using GalneLor.Tools;

namespace GalneLor.Views
{
    /// <summary>
    /// Offers the downloaded update; its button runs the update (ViewModel.Update).
    /// </summary>
    public partial class Update : Window
    {
        public Update(UpdateFileInfo info)
        {
            InitializeComponent();
            DataContext = new ViewModel.Update(info);
        }
    }
}
