using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Microsoft.VisualBasic.FileIO;

namespace GalneLor.Common.Tools
{
    /// <summary>
    /// The IFileSystemService over System.IO. Paths follow the Windows rules the client syncs
    /// with: names compare without case, and the limits are those of MAX_PATH.
    /// </summary>
    public class FileSystemService : IFileSystemService
    {
        /// <summary>
        /// MAX_PATH for a file; a directory must leave room for an 8.3 name inside it.
        /// </summary>
        private const int MAX_FILE_PATH = 260, MAX_DIRECTORY_PATH = 248;

        private static readonly char[] InvalidNameChars = "<>:\"|?*".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        /// <summary>
        /// System files that are never synchronized; TempFileHelper's own temp files end in ".dow".
        /// </summary>
        private static readonly HashSet<string> IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "desktop.ini", "thumbs.db", ".ds_store" };
        private const string TEMP_EXTENSION = ".dow";

        public void AddFileAttribute(string path, FileAttributes attribute)
        {
            File.SetAttributes(path, File.GetAttributes(path) | attribute);
        }

        public bool AreInSameDirectory(string path1, string path2)
        {
            return string.Equals(Split(path1)[0], Split(path2)[0], StringComparison.OrdinalIgnoreCase);
        }

        public bool AreNamesEqual(string path1, string path2)
        {
            return string.Equals(Split(path1)[1], Split(path2)[1], StringComparison.OrdinalIgnoreCase);
        }

        public bool AreOnSamePartition(string path1, string path2)
        {
            return string.Equals(Path.GetPathRoot(Path.GetFullPath(path1)), Path.GetPathRoot(Path.GetFullPath(path2)), StringComparison.OrdinalIgnoreCase);
        }

        public bool ArePathsEqual(string path1, string path2)
        {
            if (path1 == null || path2 == null)
                return path1 == path2;
            return string.Equals(TrimEnd(Path.GetFullPath(path1)), TrimEnd(Path.GetFullPath(path2)), StringComparison.OrdinalIgnoreCase);
        }

        public bool AreValidSynchronizationElements(List<FileSystemInfo> elements)
        {
            return elements.All(e => !IsFileNameIgnored(e.Name) && !ContainsInvalidChars(e.Name) && !CheckPathTooLong(e.FullName, !IsFolder(e)));
        }

        /// <summary>
        /// True when the path is too long for Windows to handle it.
        /// </summary>
        public bool CheckPathTooLong(string path, bool isFile)
        {
            return path.Length >= (isFile ? MAX_FILE_PATH : MAX_DIRECTORY_PATH);
        }

        /// <summary>
        /// Checks every segment of a name or a path against the characters Windows refuses in a
        /// file name; a leading drive ("c:") is allowed.
        /// </summary>
        public bool ContainsInvalidChars(string path)
        {
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
                path = path.Substring(2);
            return path.Split('\\', '/').Any(segment => segment.IndexOfAny(InvalidNameChars) >= 0);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }

        public FileStream CreateFile(string path)
        {
            return File.Create(path);
        }

        public StreamWriter CreateTextFile(string path)
        {
            return File.CreateText(path);
        }

        public void Delete(bool isDirectory, string path)
        {
            if (isDirectory)
                DeleteDirectory(path);
            else
                DeleteFile(path);
        }

        public void DeleteDirectory(string path, bool recursive = true, bool sendToRecycleBin = false)
        {
            if (sendToRecycleBin)
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                Directory.Delete(path, recursive);
        }

        public void DeleteFile(string path, bool sendToRecycleBin = false)
        {
            if (sendToRecycleBin)
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                File.Delete(path);
        }

