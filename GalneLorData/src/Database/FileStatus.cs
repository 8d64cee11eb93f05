using System;

namespace GalneLor.Data.Database
{
    /// <summary>
    /// Flags held in MetaData.Status. Where a name means the same as a MetaData constant, it has
    /// that constant's value, so the queries find the rows the engine marks.
    /// </summary>
    [Flags]
    public enum FileStatus : long
    {
        UPLOAD_PENDING = MetaData.UPLOADING,
        NOT_EXISTING = MetaData.NOTEXISTING,
        /// <summary>
        /// Set and cleared through MetaData.IsSynchronizeWithNextPull.
        /// </summary>
        DOW_FORCE_SYNC_FOLDER = MetaData.SYNCHRONIZE,
        MAPPED = 0x20,
        PLACEHOLDER = 0x40,
        FORCE_OFFLINE = 0x80
    }
}
