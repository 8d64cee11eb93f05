/*
 * Backs the options dialog of a single connection. The constructor wires the commands and copies
 * the connection's autoconnect, upload, download, conflict-solving and delete-confirmation
 * settings into local fields. Setters mark HasChanges, and OK or Apply write all of them back to
 * the connection in one go. The reset command asks the user, then wipes the offline data on a
 * worker task under the connection's Locker.
 */
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Data;
using GalneLor.Resources;
using GalneLor.Wrapper;
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GalneLor.ViewModel
{
    public class Options : ViewModelBase
    {
        private Window window;
        private IUiConnection _uiConnection;

        private Boolean _hasChanges = false;
        public Boolean HasChanges
        {
            get
            {
                return _hasChanges;
            }
            set
            {
                _hasChanges = value;
                OnChanged("HasChanges");
            }
        }

        private bool _isResettingCache = false;
        public bool IsResettingCache
        {
            get
            {
                return _isResettingCache;
            }

            set
            {
                _isResettingCache = value;
                OnChanged("IsResettingCache");
            }
        }

        private Boolean _autoconnectDAM;
        public Boolean AutoconnectDAM
        {
            get
            {
                return _autoconnectDAM;
            }
            set
            {
                _autoconnectDAM = value;
                HasChanges = true;
                OnChanged("AutoconnectDAM");
            }
        }

        private Boolean _autoconnectSync;
        public Boolean AutoconnectSync
        {
            get
            {
                return _autoconnectSync;
            }
            set
            {
                _autoconnectSync = value;
                HasChanges = true;
                OnChanged("AutoconnectSync");
            }
        }

        private bool _showDeleteConfirmation;
        public bool ShowDeleteConfirmation
        {
            get
            {
                return _showDeleteConfirmation;
            }
            set
            {
                _showDeleteConfirmation = value;
                HasChanges = true;
                OnChanged("ShowDeleteConfirmation");
            }
        }

        public IUiConnection UiConnection { get { return _uiConnection; } }

        private int _syncUpload = 0;
        public int SyncUpload
        {
            get
            {
                return _syncUpload;
            }
            // Only even values are stored; an odd one is dropped, but the change is still raised
            // so the control re-reads the kept value. With 2 stored, setting 3 leaves 2, while 4
            // or -4 is accepted.
            set
            {
                if (value % 2 == 0)
                {
                    _syncUpload = value;
                    HasChanges = true;
                }
                OnChanged("SyncUpload");
            }
        }

        private int _syncDownload = 0;
        public int SyncDownload
        {
            get
            {
                return _syncDownload;
            }
            // Same even-only rule as SyncUpload.
            set
            {
                if (value % 2 == 0)
                {
                    _syncDownload = value;
                    HasChanges = true;
                }
                OnChanged("SyncDownload");
            }
        }

        private ConflictSolvingMode _selectedConflictSolvingMode;
        public ConflictSolvingMode SelectedConflictSolvingMode
        {
            get
            {
                return _selectedConflictSolvingMode;
            }
            set
            {
                _selectedConflictSolvingMode = value;
                HasChanges = true;
                OnChanged("SelectedConflictSolvingMode");
            }
        }

        /// <summary>
        /// A new collection with the three modes is built on every read.
        /// </summary>
        public ObservableCollection<ConflictSolvingMode> AvailableConflictSolvingModes
        {
            get
            {
                return new ObservableCollection<ConflictSolvingMode>
                {
                    ConflictSolvingMode.Manual,
                    ConflictSolvingMode.Server,
                    ConflictSolvingMode.Client
                };
            }
        }

        /// <summary>
        /// The connection must be stored before LoadOptions reads from it; UiConnection is
        /// announced afterwards so bindings to the connection itself pick it up.
        /// </summary>
        public Options(Window window, IUiConnection uiConnection)
        {
            this.window = window;
            _uiConnection = uiConnection;
            Init();
            LoadOptions();
            OnChanged("UiConnection");
        }

        public void Init()
        {
            OkCmd = new RelayCommand(OnOk);
            ApplyCmd = new RelayCommand(OnApply);
            CancelCmd = new RelayCommand(OnCancel);
            ResetOfflineCmd = new RelayCommand(OnResetOfflineCmd);
            SelectSyncFoldersCmd = new RelayCommand(OnSelectSyncFolders);
        }

        private void LoadOptions()
        {
            AutoconnectDAM = UiConnection.AutoconnectDAM;
            AutoconnectSync = UiConnection.AutoconnectSync;
            SyncUpload = UiConnection.SynchronizationUpload;
            SyncDownload = UiConnection.SynchronizationDownload;
            SelectedConflictSolvingMode = UiConnection.AutoConflictSolving;
            ShowDeleteConfirmation = UiConnection.ShowDeleteConfirmation;
            // The setters above mark HasChanges while loading, so it is cleared here to open the
            // dialog unchanged.
            HasChanges = false;
        }

        /// <summary>
        /// Writes every value, changed or not, then clears HasChanges.
        /// </summary>
        private void SaveOptions()
        {
            UiConnection.AutoconnectDAM = AutoconnectDAM;
            UiConnection.AutoconnectSync = AutoconnectSync;
            UiConnection.SynchronizationUpload = SyncUpload;
            UiConnection.SynchronizationDownload = SyncDownload;
            UiConnection.AutoConflictSolving = SelectedConflictSolvingMode;
            UiConnection.ShowDeleteConfirmation = ShowDeleteConfirmation;
            HasChanges = false;
        }

        /// <summary>
        /// Nothing happens unless the user answers Yes; the work then runs on a thread-pool task,
        /// so the command returns at once.
        /// </summary>
        public void OnResetOfflineCmd(object obj)
        {
            if (DOWMessageBox.ShowDialog(GalneLor.Resources.Strings.ResourceManager.GetString("ResetOfflineQuestion"), Strings.Title, DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.None) == true)
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // Waiting on the connection's Locker keeps the reset from overlapping other
                    // work that takes the same lock.
                    await UiConnection.Locker.WaitAsync();

                    try
                    {
                        // The connection stays blocked and IsResettingCache stays set for the
                        // whole reset; the finally block undoes both and releases the lock even
                        // when a step throws.
                        UiConnection.IsBlocked = true;
                        IsResettingCache = true;

                        // The connection state is captured before synchronization is switched off,
                        // because the call after DeleteAll depends on it.
                        bool connected = UiConnection.IsCacheConnected;
                        if (connected)
                            await UiConnection.SwitchSynchronizationAsync(false, false);

                        // DeleteAll runs in every case; the second SwitchSynchronizationAsync call
                        // happens only when it returns true and the cache had been connected.
                        if (UiConnection.DeleteAll() && connected)
                            await UiConnection.SwitchSynchronizationAsync(false, false);
                    }
                    finally
                    {
                        IsResettingCache = false;
                        UiConnection.IsBlocked = false;
                        UiConnection.Locker.Release();
                    }
                });
            }
        }

        #region Commands

        public ICommand ResetOfflineCmd { get; private set; }
        public ICommand OkCmd { get; private set; }
        public ICommand ApplyCmd { get; private set; }
        public ICommand CancelCmd { get; private set; }
        public ICommand SelectSyncFoldersCmd { get; private set; }

        #endregion

        #region Command Event Handlers

        public event EventHandler CloseEvent;

        /// <summary>
        /// Saves synchronously, then raises CloseEvent with null event args.
        /// </summary>
        public void OnOk(object obj)
        {
            SaveOptions();
            if (CloseEvent != null)
                CloseEvent(this, null);
        }

        public void OnApply(object par)
        {
            SaveOptions();
        }

        /// <summary>
        /// Closes without writing anything back to the connection.
        /// </summary>
        public void OnCancel(object par)
        {
            if (CloseEvent != null)
                CloseEvent(this, null);
        }

        private void OnSelectSyncFolders(object par)
        {
            UiConnection.ShowMapping();
        }

        #endregion
    }
}