        public IEnumerable<string> EnumerateDirectories(string path, string searchPattern = null)
        {
            return Directory.EnumerateDirectories(path, searchPattern ?? "*");
        }

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern = null)
        {
            return Directory.EnumerateFiles(path, searchPattern ?? "*");
        }

        public IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern = null)
        {
            return Directory.EnumerateFileSystemEntries(path, searchPattern ?? "*");
        }

        public bool Exists(bool isFolder, string path)
        {
            return isFolder ? ExistsDirectory(path) : ExistsFile(path);
        }

        public bool ExistsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public bool ExistsFile(string path)
        {
            return File.Exists(path);
        }

        public DateTime GetCreationTimeUtc(bool isDirectory, string path)
        {
            return isDirectory ? Directory.GetCreationTimeUtc(path) : File.GetCreationTimeUtc(path);
        }

        public DateTime GetCreationTimeUtcTrimmed(bool isDirectory, string path)
        {
            return Trim(GetCreationTimeUtc(isDirectory, path));
        }

        public DirectorySecurity GetDirectoryAccessControl(string path)
        {
            return Directory.GetAccessControl(path);
        }

        public List<FileSystemInfo> GetGalneLorSyncElements(List<FileSystemInfo> elements)
        {
            return elements.Where(e => !IsFileNameIgnored(e.Name)).ToList();
        }

        public FileSecurity GetFileAccessControl(string path)
        {
            return File.GetAccessControl(path);
        }

        public FileAttributes GetFileAttributes(string path)
        {
            return File.GetAttributes(path);
        }

        public long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        public string[] GetFileSystemEntries(string path, string searchPattern = null)
        {
            return Directory.GetFileSystemEntries(path, searchPattern ?? "*");
        }

        public string[] GetFiles(string path, string searchPattern = null)
        {
            return Directory.GetFiles(path, searchPattern ?? "*");
        }

        public List<FileSystemInfo> GetFileSystemInfos(string path)
        {
            return new DirectoryInfo(path).GetFileSystemInfos().ToList();
        }

        public FileSystemInfo GetFileSystemInfo(bool isFolder, string path)
        {
            return isFolder ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        }

        public long GetFreeSpace(string driveName)
        {
            return new DriveInfo(driveName).AvailableFreeSpace;
        }

        public DateTime GetLastWriteTimeUtc(bool isDirectory, string path)
        {
            return isDirectory ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
        }

        public DateTime GetLastWriteTimeUtcTrimmed(bool isDirectory, string path)
        {
            return Trim(GetLastWriteTimeUtc(isDirectory, path));
        }

        public DateTime GetLastWriteTimeUtcTrimmed(FileSystemInfo fileSystemInfo)
        {
            return Trim(fileSystemInfo.LastWriteTimeUtc);
        }

        /// <summary>
        /// The path with the casing the names have on disk, e.g. "c:\DATA" for a folder "c:\Data"
        /// gives "C:\Data".
        /// </summary>
        public string GetProperDirectoryCapitalization(DirectoryInfo dirInfo)
        {
            DirectoryInfo parent = dirInfo.Parent;
            if (parent == null)
                return dirInfo.Name.ToUpperInvariant();
            return Path.Combine(GetProperDirectoryCapitalization(parent), parent.GetDirectories(dirInfo.Name)[0].Name);
        }

        public string GetProperFilePathCapitalization(string filename)
        {
            var fileInfo = new FileInfo(filename);
            return Path.Combine(GetProperDirectoryCapitalization(fileInfo.Directory), fileInfo.Directory.GetFiles(fileInfo.Name)[0].Name);
        }

        /// <summary>
        /// A name that does not exist yet in targetDirectory, which is created when missing so that
        /// an element can be moved there.
        /// </summary>
        public string GetTempNameInDirectory(bool isFolder, string targetDirectory)
        {
            CreateDirectory(targetDirectory);
            string path;
            do
            {
                path = Path.Combine(targetDirectory, Guid.NewGuid().ToString("N"));
            }
            while (Exists(isFolder, path));
            return path;
        }

        public bool HasWriteAccess(string path)
        {
            string probe = Path.Combine(path, Guid.NewGuid().ToString("N") + TEMP_EXTENSION);
            try
            {
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsDriveExisting(string driveName)
        {
            return DriveInfo.GetDrives().Any(d => d.Name.StartsWith(driveName, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsFileNameIgnored(string filename)
        {
            return IgnoredNames.Contains(filename) || filename.EndsWith(TEMP_EXTENSION, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsFolder(string path)
        {
            return ExistsDirectory(path);
        }

        public bool IsFolder(FileSystemInfo info)
        {
            return (info.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        public bool IsFolderEmpty(string path)
        {
            return !EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// An existing folder that is not the root of a drive.
        /// </summary>
        public bool IsValidSynchronizationFolder(string path)
        {
            return Path.IsPathRooted(path) && ExistsDirectory(path) && new DirectoryInfo(path).Parent != null;
        }

        public void CopyFile(string source, string destination)
        {
            File.Copy(source, destination, true);
        }

        public void CopyDirectory(string source, string destination, bool copySubDirs = true)
        {
            CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
                CopyFile(file, Path.Combine(destination, Path.GetFileName(file)));
            if (!copySubDirs)
                return;
            foreach (string dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)), true);
        }

        public void Move(bool isFolder, string source, string destination)
        {
            if (isFolder)
                Directory.Move(source, destination);
            else
                File.Move(source, destination);
        }

        /// <summary>
        /// Within a partition this is a plain move. Across partitions the element is copied first
        /// and the source deleted only after the copy is complete; a failed copy is removed again
        /// and the source stays untouched.
        /// </summary>
        public void MoveSecure(bool isFolder, string source, string destination)
        {
            if (AreOnSamePartition(source, destination))
            {
                Move(isFolder, source, destination);
                return;
            }
            try
            {
                if (isFolder)
                    CopyDirectory(source, destination);
                else
                    File.Copy(source, destination);
            }
            catch (Exception)
            {
                TryDelete(isFolder, destination);
                throw;
            }
            Delete(isFolder, source);
        }

        public FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void SetDirectoryAccessControl(string path, DirectorySecurity security)
        {
            Directory.SetAccessControl(path, security);
        }

        public void SetFileAccessControl(string path, FileSecurity security)
        {
            File.SetAccessControl(path, security);
        }

        public void SetFileAttributes(string path, FileAttributes attributes)
        {
            File.SetAttributes(path, attributes);
        }

        public bool SetLastWriteTimeUtc(bool isDirectory, string path, DateTime date)
        {
            try
            {
                if (isDirectory)
                    Directory.SetLastWriteTimeUtc(path, date);
                else
                    File.SetLastWriteTimeUtc(path, date);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TryDelete(bool isFolder, string path)
        {
            try
            {
                Delete(isFolder, path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A watcher reports a rename within one folder as a move; a move into another folder comes
        /// as a delete and a create.
        /// </summary>
        public bool WillMoveTriggerMoveEvent(string path1, string path2)
        {
            return AreInSameDirectory(path1, path2);
        }

        /// <summary>
        /// Cuts to whole seconds, as MetaData stores times.
        /// </summary>
        private static DateTime Trim(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }

        private static string TrimEnd(string path)
        {
            return path.Length > 1 ? path.TrimEnd('\\', '/') : path;
        }

        /// <summary>
        /// Parent and name, cut at the last backslash or slash, whichever the path uses.
        /// </summary>
        private static string[] Split(string path)
        {
            path = TrimEnd(path);
            int index = path.LastIndexOfAny(new[] { '\\', '/' });
            return new[] { index < 0 ? "" : path.Substring(0, index), path.Substring(index + 1) };
        }
    }
}
