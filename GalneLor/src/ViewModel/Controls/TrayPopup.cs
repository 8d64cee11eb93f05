/*
 * Backs the tray popup. It copies the connection manager's sync status and status info into
 * bindable properties, keeps a newest-first list of synchronized files capped at 100, shows up to
 * three recent warnings of distinct types, and exposes commands that open dialogs, web pages, logs
 * or Explorer. The constructor reads the current values once and then subscribes to two publisher
 * events. Status-info events are sampled every 50 ms, and each sample pulls fresh info into the
 * file list. The owner calls Refresh to rebuild warnings and re-raise the derived flags. Exit and
 * Close only raise events for a listener to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reactive.Linq;
using System.IO;
using System.Windows.Input;
using System.Diagnostics;
using GalneLor.Data;
using System.Resources;
using System.Reflection;
using System.Windows.Media.Imaging;
using GalneLor.Resources;
using GalneLor.Common;
using GalneLor.Tools;
using System.Collections.ObjectModel;
using System.Windows.Data;
using GalneLor.Logging;
using GalneLor.Views;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;

namespace GalneLor.ViewModel.Controls
{
    public class TrayPopup : ViewModelBase
    {
        /// <summary>
        /// Used only as owner of the properties dialog, and only while it is loaded.
        /// </summary>
        private Window _mainWindow;
        private IUiConnectionManager _connectionManager;
        private EventPublisher _eventPublisher;
        public IFileSystemService FileSystemService { get; private set; }

        #region Properties
        #region Updater
        public bool IsUpdateCheckDisabled
        {
            get
            {
                return Global.Updater.IsUpdateCheckDisabled;
            }
        }
        #endregion

        #region Warning
        /// <summary>
        /// Not raised by the collection itself; bindings see a new value only when Refresh raises
        /// the change.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                if (Warnings.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The header shows when either section has content: any warning, or a status other than
        /// NORMAL.
        /// </summary>
        public bool ShowHeader
        {
            get
            {
                if (HasErrors || SynchronizationStatus != SynchronizationStatus.NORMAL)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The separator is needed only when both sections show at once, so both conditions must
        /// hold.
        /// </summary>
        public bool ShowHeaderSeparator
        {
            get
            {
                if (HasErrors && SynchronizationStatus != SynchronizationStatus.NORMAL)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region DevMode
        /// <summary>
        /// Re-reads the developer mode on every get, so each change raised by Refresh yields the
        /// current mode.
        /// </summary>
        public bool IsDevMode
        {
            get
            {
                Global.RefreshDevMode();
                return Global.DevMode == DeveloperMode.Developer;
            }
        }
        #endregion

        #region Sync State handling
        private SynchronizationStatus _synchronizationStatus;
        public SynchronizationStatus SynchronizationStatus
        {
            get
            {
                return _synchronizationStatus;
            }
            set
            {
                // The setter notifies even when the value is unchanged, and it also raises both
                // header flags because they depend on this status; without that they would stay
                // stale until the next Refresh.
                _synchronizationStatus = value;
                OnChanged("SynchronizationStatus");
                OnChanged("ShowHeader");
                OnChanged("ShowHeaderSeparator");
            }
        }
        private StatusInformation _statusInfo;
        public StatusInformation StatusInfo
        {
            get { return _statusInfo; }
            set
            {
                _statusInfo = value;
                OnChanged("StatusInfo");
            }
        }
        #endregion

        private ObservableCollection<TrayWarning> _warnings = new ObservableCollection<TrayWarning>();
        public ObservableCollection<TrayWarning> Warnings
        {
            get { return _warnings; }
        }

        private ObservableCollection<ListItem> _SyncList = new ObservableCollection<ListItem>();
        public ObservableCollection<ListItem> SyncList
        {
            get { return _SyncList; }
        }
        /// <summary>
        /// With 100, inserting the 101st item drops the one at index 100, which is the oldest
        /// entry.
        /// </summary>
        readonly int MaxSyncListLength = 100;
        #endregion

        // Need MainWindow as parent window when opening sub-dialog
        public TrayPopup(Window mainWindow, IUiConnectionManager connectionManager, IFileSystemService fileSystemService, EventPublisher eventPublisher)
        {
            _mainWindow = mainWindow;
            _connectionManager = connectionManager;
            _eventPublisher = eventPublisher;

            FileSystemService = fileSystemService;

            // StatusInformation:
            StatusInfo = _connectionManager.GetSynchronizationStatusInfo();
            // Sample collapses bursts into at most one run per 50 ms window, taking the latest
            // event. The handler runs on a scheduler thread rather than the UI thread, which is
            // why AddToSyncList goes through the dispatcher.
            _eventPublisher.GetEvent<Events.StatusInformationChanged>()
                .Sample(TimeSpan.FromMilliseconds(50))
                .Subscribe(e =>
                    {
                        StatusInfo = _connectionManager.GetSynchronizationStatusInfo();
                        if (AddToSyncList(StatusInfo.CompletedElement, StatusInfo.Process))
                        {
                            // Reached only after the completed element was actually recorded; a
                            // null or extension-less element is left untouched on the manager.
                            _connectionManager.ResetCompletedStatusInfo();
                        }
                    });

            // The current status is read before subscribing; status events are not sampled, so
            // every change is applied.
            SynchronizationStatus = _connectionManager.CurrentSyncStatus;
            _eventPublisher.GetEvent<Events.SynchronizationStatusChanged>()
                .Subscribe(
                    e => { SynchronizationStatus = e.Status; }
                );

            DashboardCmd = new RelayCommand(OnShowDashboard);

            ExitCmd = new RelayCommand(OnExit);
            PropertiesCmd = new RelayCommand(OnShowProperties);
            AboutCmd = new RelayCommand(OnShowAbout);
            LogCmd = new RelayCommand(OnShowLog);
            SysLogCmd = new RelayCommand(OnShowSysLog);
            HelpCmd = new RelayCommand(OnShowHelp);
            ContactCmd = new RelayCommand(OnContact);
            WebsiteCmd = new RelayCommand(OnWebsite);
            InstallCmd = new RelayCommand(OnInstall);
            ImprintCmd = new RelayCommand(OnImprint);
            UpdateCmd = new RelayCommand(OnUpdate);
            UpgradeCmd = new RelayCommand(OnUpgrade);
            DevToolsCmd = new RelayCommand(OnShowDevTools);
            OpenWebclientCmd = new RelayCommand(OnOpenWebclient);
            DoubleClickItemCmd = new RelayCommand(OnDoubleClickItemShowExplorer);
            CloseCmd = new RelayCommand(OnClose);
        }

        /// <summary>
        /// Rebuilds the warning list from the global warnings, newest first, and stops at the first
        /// one older than WarningTimeout. It keeps only the newest warning of each type, up to
        /// three. Example: in reversed order with types A, B, A, C, D, it picks A, skips the second
        /// A, then picks B and C and stops. Because each pick is inserted at index 0, the list
        /// reads C, B, A.
        /// </summary>
        public void Refresh()
        {
            Warnings.Clear();
            int i = 0;
            foreach (Warning warn in Global.Warnings.Reverse())
            {
                if (DateTime.Now - warn.Timestamp > Global.WarningTimeout)
                {
                    break;
                }
                if (Warnings.FirstOrDefault(w => w.Warning.Type == warn.Type) == null)
                {
                    Warnings.Insert(0, new TrayWarning(warn));
                    i++;
                    if (i >= 3) break; // maximal 3 anzeigen
                }
            }

            OnChanged("HasErrors");
            OnChanged("ShowHeader");
            OnChanged("ShowHeaderSeparator");
            OnChanged("IsDevMode");
            // TimeSpanText is computed on read and has no change notification, so refreshing the
            // view is what makes the "ago" texts re-render.
            CollectionViewSource.GetDefaultView(SyncList).Refresh();
        }

        /// <summary>
        /// Returns false for a null name, a name without an extension, or one Path rejects.
        /// Otherwise it moves an entry with the same full path to the top with a new time, or adds
        /// a new entry there, and returns true. An existing entry keeps its original process value.
        /// </summary>
        public bool AddToSyncList(string filename, SyncProcess process)
        {
            bool bAdded = false;
            if (filename != null)
            {
                string file = string.Empty;
                try
                {
                    // HasExtension and GetFileName throw on invalid path characters; such a name
                    // is rejected rather than shown.
                    if (!Path.HasExtension(filename))
                        return false;
                    // Only the name part is shown; the full path is kept for matching and for
                    // Explorer.
                    file += Path.GetFileName(filename);
                }
                catch
                {
                    return false;
                }

                // Invoke is synchronous, so bAdded is set before the return below. The bound
                // collection is changed on the dispatcher thread because callers may be on another
                // thread.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    ListItem item = SyncList.FirstOrDefault(i => i.FullName == filename);
                    if (item != null)
                    {
                        SyncList.Remove(item);
                        item.TimeSynchronized = DateTime.Now;
                    }
                    else
                    {
                        item = new ListItem(file, DateTime.Now, filename, process);
                    }
                    SyncList.Insert(0, item);
                    // The 0 < test makes a non-positive cap mean unlimited. Only one item is
                    // inserted per call, so removing one keeps the count at the cap.
                    if (0 < MaxSyncListLength && MaxSyncListLength < SyncList.Count)
                    {
                        SyncList.RemoveAt(MaxSyncListLength);
                    }
                    bAdded = true;
                });
                return bAdded;
            }
            return false;
        }

        /// <summary>
        /// A null item is ignored. The removal runs on the dispatcher for the same reason as in
        /// AddToSyncList.
        /// </summary>
        public void RemoveFromSyncList(ListItem item)
        {
            if (item != null)
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    SyncList.Remove(item);
                });
            }
        }

        public ICommand PropertiesCmd { get; private set; }
        public ICommand UpdateCmd { get; private set; }
        public ICommand UpgradeCmd { get; private set; }
        public ICommand DashboardCmd { get; private set; }
        public ICommand AboutCmd { get; private set; }
        public ICommand LogCmd { get; private set; }
        public ICommand SysLogCmd { get; private set; }
        public ICommand HelpCmd { get; private set; }
        public ICommand ContactCmd { get; private set; }
        public ICommand WebsiteCmd { get; private set; }
        public ICommand InstallCmd { get; private set; }
        public ICommand ImprintCmd { get; private set; }
        public ICommand ExitCmd { get; private set; }
        public ICommand OpenWebclientCmd { get; private set; }
        public ICommand DoubleClickItemCmd { get; private set; }
        public ICommand CloseCmd { get; private set; }
        public ICommand DevToolsCmd { get; private set; }

        private void OnShowAbout(object par)
        {
            AboutWndw about = new AboutWndw();
            about.ShowDialog();
        }

        private void OnShowLog(object par)
        {
            // Opening the log marks every unhandled warning as handled.
            foreach (Warning warn in from w in Global.Warnings
                                     where !w.Handled
                                     select w)
            {
                warn.Handled = true;
            }
            Views.UserLog view = new Views.UserLog();
            // An exact type check, so the log scrolls to a warning only when the command came from
            // a tray warning entry. ShowDialog then blocks until the log closes.
            if (par != null && par.GetType() == typeof(TrayWarning))
            {
                view.ScrollToWarning((par as TrayWarning).Warning);
            }
            view.ShowDialog();
        }

        private void OnShowSysLog(object par)
        {
            // Hands the log path to the shell, which opens it with the associated program.
            Process.Start(Log.LogPath);
        }

        private void OnShowHelp(object par)
        {
            Process.Start("https://www.clouddrive.example/faq");
        }

        private void OnContact(object par)
        {
            Process.Start("https://www.clouddrive.example/kontakt");
        }

        private void OnWebsite(object par)
        {
            Process.Start("https://www.clouddrive.example");
        }

        private void OnInstall(object par)
        {
            Process.Start("https://www.clouddrive.example/download");
        }

        private void OnImprint(object par)
        {
            Process.Start("https://www.clouddrive.example/impressum");
        }

        private void OnOpenWebclient(object par)
        {
            Process.Start("https://storage.clouddrive.example/webclient");
        }

        private void OnUpdate(object par)
        {
            Global.Updater.CheckForUpdates(false);
        }

        private void OnUpgrade(object par)
        {
            Process.Start("https://storage.clouddrive.example/webclient/?response_type=token&client_id=web_client&state=open%253Dupgrade%2526max_users%253D5%2526max_quota%253D100%2526plan_id%253D0&plan_id=0");
        }

        private void OnShowDashboard(object obj)
        {
            Global.MainDM.OnShowDashboard(null);
        }

        private void OnShowProperties(object obj)
        {
            Views.AdvancedOptions adv = new Views.AdvancedOptions(_connectionManager, FileSystemService);
            // WPF throws if Owner is set to a window that has never been shown, so the dialog is
            // left unowned in that case.
            if (_mainWindow.IsLoaded)
            {
                adv.Owner = _mainWindow;
            }
            adv.ShowDialog();
        }

        private void OnShowDevTools(object obj)
        {
            Views.DeveloperView devView = new Views.DeveloperView();
            // Non-modal, unlike the other dialogs, so the tray popup stays usable.
            devView.Show();
        }

        private void OnExit(object obj)
        {
            // The close event is raised before the exit event, and handlers run synchronously, so
            // the popup is closed before exit handling starts.
            if (ClosePopupNeeded != null)
            {
                ClosePopupNeeded(this, null);
            }
            if (ExitClicked != null)
            {
                ExitClicked(this, null);
            }
        }

        public void OnClose(object obj)
        {
            if (ClosePopupNeeded != null)
            {
                ClosePopupNeeded(this, null);
            }
        }

        /// <summary>
        /// Expects the double-clicked ListBoxItem, whose Content is a ListItem. Any other parameter
        /// does nothing.
        /// </summary>
        private void OnDoubleClickItemShowExplorer(object par)
        {
            if (par != null)
            {
                System.Windows.Controls.ListBoxItem listboxItem = par as System.Windows.Controls.ListBoxItem;
                if (listboxItem != null)
                {
                    ListItem item = listboxItem.Content as ListItem;
                    if (item != null)
                    {
                        if (System.IO.File.Exists(item.FullName))
                        {
                            // Quoting the path keeps names with spaces or commas as a single
                            // argument for Explorer's select switch.
                            string argument = "/select, \"" + item.FullName + "\"";
                            System.Diagnostics.Process.Start("explorer.exe", argument);
                        }
                        else
                        {
                            // A file that no longer exists is dropped from the list instead of
                            // opening Explorer.
                            RemoveFromSyncList(item);
                        }
                    }
                }
            }
        }


        public event EventHandler ExitClicked;
        public event EventHandler ClosePopupNeeded;

        /// <summary>
        /// Wraps a warning for display. Image and Text are recomputed on every read.
        /// </summary>
        public class TrayWarning : ViewModelBase
        {
            public Warning Warning { get; set; }

            public BitmapImage Image
            {
                get
                {
                    return WarningTools.GetImage(Warning);
                }
            }

            public string Text
            {
                get
                {
                    string text = WarningTools.GetLocalizedDescription(Warning);
                    if (Warning.ErrorCode.HasValue)
                    {
                        // Example: description "X" with error code 5 gives "X", a line break, then
                        // the localized error-code label, ": 5".
                        text += "\n" + Strings.ErrorCode + ": " + Warning.ErrorCode;
                    }
                    return text;
                }
            }

            public TrayWarning(Warning warning)
            {
                Warning = warning;
            }
        }
    }

    public class ListItem
    {
        public string FileName { get; set; }

        /// <summary>
        /// Builds a coarse "ago" text. With any whole days it shows only days, such as "3 d".
        /// Otherwise it shows hours and minutes when nonzero, and seconds only when hours are zero:
        /// 1h 5m 30s gives "1 h 5 m ", 2m 7s gives "2 m 7 s". A null or future time yields an empty
        /// string.
        /// </summary>
        public string TimeSpanText
        {
            get
            {
                if (TimeSynchronized.HasValue)
                {
                    string value = string.Empty;
                    DateTime timeSync = TimeSynchronized.Value;
                    DateTime now = DateTime.Now;
                    TimeSpan ts = now.Subtract(timeSync);
                    if (ts >= TimeSpan.Zero)
                    {
                        if (0 < ts.Days)
                        {
                            value += ts.Days.ToString() + " d";
                        }

                        if (ts.Days == 0 && 0 < ts.Hours)
                        {
                            value += ts.Hours.ToString() + " h ";
                        }

                        if (ts.Days == 0 && 0 < ts.Minutes)
                        {
                            value += ts.Minutes.ToString() + " m ";
                        }

                        // For a non-negative span seconds are never negative, so without hours the
                        // seconds always show, even "0 s".
                        if (ts.Days == 0 && ts.Hours == 0 && 0 <= ts.Seconds)
                        {
                            value += ts.Seconds.ToString() + " s";
                        }

                        return String.Format(Strings.Sync_FormatText, value);
                    }
                }
                return String.Empty;
            }
        }

        public DateTime? TimeSynchronized { get; set; }

        public string FullName { get; set; }

        public SyncProcess Process { get; set; }

        public ListItem(string name, DateTime? time, string fullname, SyncProcess process)
        {
            FileName = name;
            TimeSynchronized = time;
            FullName = fullname;
            Process = process;
        }
    }
}
