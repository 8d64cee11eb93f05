using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Logging;

namespace GalneLor
{
    /// <summary>
    /// The model of the main window, which is the dashboard: the accounts, the tray's tooltip,
    /// and the way out of the program.
    /// </summary>
    public class MainDataModel : ViewModelBase
    {
        private readonly IUiConnectionManager _connectionManager;
        private readonly IFileSystemService _fileSystemService;
        private string _toolTipText = string.Empty;

        public MainDataModel(Window window, IUiConnectionManager connectionManager, IFileSystemService fileSystemService)
        {
            Wndw = window;
            _connectionManager = connectionManager;
            _fileSystemService = fileSystemService;
        }

        /// <summary>
        /// The main window (the dashboard).
        /// </summary>
        public Window Wndw { get; set; }

        /// <summary>
        /// True from the moment the program begins to exit; the main window then closes for real.
        /// </summary>
        public bool IsExited { get; private set; }

        /// <summary>
        /// The accounts, each shown as a panel of the dashboard.
        /// </summary>
        public ObservableCollection<IUiConnection> Connections => _connectionManager.Connections;

        public string ToolTipText
        {
            get { return _toolTipText; }
            set
            {
                if (_toolTipText == value)
                    return;
                _toolTipText = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Joins the model to the program: the extensions' "open dashboard" command shows the
        /// dashboard.
        /// </summary>
        public void Init()
        {
            Common.Data.OpenDashboardEvent -= Data_OpenDashboardEvent;
            Common.Data.OpenDashboardEvent += Data_OpenDashboardEvent;
        }

        private void Data_OpenDashboardEvent(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() => OnShowDashboard(null));
        }

        /// <summary>
        /// Shows the dashboard; with an account, that account's panel is opened.
        /// </summary>
        public void OnShowDashboard(object parameter)
        {
            if (parameter is IUiConnection connection)
                connection.IsExpanded = true;
            Wndw.Show();
            Wndw.WindowState = WindowState.Normal;
            Wndw.Activate();
        }

        /// <summary>
        /// Switches the synchronization of the account with this name (asked by the offline
        /// engine).
        /// </summary>
        public async void SwitchSynchronization(string name)
        {
            IUiConnection connection = _connectionManager.Connections.FirstOrDefault(c => c.Name == name);
            if (connection != null)
                await connection.SwitchSynchronizationAsync();
        }

        public async void OnExit(object parameter)
        {
            await Exit();
        }

        /// <summary>
        /// Stops every drive and synchronization, then shuts down.
        /// </summary>
        public async Task Exit()
        {
            if (IsExited)
                return;
            IsExited = true;
            Log.Trace(Global.LOG_SOURCE, "Exiting...");
            foreach (IUiConnection connection in _connectionManager.Connections.ToList())
                await connection.CheckStopAll();
            Shutdown();
        }

        /// <summary>
        /// Stops what still runs, tells the program's parts to end (Common.Data.OnShutdown: the
        /// IPC server, the status notifier) and ends the application.
        /// </summary>
        public void Shutdown()
        {
            IsExited = true;
            _connectionManager.StopAll();
            Common.Data.OnShutdown();
            Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}
