/*
 * Entity Framework entity for one tracked file or folder, stored as a row of the MetaData table.
 * Times are kept in the *Long properties as whole seconds since 1970-01-01. Wrapper properties
 * expose them as DateTime, converting with SecondsToTime and DateTimeToSeconds, so sub-second
 * parts are dropped. Status is a bit set read and written through the Is* flag properties, and
 * IsSynchronized combines those flags with the times. GetComEntry copies the record into a
 * ComEntry and fills missing values with zero or LastModified.
 */
using System;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;
using GalneLor.Common;

namespace GalneLor.Data.Database
{
    [Serializable]
    [EdmEntityType(NamespaceName = "DOWModel", Name = "MetaData")]
    [DataContract(IsReference = true)]
    public class MetaData : EntityObject
    {
        #region Convenience methods

        /// <summary>
        /// Bit flags stored in Status, and several can be set at once. SYNCHRONIZE is MOVING,
        /// UPLOADING and RECREATED together, which is 0x16.
        /// </summary>
        public const uint DELETED = 0x1,
            UPLOADING = 0x2,
            MOVING = 0x4,
            NOTEXISTING = 0x8,
            RECREATED = 0x10,
            SYNCHRONIZE = MOVING | UPLOADING | RECREATED;

        /// <summary>
        /// DowId and FileSize default to 0 when missing. changeDate prefers the remote sync time,
        /// and lastWriteTime prefers the stored write time; both fall back to LastModified.
        /// Example: with LastSynchronizationRemote null and LastModified 12:00:00, changeDate is
        /// 12:00:00.
        /// </summary>
        public ComEntry GetComEntry()
        {
            // The second argument is the negation of IsFolder: true for files, false for folders.
            var entry = new ComEntry(PathString, !IsFolder)
            {
                id = DowId ?? 0,
                fileSize = FileSize ?? 0,
                changeDate = LastSynchronizationRemote ?? LastModified,
                lastWriteTime = LastWriteTime ?? LastModified
            };
            return entry;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// A round trip loses sub-second precision: setting 10:00:00.750 and reading it back gives
        /// 10:00:00.
        /// </summary>
        public DateTime LastModified
        {
            get { return SecondsToTime(LastModifiedLong); }
            set { LastModifiedLong = DateTimeToSeconds(value); }
        }

        /// <summary>
        /// Null maps to a null column value in both directions; other values convert like
        /// LastModified. LastSynchronizationLocal and LastWriteTime follow the same pattern.
        /// </summary>
        public DateTime? LastSynchronizationRemote
        {
            get
            {
                if (LastSynchronizationRemoteLong != null)
                    return SecondsToTime((long)LastSynchronizationRemoteLong);
                return null;
            }
            set
            {
                if (value == null)
                    LastSynchronizationRemoteLong = null;
                else
                    LastSynchronizationRemoteLong = DateTimeToSeconds((DateTime)value);
            }
        }

        public DateTime? LastSynchronizationLocal
        {
            get
            {
                if (LastSynchronizationLocalLong != null)
                    return SecondsToTime((long)LastSynchronizationLocalLong);
                return null;
            }
            set
            {
                if (value == null)
                    LastSynchronizationLocalLong = null;
                else
                    LastSynchronizationLocalLong = DateTimeToSeconds((DateTime)value);
            }
        }

        public DateTime? LastWriteTime
        {
            get
            {
                if (LastWriteTimeLong != null)
                    return SecondsToTime((long)LastWriteTimeLong);
                return null;
            }
            set
            {
                if (value == null)
                    LastWriteTimeLong = null;
                else
                    LastWriteTimeLong = DateTimeToSeconds((DateTime)value);
            }
        }

        /// <summary>
        /// The lifted comparison is false when LastSynchronizationLocal is null, so a record never
        /// synced locally counts as synchronized unless it is deleted or uploading. Example:
        /// LastModified 10:00:05 with LastSynchronizationLocal 10:00:00 gives false; equal times
        /// give true.
        /// </summary>
        public bool IsSynchronized =>
            !(IsDeleted || IsUploading || LastModified > LastSynchronizationLocal);

        #endregion

        #region Static methods

        /// <summary>
        /// Lowercases only the first character, so "C:\Docs" becomes "c:\Docs". If that character
        /// is already lower case, the same string is returned. ToLower uses the current culture,
        /// and an empty path throws IndexOutOfRangeException.
        /// </summary>
        public static string ConvertPath(string path)
        {
            return path.ToLower()[0] == path[0]
                ? path
                : path.ToLower()[0] + path.Substring(1);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each flag property reads its own bit from Status and sets or clears only that bit,
        /// leaving the other flag bits as they are.
        /// </summary>
        public bool IsDeleted
        {
            get { return ((Status & DELETED) != 0); }
            set
            {
                Status = value == true
                    ? Status | DELETED
                    : Status & ~DELETED;
            }
        }

        public bool IsUploading
        {
            get { return ((Status & UPLOADING) != 0); }
            set
            {
                Status = value == true
                    ? Status | UPLOADING
                    : Status & ~UPLOADING;
            }
        }

        public bool IsMoving
        {
            get { return ((Status & MOVING) != 0); }
            set
            {
                Status = value == true
                    ? Status | MOVING
                    : Status & ~MOVING;
            }
        }

        public bool IsNotExisting
        {
            get { return ((Status & NOTEXISTING) != 0); }
            set
            {
                Status = value == true
                    ? Status | NOTEXISTING
                    : Status & ~NOTEXISTING;
            }
        }

        /// <summary>
        /// The getter is true when any of MOVING, UPLOADING or RECREATED is set. The setter sets or
        /// clears all three at once, so assigning false also clears IsUploading, IsMoving and
        /// IsRecreated. Example: Status 0x2 reads true, and after assigning false none of the 0x16
        /// bits remain.
        /// </summary>
        public bool IsSynchronizeWithNextPull
        {
            get { return ((Status & SYNCHRONIZE) != 0); }
            set
            {
                Status = value == true
                    ? Status | SYNCHRONIZE
                    : Status & ~SYNCHRONIZE;
            }
        }

        public bool IsRecreated
        {
            get { return ((Status & RECREATED) != 0); }
            set
            {
                Status = value == true
                    ? Status | RECREATED
                    : Status & ~RECREATED;
            }
        }

        #endregion

        /// <summary>
        /// Adds the seconds, as ticks, to 1970-01-01 and drops any sub-second ticks; the result has
        /// DateTimeKind.Unspecified. Example: 90 gives 1970-01-01 00:01:30, and a negative value
        /// gives a date before 1970.
        /// </summary>
        public DateTime SecondsToTime(long seconds)
        {
            var epoch = new DateTime(1970, 1, 1);
            var span = seconds*TimeSpan.TicksPerSecond;
            var d = new DateTime(epoch.Ticks + span);
            d = d.AddTicks(-(d.Ticks%TimeSpan.TicksPerSecond));
            return d;
        }

        /// <summary>
        /// Cuts sub-second ticks first, then divides the tick distance from 1970-01-01 by ticks per
        /// second. Kind is not checked, so local and UTC values with the same ticks give the same
        /// number. Example: 1970-01-02 00:00:00.400 gives 86400.
        /// </summary>
        private static long DateTimeToSeconds(DateTime date)
        {
            date = date.AddTicks(-(date.Ticks%TimeSpan.TicksPerSecond));
            return (date.Ticks - new DateTime(1970, 1, 1).Ticks)/
                   TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Prefixes the DowId when it is set: DowId 42 and path "a/b" give "42 a/b". Without a
        /// DowId, the result is just the path.
        /// </summary>
        public override string ToString()
        {
            var res = PathString;
            if (DowId != null)
                res = DowId + " " + res;
            return res;
        }

        /// <summary>
        ///     Create a new MetaData object.
        /// </summary>
        public static MetaData
            CreateMetaData(long id, string pathString, bool isFolder, bool isMappedFolder, long status,
                long lastModifiedLong)
        {
            // Sets only the columns that cannot be null. status is the raw flag value, so 0x1
            // marks the record deleted, and lastModifiedLong is seconds since 1970. The object
            // stays detached until it is added to a context.
            var metaData = new MetaData
            {
                Id = id,
                PathString = pathString,
                IsFolder = isFolder,
                IsMappedFolder = isMappedFolder,
                Status = status,
                LastModifiedLong = lastModifiedLong
            };
            return metaData;
        }

        #region Primitive Properties

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public long? FileSize
        {
            get { return _FileSize; }
            set
            {
                // Each primitive setter reports the change before and after assigning it. This is
                // how the Entity Framework change tracker learns which columns SaveChanges must
                // write.
                ReportPropertyChanging("FileSize");
                _FileSize = StructuralObject.SetValidValue(value, "FileSize");
                ReportPropertyChanged("FileSize");
            }
        }

        private long? _FileSize;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        [DataMember]
        public long Id
        {
            get { return _Id; }
            set
            {
                // Id is the entity key. Assigning its current value is skipped, so no change is
                // reported for it.
                if (_Id != value)
                {
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value, "Id");
                    ReportPropertyChanged("Id");
                }
            }
        }

        private long _Id;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public long? DowId
        {
            get { return _DowId; }
            set
            {
                ReportPropertyChanging("DowId");
                _DowId = StructuralObject.SetValidValue(value, "DowId");
                ReportPropertyChanged("DowId");
            }
        }

        private long? _DowId;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public string PathString
        {
            get { return _PathString; }
            set
            {
                ReportPropertyChanging("PathString");
                // SetValidValue with false rejects null, matching the NOT NULL PathString column.
                // OldPathString, HashValue and WDPathString pass true and accept null.
                _PathString = StructuralObject.SetValidValue(value, false, "PathString");
                ReportPropertyChanged("PathString");
            }
        }

        private string _PathString;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public string OldPathString
        {
            get { return _OldPathString; }
            set
            {
                ReportPropertyChanging("OldPathString");
                _OldPathString = StructuralObject.SetValidValue(value, true, "OldPathString");
                ReportPropertyChanged("OldPathString");
            }
        }

        private string _OldPathString;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public bool IsFolder
        {
            get { return _IsFolder; }
            set
            {
                ReportPropertyChanging("IsFolder");
                _IsFolder = StructuralObject.SetValidValue(value, "IsFolder");
                ReportPropertyChanged("IsFolder");
            }
        }

        private bool _IsFolder;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public bool IsMappedFolder
        {
            get { return _IsMappedFolder; }
            set
            {
                ReportPropertyChanging("IsMappedFolder");
                _IsMappedFolder = StructuralObject.SetValidValue(value, "IsMappedFolder");
                ReportPropertyChanged("IsMappedFolder");
            }
        }

        private bool _IsMappedFolder;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public string HashValue
        {
            get { return _HashValue; }
            set
            {
                ReportPropertyChanging("HashValue");
                _HashValue = StructuralObject.SetValidValue(value, true, "HashValue");
                ReportPropertyChanged("HashValue");
            }
        }

        private string _HashValue;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public long Status
        {
            get { return _Status; }
            set
            {
                ReportPropertyChanging("Status");
                // Writes made through the flag properties also pass through this setter, so they
                // are tracked like any other change.
                _Status = StructuralObject.SetValidValue(value, "Status");
                ReportPropertyChanged("Status");
            }
        }

        private long _Status;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public string WDPathString
        {
            get { return _WDPathString; }
            set
            {
                ReportPropertyChanging("WDPathString");
                _WDPathString = StructuralObject.SetValidValue(value, true, "WDPathString");
                ReportPropertyChanged("WDPathString");
            }
        }

        private string _WDPathString;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
        [DataMember]
        public long LastModifiedLong
        {
            // Seconds since 1970-01-01, the value behind LastModified. The other *Long properties
            // use the same unit and may be null.
            get { return _LastModifiedLong; }
            set
            {
                ReportPropertyChanging("LastModifiedLong");
                _LastModifiedLong = StructuralObject.SetValidValue(value, "LastModifiedLong");
                ReportPropertyChanged("LastModifiedLong");
            }
        }

        private long _LastModifiedLong;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public long? LastSynchronizationLocalLong
        {
            get { return _LastSynchronizationLocalLong; }
            set
            {
                ReportPropertyChanging("LastSynchronizationLocalLong");
                _LastSynchronizationLocalLong = StructuralObject.SetValidValue(value, "LastSynchronizationLocalLong");
                ReportPropertyChanged("LastSynchronizationLocalLong");
            }
        }

        private long? _LastSynchronizationLocalLong;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public long? LastSynchronizationRemoteLong
        {
            get { return _LastSynchronizationRemoteLong; }
            set
            {
                ReportPropertyChanging("LastSynchronizationRemoteLong");
                _LastSynchronizationRemoteLong = StructuralObject.SetValidValue(value, "LastSynchronizationRemoteLong");
                ReportPropertyChanged("LastSynchronizationRemoteLong");
            }
        }

        private long? _LastSynchronizationRemoteLong;

        /// <summary>
        ///     No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public long? LastWriteTimeLong
        {
            get { return _LastWriteTimeLong; }
            set
            {
                ReportPropertyChanging("LastWriteTimeLong");
                _LastWriteTimeLong = StructuralObject.SetValidValue(value, "LastWriteTimeLong");
                ReportPropertyChanged("LastWriteTimeLong");
            }
        }

        private long? _LastWriteTimeLong;

        #endregion
    }
}
