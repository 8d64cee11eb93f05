/*
 * Decides whether a file on disk differs from a remote entry or from its stored metadata, using
 * existence, size and a CRC-32 checksum written as a signed decimal string. CheckFileHasChanges
 * turns the metadata's relative path into an absolute one, reports a change at once if the file is
 * missing or a size differs, and only then compares checksums. CheckFileHasLocalChanges takes an
 * absolute path and compares only the checksum against the metadata's hash. Both get their
 * checksum from GetCrc, which returns "0" if hashing throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DamienG.Security.Cryptography;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using GalneLor.Logging;

namespace GalneLor.Offline.Helper
{
    // Virtual methods for test purposes only
    public class SynchronizationHelper
    {
        public virtual DateTime GetNow()
        {
            // Current time expressed in UTC.
            return DateTime.Now.ToUniversalTime();
        }

        public virtual bool CheckFileHasChanges(string logSource, OfflinePathConverter conv, IFileSystemService fileSystemService, MetaData md, ComEntry ce)
        {
            // The metadata path is relative to the connection root and must be made absolute
            // before it is checked on disk.
            string path = conv.RelativeToAbsolute(md.PathString);
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                return true;
            }

            // The metadata size and the actual length must both equal the remote size; either
            // mismatch counts as a change without hashing.
            if (md.FileSize != ce.fileSize
                || info.Length != ce.fileSize)
			{
				return true;
			}
            string crc = this.GetCrc(logSource, fileSystemService, path);
            string hash = ce.hash;
            // A missing hash, or the literal text "null", becomes "0", which is the same value
            // GetCrc returns on failure, so in that case no change is reported.
            if (hash == null || hash.Equals("null"))
            {
                hash = "0";
            }

            bool hasChanges = !string.Equals(crc, hash);
            if (hasChanges)
            {
                Log.Trace(logSource, "CRC change detected: " + md.PathString + " remote crc = " + hash + " fileinfo crc = " + crc);
            }
            return hasChanges;
        }

        public virtual bool CheckFileHasLocalChanges(string logSource, IFileSystemService fileSystemService, MetaData md, string fullPath)
        {
            FileInfo info = new FileInfo(fullPath);
            if (info.Exists == false)
            {
                return true;
            }

            string crc = this.GetCrc(logSource, fileSystemService, fullPath);
            string hash = md.HashValue;
            if (hash == null || hash.Equals("null"))
            {
                hash = "0";
            }

            bool hasChanges = !string.Equals(crc, hash);
            if (hasChanges)
            {
                Log.Trace(logSource, "Local CRC change detected: " + md.PathString + " md crc = " + hash + " fileinfo crc = " + crc);
            }
            return hasChanges;
        }

        private string GetCrc(string logSource, IFileSystemService fileSystemService, string fullPath)
        {
            try
            {
                Crc32 algorithm = new Crc32();
                byte[] hash;
                string returnValue = "";
                // FileShare.ReadWrite lets the file be hashed while another process still has it
                // open for writing.
                using (FileStream stream = fileSystemService.OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    hash = algorithm.ComputeHash(stream);
                    // The digest bytes are reversed and then read as one signed 32-bit number, so
                    // a checksum with its top bit set prints as negative; for example, four 0xFF
                    // bytes give "-1".
                    returnValue = BitConverter.ToInt32(hash.Reverse().ToArray(), 0).ToString();
                }
                return returnValue;
            }
            catch (Exception)
            {
                // Fallback if an exception occurs while crc calculation: set hash to 0 and continue synchronization.
                Log.WriteError(logSource, "Eyxception while calculating hash: hash set to 0.");
                return "0";
            }
        }
    }
}
