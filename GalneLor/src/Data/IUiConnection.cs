using System;
using System.Threading;
using System.Threading.Tasks;
using GalneLor.Common.Synchronization;
using GalneLor.Offline;

namespace GalneLor.Data
{
    /// <summary>
    /// One account as the views and the connection manager use it (implemented by UiConnection).
    /// </summary>
    public interface IUiConnection
    {
        string Key { get; set; }
        string Name { get; set; }
        string Login { get; set; }
        string Password { get; set; }
        string Drive { get; set; }
        Connection CacheConnection { get; set; }

        bool AutoconnectSync { get; set; }
        bool AutoconnectDAM { get; set; }
        int SynchronizationUpload { get; set; }
        int SynchronizationDownload { get; set; }
        ConflictSolvingMode AutoConflictSolving { get; set; }
        bool ShowDeleteConfirmation { get; set; }
        bool UseProxy { get; set; }
        string ProxyServer { get; set; }
        int ProxyPort { get; set; }
        string ProxyLogin { get; set; }
        string ProxyPassword { get; set; }

        bool IsLoggedIn { get; set; }
        bool IsBlocked { get; set; }
        bool IsCacheConnected { get; }
        bool IsOneConnected { get; }
        bool IsExpanded { get; set; }
        SemaphoreSlim Locker { get; }
        IOfflineManager OfflineManager { get; }

        event EventHandler ConnectionStateChanged;

        bool CheckLogin(bool withMessage = true);
        Task LoginAsync(bool startExplorer);
        Task LogoutAsync();
        Task RunAutoconnect(bool startExplorer);
        Task CheckStopSynchronization();
        Task CheckStopAll();
        void CheckShutdownSynchronization();
        void CheckShutdownDAM();
        void SetOfflineRoot(string value);
        Task SwitchSynchronizationAsync(bool userFeedback = false, bool checkLogin = false);
        Task SwitchDAMAsync(bool startExplorer, bool checkLogin = true);
        bool DoesSyncExist();
        bool DeleteAll();
        bool Rename(string newName);
        Task ShowMapping();
        void ShowOptionsWindow();
    }
}
