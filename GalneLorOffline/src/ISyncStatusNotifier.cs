/*
 * Defines how synchronization progress is reported. A shared StatusInformation object is paired
 * with On methods that raise the matching change, move, synchronized and status events for
 * listeners.
 */
using GalneLor.Common.Synchronization;

namespace GalneLor.Offline
{
    public interface ISyncStatusNotifier
    {
        StatusInformation Status { get; }
        void OnElementChanged(string path);
        void OnElementMoved(string oldPath, string newPath);
        void OnElementSynchronized(string path);
        void OnStatusChanged();
        void ResetStatus(bool hasProgress);

        event SyncStatusNotifier.ChangeEventHandler ElementChanged;
        event SyncStatusNotifier.MoveEventHandler ElementMoved;
        event SyncStatusNotifier.ChangeEventHandler ElementSynchronized;
        event SyncStatusNotifier.StatusChangedEventHandler StatusChanged;         
    }
}
