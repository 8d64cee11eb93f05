/*
 * Window that creates its view model with a reference to itself and the connection, binds it, and
 * closes when the view model raises CloseEvent.
 */
using System;
using System.Windows;
using GalneLor.Data;

namespace GalneLor.Views
{
    public partial class Options : Window
    {
        private ViewModel.Options _vm { get; set; }

        public Options(IUiConnection connection)
        {
            InitializeComponent();
            _vm = new ViewModel.Options(this, connection);
            DataContext = _vm;
            _vm.CloseEvent += new EventHandler(ViewModelClosed);
        }

        void ViewModelClosed(object sender, EventArgs e)
        {
            Close();
        }
    }
}
