using System.Windows;
using GalneLor.Data;
using GalneLor.Offline;
using GalneLor.Tools;
using GalneLorCommunication.Communication;
using NordeTor;

namespace GalneLor
{
    /// <summary>
    /// The client's start: services, the registry key, the connection types, the IPC server for
    /// the Explorer extensions, then the main window (hidden; the tray icon shows the program).
    /// The program ends through MainDataModel.Exit, which stops the IPC server with
    /// Common.Data.OnShutdown.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Global.InitializeDependencies();
            ConnectionRegistryHelper.InitializeRegistry();
            OfflineConnectionImpl.Init();
            COnlineConnection.Init();
            IPC_Server.Start();
            // The engine leaves the synchronization with the action that tells the user why.
            GalneLor.Common.Data.OfflineExitEvent += (s, exit) => exit.action(exit.obj);

            MainWindow = new MainWindow();
        }
    }
}
