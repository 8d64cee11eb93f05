using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace GalneLor.Common.Tools
{
    /// <summary>
    /// Interface for a class that masks the System.IO.File, System.IO.Directory,
    /// and System.IO.DriveInfo.
    /// Quite naturally, this enables testability of any class, because we can then
    /// mock away the file system in a test class.
    /// <para>
    /// This SPECIFICALLY EXCLUDES the FileInfo, DirectoryInfo methods and members,
    /// because they are not convenient for testing: They are not interfaces, so it
    /// would be not elegant at all to pass them around. Instances of them should be
    /// acquired by the GetFileSystemInfo(), GetFileSystemInfos() methods, or any other
    /// of the methods listed here.
    /// </para>
    /// </summary>
    public interface IFileSystemService
    {
        /// <summary>
        /// Adds the attribute to the existing ones instead of replacing them as SetFileAttributes
        /// does.
        /// </summary>
        void AddFileAttribute(string path, FileAttributes attribute);
        bool AreInSameDirectory(string path1, string path2);
        bool AreNamesEqual(string path1, string path2);
        bool AreOnSamePartition(string path1, string path2);
        bool ArePathsEqual(string path1, string path2);
        bool AreValidSynchronizationElements(List<FileSystemInfo> elements);
        bool CheckPathTooLong(string path, bool isFile);
        bool ContainsInvalidChars(string path);
        DirectoryInfo CreateDirectory(string path);
        FileStream CreateFile(string path);
        StreamWriter CreateTextFile(string path);
        /// <summary>
        /// Every member takes a path string, so tests can substitute the whole file system without
        /// real disk access.
        /// </summary>
        void Delete(bool isDirectory, string path);
        void DeleteDirectory(string path, bool recursive = true, bool sendToRecycleBin = false);
        void DeleteFile(string path, bool sendToRecycleBin = false);
        IEnumerable<string> EnumerateDirectories(string path, string searchPattern = null);
        IEnumerable<string> EnumerateFiles(string path, string searchPattern = null);
        IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern = null);
        bool Exists(bool isFolder, string path);
        bool ExistsDirectory(string path);
        bool ExistsFile(string path);
        DateTime GetCreationTimeUtc(bool isDirectory, string path);
        /// <summary>
        /// The "Trimmed" forms return times with reduced precision so that local and server times
        /// compare equal.
        /// </summary>
        DateTime GetCreationTimeUtcTrimmed(bool isDirectory, string path);
        DirectorySecurity GetDirectoryAccessControl(string path);
        List<FileSystemInfo> GetGalneLorSyncElements(List<FileSystemInfo> elements);
        FileSecurity GetFileAccessControl(string path);
        FileAttributes GetFileAttributes(string path);
        long GetFileSize(string path);
        string[] GetFileSystemEntries(string path, string searchPattern = null);
        string[] GetFiles(string path, string searchPattern = null);
        List<FileSystemInfo> GetFileSystemInfos(string path);
        FileSystemInfo GetFileSystemInfo(bool isFolder, string path);
        long GetFreeSpace(string driveName);
        DateTime GetLastWriteTimeUtc(bool isDirectory, string path);
        DateTime GetLastWriteTimeUtcTrimmed(bool isDirectory, string path);
        DateTime GetLastWriteTimeUtcTrimmed(FileSystemInfo fileSystemInfo);
        string GetProperDirectoryCapitalization(DirectoryInfo dirInfo);
        string GetProperFilePathCapitalization(string filename);
        string GetTempNameInDirectory(bool isFolder, string targetDirectory);
        bool HasWriteAccess(string path);
        bool IsDriveExisting(string driveName);
        bool IsFileNameIgnored(string filename);
        bool IsFolder(string path);
        bool IsFolder(FileSystemInfo info);
        bool IsFolderEmpty(string path);
        bool IsValidSynchronizationFolder(string path);
        void CopyFile(string source, string destination);
        void CopyDirectory(string source, string destination, bool copySubDirs = true);
        void Move(bool isFolder, string source, string destination);
        /// <summary>
        /// Compared with Move, expected to guard against losing data when the move fails partway.
        /// </summary>
        void MoveSecure(bool isFolder, string source, string destination);
        FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);
        string ReadAllText(string path);
        void SetDirectoryAccessControl(string path, DirectorySecurity security);
        void SetFileAccessControl(string path, FileSecurity security);
        void SetFileAttributes(string path, FileAttributes attributes);
        bool SetLastWriteTimeUtc(bool isDirectory, string path, DateTime date);
        /// <summary>
        /// Returns a success flag; Delete reports failure differently.
        /// </summary>
        bool TryDelete(bool isFolder, string path);
        /// <summary>
        /// Tells whether the move raises a move event in a watcher or a separate delete and create,
        /// which depends on both paths.
        /// </summary>
        bool WillMoveTriggerMoveEvent(string path1, string path2);
    }
}
