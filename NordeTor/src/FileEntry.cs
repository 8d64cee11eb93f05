namespace NordeTor
{
    /// <summary>
    /// One open file object of the drive: the driver's key, and the listing in progress on it
    /// (its search pattern and the index of the next entry to return).
    /// </summary>
    public class FileEntry
    {
        public long lFileObject { get; set; }

        public string Pattern { get; set; }

        public int NextIndex { get; set; }

        public FileEntry(long lFileObject)
        {
            this.lFileObject = lFileObject;
        }
    }
}
