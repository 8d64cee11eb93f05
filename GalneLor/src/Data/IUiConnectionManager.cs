using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GalneLor.Common.Synchronization;

namespace GalneLor.Data
{
    /// <summary>
    /// The accounts of the client and their common synchronization status.
    /// </summary>
    public interface IUiConnectionManager
    {
        ObservableCollection<IUiConnection> Connections { get; }
        SynchronizationStatus CurrentSyncStatus { get; }

        void Start();
        void RefreshConnections();
        Task RunAutoconnect();
        StatusInformation GetSynchronizationStatusInfo();
        void ResetCompletedStatusInfo();
        bool IsConnectionNameExisting(string name);
        bool IsConnectionLoginExisting(string login);
        List<string> GetAvailableDrives(string current);
        Task DeleteConnection(IUiConnection connection);
        Task StopSynchronizations();
        void StopAll();
        void CheckFavorite();
        void CheckSymLink(IUiConnection connection);
    }
}
