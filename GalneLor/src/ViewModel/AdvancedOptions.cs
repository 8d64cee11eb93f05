/*
 * Backs the application-wide options dialog: autostart, proxy settings and the local
 * synchronization folder. The constructor wires the commands and loads values from AutostartHelper
 * and RegistryHelper, and each editable setter marks HasChanges. OK and Apply run
 * SaveAdvancedOptions, which writes the values back and copies the proxy settings onto every
 * connection of the connection manager. When the folder differs from the one last committed in
 * _originOfflinePath, it also relocates the synchronized content on a background thread. A
 * rejected folder or a failed relocation puts the old path back and raises a change so bound
 * controls show it again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Input;
using System.Windows;

namespace GalneLor.ViewModel
{
    using Common;
    using Common.Tools;
    using Data;
    using GalneLor.Logging;
    using GalneLor.Resources;
    using GalneLor.Tools;
    using GalneLor.Wrapper;
    using System.Windows.Forms;

    public class AdvancedOptions : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Used by the OfflinePath checks and by the relocation thread for existence, partition,
        /// copy and move operations.
        /// </summary>
        private IFileSystemService FileSystemService { get; set; }
        /// <summary>
        /// Source of the connections that receive the proxy settings and that are stopped, blocked
        /// and re-rooted during relocation.
        /// </summary>
        private IUiConnectionManager ConnectionManager { get; set; }
        private bool _isLoading = false;
        private bool _hasChanges = false;
        /// <summary>
        /// Folder last loaded or committed; SaveAdvancedOptions compares against it, and every
        /// revert restores _offlinePath from it.
        /// </summary>
        private string _originOfflinePath;
        /// <summary>
        /// Folder currently shown; it is assigned directly wherever the OfflinePath setter's checks
        /// must be bypassed, as on load and on revert.
        /// </summary>
        private string _offlinePath;
        private bool _useProxy = false;
        private string _proxyServer = "";
        /// <summary>
        /// Zero means no port; the ProxyPort getter shows it as an empty string.
        /// </summary>
        private int _proxyPort = 0;
        private string _proxyLogin = "";
        private string _proxyPassword = "";
        private bool _autostart;
        private bool _showDeleteConfirmation;
        private bool _isProxyExpanded;
        #endregion

        #region Properties

        public bool IsLoading { get { return _isLoading; } set { _isLoading = value; OnChanged("IsLoading"); } }

        public bool HasChanges
        {
            get { return _hasChanges; }
            set { _hasChanges = value; OnChanged("HasChanges"); }
        }

        public bool UseProxy
        {
            get { return _useProxy; }
            set { _useProxy = value; HasChanges = true; OnChanged("UseProxy"); }
        }

        public string ProxyServer
        {
            get { return _proxyServer; }
            set { _proxyServer = value; HasChanges = true; OnChanged("ProxyServer"); }
        }

        public string ProxyPort
        {
            get {
                if (_proxyPort == 0)
                    return "";
                else
                    return _proxyPort.ToString();
            }
            // Text that does not parse leaves the stored port unchanged but still raises the
            // change, so the box re-reads the last valid value: typing "80a" after 8080 shows 8080
            // again, while clearing the box stores 0. HasChanges is set in every case.
            set
            {
                int nValue = 0;

                if (string.IsNullOrEmpty(value))
                    _proxyPort = 0;
                else if (int.TryParse(value, out nValue))
                    _proxyPort = nValue;

                HasChanges = true;
                OnChanged("ProxyPort");
            }
        }

        public string ProxyLogin
        {
            get { return _proxyLogin; }
            set { _proxyLogin = value; HasChanges = true; OnChanged("ProxyLogin"); }
        }

        public string ProxyPassword
        {
            get { return _proxyPassword; }
            set { _proxyPassword = value; HasChanges = true; OnChanged("ProxyPassword"); }
        }

        public string OfflinePath
        {
            get { return _offlinePath; }
            set
            {
                try
                {
                    // A folder is accepted only if it exists, is writable and passes
                    // IsValidSynchronizationFolder; on rejection _offlinePath keeps its old value
                    // and ShowError raises the change so the text box falls back to it.
                    if (!FileSystemService.ExistsDirectory(value) || !FileSystemService.HasWriteAccess(value))
                    {
                        ShowError(Strings.FileDoesNotExist + "\n" + value);
                        return;
                    }
                    if (!FileSystemService.IsValidSynchronizationFolder(value))
                    {
                        ShowError(Strings.ErrorNoValidSynchronizationPath + "\n" + value);
                        return;
                    }
                }
                catch (Exception)
                {
                    // An exception from any of the checks is reported the same way as a missing
                    // folder.
                    ShowError(Strings.FileDoesNotExist + "\n" + value);
                    return;
                }

                _offlinePath = value;
                HasChanges = true;
                OnChanged("OfflinePath");
            }
        }

        public bool Autostart { get { return _autostart; } set { _autostart = value; HasChanges = true; OnChanged("Autostart"); } }

        public bool ShowDeleteConfirmation { get { return _showDeleteConfirmation; } set { _showDeleteConfirmation = value; HasChanges = true; OnChanged("ShowDeleteConfirmation"); } }

        public bool IsProxyExpanded { get { return _isProxyExpanded; } set { _isProxyExpanded = value; OnChanged("IsProxyExpanded"); } }

        #endregion

        /// <summary>
        /// The services are stored before LoadAdvancedOptions runs, since the load and later the
        /// relocation depend on them.
        /// </summary>
        public AdvancedOptions(IUiConnectionManager connectionManager, IFileSystemService fileSystemService)
        {
            ConnectionManager = connectionManager;
            FileSystemService = fileSystemService;
            Init();
            LoadAdvancedOptions();
        }

        #region Commands

        public ICommand BrowseOfflinePathCmd { get; private set; }
        public ICommand OkCmd { get; private set; }
        public ICommand ApplyCmd { get; private set; }
        public ICommand CancelCmd { get; private set; }

        #endregion

        #region Methods

        public void Init()
        {
            OkCmd = new RelayCommand(OnOk);
            ApplyCmd = new RelayCommand(OnApply);
            CancelCmd = new RelayCommand(OnCancel);

            BrowseOfflinePathCmd = new RelayCommand(OnBrowseOfflinePath);
        }

        public void SetPassword(string sender, RoutedEventArgs e)
        {
            ProxyPassword = sender;
        }

        private void ShowWarning(string msg)
        {
            // force Textbox to update
            OnChanged("OfflinePath");

            DOWMessageBox.ShowDialog(msg, Strings.Warning, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
        }

        private void ShowError(string msg)
        {
            // force Textbox to update
            OnChanged("OfflinePath");

            DOWMessageBox.ShowDialog(msg, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
        }

        private void LoadAdvancedOptions()
        {
            // Loading goes through the public setters, so each line marks HasChanges; the flag is
            // cleared again once everything is in place.
            Autostart = AutostartHelper.GetAutostart();
            UseProxy = RegistryHelper.SettingUseProxy;
            ProxyServer = RegistryHelper.SettingProxyServer;
            // The stored port is turned into text and parsed back by the ProxyPort setter, so a
            // stored 0 ends up shown as an empty box.
            ProxyPort = RegistryHelper.SettingProxyPort.ToString();
            ProxyLogin = RegistryHelper.SettingProxyLogin;
            ProxyPassword = RegistryHelper.SettingProxyPassword;
            // A stored folder is taken as is, without the existence and validity checks in the
            // OfflinePath setter.
            _offlinePath = RegistryHelper.SettingOfflinePath;
            if (OfflinePath == null)
            {
                // Set without the setter's checks: the default folder need not exist yet.
                _offlinePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DOW");
                // Needed so that the user starting this programm at first time will have an offline path set
                RegistryHelper.SettingOfflinePath = OfflinePath;
                // Needed because the field was set directly, so no setter raised the change.
                OnChanged("OfflinePath");
            }
            // Becomes the reference SaveAdvancedOptions compares against to decide whether a
            // relocation is needed.
            _originOfflinePath = OfflinePath;

            HasChanges = false;
        }

        private async Task SaveAdvancedOptions()
        {
            // Autostart and the proxy values are written to the registry and to the live
            // connections on every save, changed or not.
            AutostartHelper.SetAutostart(Autostart);

            RegistryHelper.SettingUseProxy = UseProxy;
            RegistryHelper.SettingProxyServer = ProxyServer;
            // The numeric field is written rather than the ProxyPort text, so an empty box saves
            // 0.
            RegistryHelper.SettingProxyPort = _proxyPort;
            RegistryHelper.SettingProxyLogin = ProxyLogin;
            RegistryHelper.SettingProxyPassword = ProxyPassword;

            foreach (var connection in ConnectionManager.Connections)
            {
                connection.UseProxy = UseProxy;
                connection.ProxyServer = ProxyServer;
                connection.ProxyPort = _proxyPort;
                connection.ProxyLogin = ProxyLogin;
                connection.ProxyPassword = ProxyPassword;
            }

            // String.Equals is an ordinal, case-sensitive comparison, so paths differing only in
            // letter case count as a change. MoveSynchronizedElements returns as soon as its
            // worker thread has started, so this await does not wait for the files and HasChanges
            // is cleared before they are moved.
            if (!_originOfflinePath.Equals(OfflinePath))
                await MoveSynchronizedElements();

            HasChanges = false;
        }

        private async Task MoveSynchronizedElements()
        {
            // Synchronization is stopped first; if any connection still reports its cache as
            // connected afterwards, the change is refused and the old folder restored before
            // anything is touched.
            await ConnectionManager.StopSynchronizations();

            foreach (var connection in ConnectionManager.Connections)
            {
                if(connection.IsCacheConnected)
                {
                    _offlinePath = _originOfflinePath;
                    OnChanged("OfflinePath");
                    DOWMessageBox.ShowDialog(Strings.ErrorMoveOfflinePath, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
                    return;
                }
            }

            // The rest runs on a separate thread; the connections stay blocked from its start to
            // its end, and both early returns inside it unblock them first.
            Thread MoveThread = new System.Threading.Thread(() =>
            {
            foreach (var connection in ConnectionManager.Connections)
                connection.IsBlocked = true;

            Thread.Sleep(500);

            Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "Setting synchronization path to " + OfflinePath);
            bool ErrorOccured = false;

            // Chooses between moving (same partition) and copying (different partitions); the same
            // flag controls the confirmation prompt, IsLoading and the final message.
            bool sameRoot = FileSystemService.AreOnSamePartition(_originOfflinePath, OfflinePath);

            // Any file or subfolder already in the new folder aborts the change, so content is
            // never merged into an existing folder.
            if (Directory.GetFileSystemEntries(_offlinePath).Length != 0)
            {
                DOWMessageBox.ShowDialog(Strings.FolderIsNotEmpty + Environment.NewLine + _offlinePath, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
                _offlinePath = _originOfflinePath;
                OnChanged("OfflinePath");
                foreach (var connection in ConnectionManager.Connections)
                    connection.IsBlocked = false;
                return;
            }

            if (!sameRoot)
            {
                //Warn user that file move might be slow
                var res = DOWMessageBox.ShowDialog(Strings.IsLoading_CopyingFiles_Hint, Strings.Title_Options, DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.None);
                // Answering No to the slow-copy warning keeps the old folder and leaves all
                // content in place.
                if (res == false)
                {
                    _offlinePath = _originOfflinePath;
                    OnChanged("OfflinePath");
                    foreach (var connection in ConnectionManager.Connections)
                        connection.IsBlocked = false;
                    return;
                }
            }

            // Both folders must exist for anything to be moved; if either does not, ErrorOccured
            // stays false and the new folder is still committed below without content being moved.
            if (FileSystemService.ExistsDirectory(_originOfflinePath) && FileSystemService.ExistsDirectory(OfflinePath))
            {
                if (_originOfflinePath.EndsWith("\\"))
                    _originOfflinePath = _originOfflinePath.Substring(0, _originOfflinePath.Length - 1);
                // The new folder is trimmed through the OfflinePath setter, so its checks run
                // again here.
                if (OfflinePath.EndsWith("\\"))
                    OfflinePath = OfflinePath.Substring(0, OfflinePath.Length - 1);

                // The busy indicator is shown only for a cross-partition copy.
                IsLoading = !sameRoot;
                Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "Moving elements in " + _originOfflinePath + " to " + OfflinePath);
                List<MovedElement> MovedElements = new List<MovedElement>();

                List<System.IO.FileSystemInfo> MovedInfos = FileSystemService.GetFileSystemInfos(_originOfflinePath);
                // Only the entries of the old root that GetGalneLorSyncElements returns are
                // carried over.
                foreach (var element in FileSystemService.GetGalneLorSyncElements(MovedInfos))
                {
                    // The TMP folder directly under the old root is deleted rather than carried
                    // over.
                    if (element.FullName.Equals(Path.Combine(_originOfflinePath, "TMP")))
                    {
                        FileSystemService.TryDelete(true, element.FullName);
                        continue;
                    }

                    string origin = element.FullName;
                    // Both roots were trimmed above, so the prefix swap lines up: with old root
                    // c:\old and new root d:\new, c:\old\a\b.txt becomes d:\new\a\b.txt.
                    string target = origin.Replace(_originOfflinePath, OfflinePath);

                    bool isFolder = FileSystemService.IsFolder(element);
                    int retryCount = 0;
                    bool success = false;

                    // Each element gets up to three attempts, half a second apart; the first
                    // element that fails all three stops the loop.
                    while (!success && retryCount < 3)
                    {
                        try
                        {
                            // Across partitions, files and folders are copied, so the originals
                            // stay in the old folder and nothing is recorded for rollback.
                            if (!sameRoot)
                            {
                                Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "OfflinePath changed: Copying " + origin + " to " + target + " due to cross platform");
                                if (isFolder)
                                    FileSystemService.CopyDirectory(origin, target, true);
                                else
                                    FileSystemService.CopyFile(origin, target);
                                success = true;
                            }
                            else
                            {
                                Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "OfflinePath changed: Moving " + origin + " to " + target);
                                FileSystemService.MoveSecure(isFolder, origin, target);
                                // Only same-partition moves are recorded, so a later failure can
                                // call Rollback on each of them.
                                MovedElements.Add(new MovedElement(origin, target, !isFolder));
                                success = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!sameRoot)
                                Log.WriteError(GalneLor.Data.Global.LOG_SOURCE, "OfflinePath changed: Error copying " + origin + ": " + ex.ToString());
                            else
                                Log.WriteError(GalneLor.Data.Global.LOG_SOURCE, "OfflinePath changed: Error moving " + origin + ": " + ex.ToString());
                            retryCount++;
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    if (!success)
                    {
                        ErrorOccured = true;
                        break;
                    }
                }

                IsLoading = false;

                if (ErrorOccured)
                {
                    foreach (var moved in MovedElements)
                        moved.Rollback(FileSystemService);
                }
            }

            // Committing trims a trailing backslash, stores the folder in the registry, re-roots
            // every connection and passes the folder to the service over IPC.
            if (!ErrorOccured)
            {
                string newPath = OfflinePath;
                if (newPath.EndsWith("\\"))
                    newPath = newPath.Substring(0, newPath.Length - 1);

                RegistryHelper.SettingOfflinePath = newPath;
                foreach (var connection in ConnectionManager.Connections)
                    connection.SetOfflineRoot(newPath);

                // Communicate new path to server
                ServiceIPC_Client.GetInstance().SetSynchronizationPath(OfflinePath);

                if (!sameRoot)
                {
                    // Runs before _originOfflinePath is reassigned, so the message names the old
                    // folder, which still holds the copied originals.
                    DOWMessageBox.ShowDialog(String.Format(Strings.CrossPartitionCopyComplete, _originOfflinePath), Strings.Information, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                }
                // Makes the new folder the reference for later saves.
                _originOfflinePath = OfflinePath;
            }
            else
            {
                _offlinePath = _originOfflinePath;
                OnChanged("OfflinePath");

                DOWMessageBox.ShowDialog(Strings.ErrorMoveOfflinePath, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
            }

            foreach (var connection in ConnectionManager.Connections)
                connection.IsBlocked = false;
            });

            MoveThread.Start();
        }

        #endregion

        #region Command Event Handlers

        public event EventHandler CloseEvent;

        /// <summary>
        /// Waits for the save before raising CloseEvent; with a changed folder, the relocation
        /// thread may still be running when the dialog closes.
        /// </summary>
        public async void OnOk(object obj)
        {
            await SaveAdvancedOptions();
            if (CloseEvent != null)
                CloseEvent(this, null);
        }

        public async void OnApply(object par)
        {
            await SaveAdvancedOptions();
        }

        /// <summary>
        /// Closes without saving; edited values are not written anywhere.
        /// </summary>
        public void OnCancel(object par)
        {
            if (CloseEvent != null)
                CloseEvent(this, null);
        }

        private void OnBrowseOfflinePath(object parameter)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // A cancelled dialog or an empty selection changes nothing.
            if (dlg.ShowDialog() == DialogResult.OK && !String.IsNullOrEmpty(dlg.SelectedPath))
            {
                var newPath = dlg.SelectedPath;
                // The first character, the drive letter of a local path, is lower-cased: D:\Sync
                // becomes d:\Sync. Picking the current folder again returns before the setter, so
                // no checks run and HasChanges is untouched.
                newPath = newPath.Substring(0, 1).ToLower() + newPath.Substring(1);
                if (String.Equals(OfflinePath, newPath))
                    return;

                OfflinePath = newPath;
            }
        }

        #endregion
    }
}
