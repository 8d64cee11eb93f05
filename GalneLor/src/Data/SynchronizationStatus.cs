namespace GalneLor.Data
{
    /// <summary>
    /// The accounts' synchronization as the tray shows it.
    /// </summary>
    public enum SynchronizationStatus
    {
        Synchronized,
        Synchronizing,
        NORMAL
    }

    /// <summary>
    /// Production, or Developer where the registry's DeveloperMode says "DEV".
    /// </summary>
    public enum DeveloperMode
    {
        Production,
        Developer
    }
}
