namespace GalneLor.Common.ServerData
{
    /// <summary>
    /// Space information of DoW v3
    /// </summary>
    public class QuotaInfo
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public QuotaInfo()
        {

        }

        /// <summary>
        /// Constructor with space information
        /// </summary>
        /// <param name="bytesAvailable">Free space in bytes</param>
        /// <param name="bytesUsed">Used space in bytes</param>
        public QuotaInfo(long bytesAvailable, long bytesUsed)
        {
            this.BytesAvailable = bytesAvailable;
            this.BytesUsed = bytesUsed;
        }

        /// <summary>
        /// Used space in bytes
        /// </summary>
        public long BytesUsed { get; set; }

        /// <summary>
        /// Free space in bytes
        /// </summary>
        public long BytesAvailable { get; set; }

        /// <summary>
        /// Total space in bytes
        /// </summary>
        public long TotalBytes
        {
            // This value is derived, not stored; with 5,000 bytes used and 15,000 available it
            // reports 20,000.
            get { return BytesUsed + BytesAvailable; }
        }
    }
}
