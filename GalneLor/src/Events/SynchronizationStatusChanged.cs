/*
 * Event object carrying a new SynchronizationStatus, delivered to subscribers by its type through
 * EventPublisher.
 */
using GalneLor.Data;

namespace GalneLor.Events
{
    public class SynchronizationStatusChanged
    {
        public SynchronizationStatusChanged(SynchronizationStatus newStatus)
        {
            Status = newStatus;
        }

        public SynchronizationStatus Status { get; set; }
    }
}
