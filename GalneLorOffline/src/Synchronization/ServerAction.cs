namespace GalneLor.Offline.Synchronization
{
    /// <summary>
    /// The operation chosen for an element, either sent to or taken from the server.
    /// </summary>
    public enum ServerAction
    {
        Push,

        PushMove,

        PushDelete,

        Pull,

        PullMove,

        PullDelete
    }
}
