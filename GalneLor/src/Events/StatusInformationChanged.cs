/*
 * Event object wrapping a StatusInformation; EventPublisher keys its subjects by this class's
 * type.
 */
using GalneLor.Common.Synchronization;

namespace GalneLor.Events
{
    public class StatusInformationChanged
    {
        public StatusInformationChanged(StatusInformation information)
        {
            StatusInformation = information;
        }

        public StatusInformation StatusInformation { get; set; }
    }
}
