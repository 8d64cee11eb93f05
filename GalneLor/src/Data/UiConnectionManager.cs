using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using GalneLor.Common;
using GalneLor.Common.Synchronization;
using GalneLor.Common.Tools;
using GalneLor.Events;
using GalneLor.Logging;
using GalneLor.Tools;

namespace GalneLor.Data
{
    /// <summary>
    /// Makes the UiConnection of an account from its registry key.
    /// </summary>
    public class UiConnectionFactory
    {
        public virtual IUiConnection Create(string key)
        {
            var connection = new UiConnection(key);
            // The start-up synchronization shows its progress until it completes.
            connection.StartUpSyncStarted += (s, e) => Application.Current?.Dispatcher.Invoke(() => connection.ShowSyncProgress());
            connection.StartUpSyncCompleted += (s, e) => Application.Current?.Dispatcher.Invoke(() => connection.SyncStateWindow?.Close());
            return connection;
        }
    }

    /// <summary>
    /// The accounts kept under the registry's Connections key, and their synchronization as one
    /// status for the tray. The accounts are loaded by Start, not by the constructor, because a
    /// UiConnection resolves this manager when it is made.
    /// </summary>
    public class UiConnectionManager : IUiConnectionManager
    {
        private readonly IFileSystemService _fileSystemService;
        private readonly UiConnectionFactory _factory;
        private readonly EventPublisher _eventPublisher;
        private SynchronizationStatus _lastStatus = SynchronizationStatus.NORMAL;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateSymbolicLink(string symlinkFileName, string targetFileName, int flags);

        public UiConnectionManager(IFileSystemService fileSystemService, UiConnectionFactory factory, EventPublisher eventPublisher)
        {
            _fileSystemService = fileSystemService;
            _factory = factory;
            _eventPublisher = eventPublisher;
            Connections = new ObservableCollection<IUiConnection>();
        }

        public ObservableCollection<IUiConnection> Connections { get; private set; }

        /// <summary>
        /// Synchronizing while an account's synchronization runs, Synchronized while one is
        /// connected, NORMAL otherwise.
        /// </summary>
        public SynchronizationStatus CurrentSyncStatus
        {
            get
            {
                var connected = Connections.Where(c => c.IsCacheConnected).ToList();
                if (connected.Count == 0)
                    return SynchronizationStatus.NORMAL;
                if (connected.Any(c => c.OfflineManager?.StatusInfo != null && c.OfflineManager.StatusInfo.IsRunning))
                    return SynchronizationStatus.Synchronizing;
                return SynchronizationStatus.Synchronized;
            }
        }

        public void Start()
        {
            _eventPublisher.GetEvent<StatusInformationChanged>().Subscribe(e => PublishStatus());
            RefreshConnections();
        }

        /// <summary>
        /// Loads the accounts added to the registry since the last call and drops those removed.
        /// </summary>
        public void RefreshConnections()
        {
            List<string> keys = ConnectionRegistryHelper.GetConnections();
            foreach (IUiConnection gone in Connections.Where(c => !keys.Contains(c.Key)).ToList())
                Connections.Remove(gone);
            foreach (string key in keys.Where(k => Connections.All(c => c.Key != k)))
            {
                IUiConnection connection = _factory.Create(key);
                connection.ConnectionStateChanged += (s, e) => PublishStatus();
                Connections.Add(connection);
            }
        }

        public async Task RunAutoconnect()
        {
            foreach (IUiConnection connection in Connections.ToList())
                await connection.RunAutoconnect(false);
        }

        /// <summary>
        /// The status of the account whose synchronization runs, else of the first connected one.
        /// </summary>
        public StatusInformation GetSynchronizationStatusInfo()
        {
            var infos = Connections.Where(c => c.IsCacheConnected && c.OfflineManager?.StatusInfo != null).Select(c => c.OfflineManager.StatusInfo).ToList();
            return infos.FirstOrDefault(i => i.IsRunning) ?? infos.FirstOrDefault() ?? new StatusInformation();
        }

        /// <summary>
        /// Forgets the last completed element of every account, once the tray has shown it.
        /// </summary>
        public void ResetCompletedStatusInfo()
        {
            foreach (IUiConnection connection in Connections)
            {
                if (connection.OfflineManager?.StatusInfo != null)
                    connection.OfflineManager.StatusInfo.CompletedElement = null;
            }
        }

        public bool IsConnectionNameExisting(string name)
        {
            return Connections.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsConnectionLoginExisting(string login)
        {
            return Connections.Any(c => string.Equals(c.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The drives ("E:\") whose letter neither the system nor another account uses, with the
        /// account's own (current) drive.
        /// </summary>
        public List<string> GetAvailableDrives(string current)
        {
            var used = Connections.Select(c => c.Drive?.Substring(0, 1).ToUpperInvariant()).ToList();
            var drives = new List<string>();
            for (char letter = 'D'; letter <= 'Z'; letter++)
            {
                string drive = letter + ":\\";
                if (drive.Equals(current, StringComparison.OrdinalIgnoreCase)
                    || (!used.Contains(letter.ToString()) && !_fileSystemService.IsDriveExisting(letter + ":")))
                {
                    drives.Add(drive);
                }
            }
            return drives;
        }

        /// <summary>
        /// Stops the account, removes its synchronized data and its registry key.
        /// </summary>
        public async Task DeleteConnection(IUiConnection connection)
        {
            await connection.CheckStopAll();
            if (connection.DoesSyncExist())
                connection.DeleteAll();
            ConnectionRegistryHelper.DeleteKey(connection);
            Connections.Remove(connection);
            PublishStatus();
        }

        public async Task StopSynchronizations()
        {
            foreach (IUiConnection connection in Connections.ToList())
                await connection.CheckStopSynchronization();
        }

        /// <summary>
        /// Stops drives and synchronizations on this thread, so all are stopped on return.
        /// </summary>
        public void StopAll()
        {
            foreach (IUiConnection connection in Connections.ToList())
            {
                connection.CheckShutdownDAM();
                connection.CheckShutdownSynchronization();
            }
        }

        /// <summary>
        /// The favorite in the user's Links folder points at the synchronization folder.
        /// </summary>
        public void CheckFavorite()
        {
            FavoriteCreator.CreateDOWFavorite(RegistryHelper.GetSynchronizationPath());
        }

        /// <summary>
        /// Where the registry names a symbolic link to the synchronization folder (SymbolicLink),
        /// a missing link is made again.
        /// </summary>
        public void CheckSymLink(IUiConnection connection)
        {
            string link = RegistryHelper.GetValue(DOWRegistryKeys.SymbolicLink) as string;
            if (string.IsNullOrEmpty(link) || _fileSystemService.ExistsDirectory(link))
                return;
            if (!CreateSymbolicLink(link, RegistryHelper.GetSynchronizationPath(), 1))
                Log.WriteError(Global.LOG_SOURCE, "Could not create the link " + link + ": error " + Marshal.GetLastWin32Error());
        }

        private void PublishStatus()
        {
            SynchronizationStatus status = CurrentSyncStatus;
            if (status == _lastStatus)
                return;
            _lastStatus = status;
            _eventPublisher.Publish(new SynchronizationStatusChanged(status));
        }
    }
}
