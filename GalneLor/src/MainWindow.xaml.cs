/*
 * Runs a hidden main window whose visible part is a tray icon. The constructor can delay startup,
 * then resolves services from Global, starts the connection manager, and builds and initializes
 * the MainDataModel, through the setup wizard when the registry asks for it. It then checks the
 * change log and the client version. Autoconnect, the tray popup and the TaskbarIconHelper thread
 * are set up only when the version check passes. Warnings logged elsewhere reach
 * Log_WarningOccured, which drops repeats and shows balloons through the dispatcher, and closing
 * only hides the window until the model has exited.
 */
using GalneLor.Data;
using GalneLor.Tools;
using GalneLor.Views.Controls;
using GalneLor.Wrapper;
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using GalneLor.Common;
using GalneLor.Logging;
using System.Windows.Controls;
using GalneLor.Common.Tools;
using GalneLor.Views.Wizard;
using System.Windows.Media;
using System.Drawing;
using Bitmap = System.Drawing.Bitmap;
using Font = System.Drawing.Font;
using Size = System.Drawing.Size;
using Brush = System.Drawing.Brush;
using System.Threading;
using System.Net;

namespace GalneLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainDataModel dowmodel;
        private TrayPopup trayPopup;

        /// <summary>
        /// Stays null when the client version check fails, because the constructor returns before
        /// creating it.
        /// </summary>
        private TaskbarIconHelper tbIconHelper;

        private IUiConnectionManager _connectionManager;
        private IFileSystemService _fileSystemService;
        private EventPublisher _eventPublisher;


        public MainWindow()
        {
            InitializeComponent();

            // An argument such as "/sleep=5" skips seven characters, leaving "5", and blocks the
            // UI thread for 5000 ms before any service is resolved; a bare "/sleep" or a
            // non-number leaves sleeptime at 0 and does not sleep.
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("/sleep"))
                {
                    string modified = arg.Length > 7 ? arg.Substring(7) : string.Empty;
                    int sleeptime = 0;
                    if (int.TryParse(modified, out sleeptime))
                    {
                        sleeptime = sleeptime * 1000;
                        Thread.Sleep(sleeptime);
                    }
                }
            }

            _fileSystemService = Global.Resolve<IFileSystemService>();
            _eventPublisher = Global.Resolve<EventPublisher>();
            _connectionManager = Global.Resolve<IUiConnectionManager>();

            _connectionManager.Start();
            taskbarIcon.Icon = (System.Drawing.Icon)GalneLor.Tools.IconHelper.IconMain.Clone();
            // The window stays hidden, so the icon is not created by loading it.
            taskbarIcon.ForceCreate(enablesEfficiencyMode: false);
            IconHelper.Init();

            // Removes the registered handler for the "Basic" scheme so that
            // BasicAuthorizationClient takes it over for System.Net requests.
            System.Net.AuthenticationManager.Unregister("Basic");
            System.Net.AuthenticationManager.Register(new BasicAuthorizationClient());

            dowmodel = new MainDataModel(this, _connectionManager, _fileSystemService);
            dowmodel.Wndw = this;
            Global.Init(dowmodel);

            var showWizard = RegistryHelper.GetValue(DOWRegistryKeys.ShowWizard, 0);

            // GetValue returns an object, so the null check guards the cast; the wizard runs only
            // when the stored value is 1.
            if (showWizard != null && ((int)showWizard) == 1)
            {
                Log.Trace(Global.LOG_SOURCE, "Starting Wizard...");
                Wizard w = new Wizard(dowmodel, _fileSystemService);
                w.ShowDialog();
                // If the wizard did not run initialization, the model is initialized here.
                if (!w.InitRun)
                {
                    dowmodel.Init();
                }

                // The flag is cleared only on completion, so a cancelled wizard appears again at
                // the next start.
                if (w.Completed)
                {
                    Log.Trace(Global.LOG_SOURCE, "Wizard completed.");
                    RegistryHelper.ChangeValue(DOWRegistryKeys.ShowWizard, 0);
                }

                _connectionManager.RefreshConnections();
            }
            else
            {
                dowmodel.Init();
            }

            DataContext = dowmodel;           
            Visibility = Visibility.Hidden;
            GalneLor.Logging.Log.WarningOccurred += Log_WarningOccured;

            CheckChangeLog();

            // These casts assume GetValue returns an int, falling back to the default 0 passed in.
            if ((int)(RegistryHelper.GetValue(DOWRegistryKeys.DisableUpdateCheck, 0)) == 1)
                Global.Updater.IsUpdateCheckDisabled = true;

            if ((int)(RegistryHelper.GetValue(DOWRegistryKeys.DisableVersionCheck, 0)) == 1)
                Global.Updater.IsVersionCheckDisabled = true;

            if (Global.Updater.CheckClientVersion())
            {
                Global.Updater.CheckForUpdates(true);
                Global.Updater.StartUpdateChecker();
            } 
            else
            {
                // An outdated client stops startup here: no autoconnect, tray popup or balloon
                // helper is created, and the window stays hidden with the icon already showing.
                return;
            }

            _connectionManager.RunAutoconnect();

            trayPopup = new TrayPopup(this, _connectionManager, _fileSystemService, _eventPublisher);
            // Exit runs asynchronously; the handler returns at its first await.
            trayPopup.ExitClicked += async (s, e) => await dowmodel.Exit();
            trayPopup.ClosePopupNeeded += (s, e) => taskbarIcon.TrayPopupResolved.IsOpen = false;

            taskbarIcon.TrayPopup = trayPopup;
            taskbarIcon.TrayPopupOpen += (s, e) => trayPopup.SetUserControlToRightBottom(0);

            tbIconHelper = new TaskbarIconHelper(Global.Warnings, _connectionManager, dowmodel);
            tbIconHelper.TaskbarIcon = taskbarIcon;
            tbIconHelper.WarningTimeout = Global.WarningTimeout;

            // The startup balloon stays for 10 seconds, longer than the 6 seconds used for
            // warnings.
            tbIconHelper.ShowBalloonTip(GalneLor.Resources.Strings.StartupMessage + Environment.NewLine + RegistryHelper.GetCurrentVersion(), GalneLor.Tools.IconHelper.ImageMain, 10000);

            trayPopup.SetStayOpen(true);
            tbIconHelper.StartThread();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // While the model has not exited, a close request is cancelled and the window is only
            // hidden, so the tray icon keeps the application alive.
            if (dowmodel != null && !dowmodel.IsExited)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Null when startup returned early at the version check.
            if (tbIconHelper != null)
            {
                tbIconHelper.StopThread();
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            Application.Current.MainWindow.Show();
        }

        private void CheckChangeLog()
        {
            Version current = RegistryHelper.GetCurrentVersion();
            Version LastShownVersion = null;
            // Version.Parse throws on a null or malformed setting; the empty catch leaves
            // LastShownVersion null, which counts as never shown.
            try
            {
                LastShownVersion = Version.Parse(Properties.Settings.Default.LastShownChangeLogVersion);
            }
            catch { }

            if (current != null)
            {
                // For example, last shown 1.2.0 with current 1.3.0 saves "1.3.0" and may open the
                // about window; equal versions do nothing. The setting is saved before the dialog,
                // so closing it early still records the version.
                if (LastShownVersion == null || LastShownVersion < current)
                {
                    Properties.Settings.Default.LastShownChangeLogVersion = current.ToString();
                    Properties.Settings.Default.Save();

                    if (Properties.Settings.Default.ShowChangeLogOnUpdate)
                    {
                        var wndw = new AboutWndw();
                        wndw.ShowDialog();
                    }
                }
            }
        }

        private void Log_WarningOccured(GalneLor.Common.Warning warning)
        {
            string desc = WarningTools.GetLocalizedDescription(warning);
            if (warning.ErrorCode != null)
            {
                desc += "\n" + GalneLor.Resources.Strings.ErrorCode + ": " + warning.ErrorCode;
            }

            bool foundWarnings = false;
            // Walks Global.Warnings newest first and stops at the first entry older than
            // WarningInterval, which relies on warnings being appended in time order.
            foreach (var w in Global.Warnings.Reverse())
            {
                if (DateTime.Now - w.Timestamp > Global.WarningInterval)
                {
                    break;
                }

                // A repeat is a recent warning with the same Type and Element; it is neither shown
                // as a balloon nor stored again.
                if (w.Type == warning.Type && w.Element == warning.Element)
                {
                    foundWarnings = true;
                    break;
                }
            }

            if (warning.ShowBalloon && !foundWarnings)
            {
                ShowBalloonTip(desc, WarningTools.GetImage(warning));
            }

            if (!foundWarnings)
            {
                Global.Warnings.Add(warning);
            }

        }

        public void ShowBalloonTip(string msg, BitmapImage image)
        {
            if (Application.Current == null) return;

            // Marshals to the UI thread at background priority, so warnings raised on other
            // threads can call this method.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Without a passed client version check there is no balloon helper.
                tbIconHelper?.ShowBalloonTip(msg, image, 6000);
            }));
        }
    }
}
