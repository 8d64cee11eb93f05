namespace GalneLor.Common.Messages
{
    /// <summary>
    /// connection messages
    /// </summary>
    public enum ConnectionMessage
    {
        /// <summary>
        /// Only one member; values get added at the end so that stored numbers stay valid.
        /// </summary>
        UPLOAD_FAILED
    }
}
