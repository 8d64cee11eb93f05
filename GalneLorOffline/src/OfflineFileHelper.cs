/*
 * Manages the hidden .galnelor marker file that ties a local folder to its server id, and decides
 * which file names synchronization skips. The marker holds the id as text. CreateByIdAndFolderPath
 * writes it, ReCreateByIdAndFolderPath deletes an existing marker first, and ReadByFolderPath
 * reads it back. All file access goes through one shared file system service.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using System;
using System.IO;
using GalneLor.Logging;
using GalneLor.Offline.MetaDataEvent;
using GalneLor.Common.Synchronization;

namespace GalneLor.Offline {
    public static class OfflineFileHelper {
        private static IFileSystemService FileSystemService { get; } = Common.Data.FileSystemService;

        /// <summary>
        /// The delete is registered as an event to ignore before it runs and unregistered
        /// afterwards, also in the catch, so no ignore entry stays behind. A failed delete is only
        /// logged, and the marker is still written.
        /// </summary>
        public static bool ReCreateByIdAndFolderPath(IFileSystemHelper helper, long dowId, string pathString) {
            string path = pathString + "\\.galnelor";
            try {
                if (FileSystemService.Exists(false, path)) {
                    helper.AddIgnoreEvent(MetaDataEventType.Delete, path);
                    FileSystemService.Delete(false, path);
                    helper.RemoveIgnoreEvent(MetaDataEventType.Delete, path);
                }
            } catch (Exception e) {
                Log.Write("SYNC", LogLevel.Error, "Error deleting hidden file: " + e.ToString(), null, null, dowId);
                helper.RemoveIgnoreEvent(MetaDataEventType.Delete, path);
            }
            return CreateByIdAndFolderPath(dowId, pathString);
        }

        public static bool CreateByIdAndFolderPath(long dowId, string pathString) {
            string path = pathString + "\\.galnelor";
            try {
                // The hidden attribute is set once the writer is closed. On any failure, a partly
                // written marker is deleted so no marker with incomplete content remains, and
                // false is returned.
                using (var sw = FileSystemService.CreateTextFile(path)) {
                    sw.WriteLine(Convert.ToString(dowId));
                    sw.Close();
                    FileSystemService.AddFileAttribute(path, FileAttributes.Hidden);
                    return true;
                }
            } catch (Exception ex) {
                Log.Write("SYNC", LogLevel.Error, "Error creating hidden file: " + ex.ToString(), null, null, dowId);
                if (FileSystemService.ExistsFile(path)) {
                    try {
                        FileSystemService.DeleteFile(path, false);
                    } catch (Exception ex2) {
                        Log.Write("SYNC", LogLevel.Error, "Error deleting old hidden file: " + ex2.ToString(), null, null, dowId);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Errors from creating the directory are not caught here; the return value only reports
        /// whether the marker was written.
        /// </summary>
        public static bool CreateDirectory(long dowId, string path) {
            FileSystemService.CreateDirectory(path);
            return OfflineFileHelper.CreateByIdAndFolderPath(dowId, path);
        }

        public static bool CheckPathIsHiddenFile(string path) {
            // This is an exact, case-sensitive match on the file name, so .Galnelor does not count
            // as a marker.
            if (Path.GetFileName(path).Equals(".galnelor") || Path.GetFileName(path).Equals(".galnelor.lock")) {
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Liest die DowId des Ordners (wenn die Datei vorhanden ist) - wenn die Schreibweise der Datei nicht korrekt ist, wird der Wert nicht zurückgegeben
        /// </summary>
        public static long? ReadByFolderPath(String PathString) {
            String path = PathString + "\\.galnelor";
            if (!FileSystemService.ExistsFile(path)) {
                return null;
            }
            try {
                String text = FileSystemService.ReadAllText(path);
                // Convert.ToInt64 accepts surrounding whitespace, so the line break written by
                // CreateByIdAndFolderPath still parses. Any other content yields null, as if the
                // file were missing.
                return Convert.ToInt64(text);
            } catch (Exception) {
                //nicht schlimm, als ob Datei nicht da war.
                return null;
            }
        }

        public static bool CheckPathIgnore(string path) {
            if (CheckPathIsHiddenFile(path)) {
                return true;
            }
            string name = Path.GetFileName(path);
            // The prefix checks are case-sensitive, while thumbs.db matches in any case. Names
            // that pass all of these checks are finally tested against the service's own ignore
            // list.
            if (name.StartsWith("~$") || name.StartsWith("~WR") || name.StartsWith("~archive") || name.StartsWith(".~lock")) {
                return true;
            }
            if (name.ToLower().Equals("thumbs.db")) {
                return true;
            }
            if (FileSystemService.IsFileNameIgnored(name)) {
                return true;
            }
            return false;
        }
    }
}
