/*
 * Lists the kinds of queued metadata events, numbered explicitly from 1 to 5.
 */
namespace GalneLor.Offline.MetaDataEvent
{
    public enum MetaDataEventType
    {
        Create = 1,
        Move = 2,
        Change = 3,
        Delete = 4,
        Synch = 5
    }
}
