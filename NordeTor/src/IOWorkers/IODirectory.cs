/*
 * Answers directory queries by writing a folder's children as FILE_DIRECTORY_INFORMATION records
 * into the reply buffer. The FileEntry of the open handle keeps the pattern and the index reached,
 * so successive calls continue the same scan. A restart, or the first call, reads the pattern
 * again and brings the folder up to date through Refresh. Children flagged deleted are hidden, and
 * names are matched against the wildcard pattern ignoring case.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using GalneLor.Online;


namespace NordeTor.IOWorkers
{
    partial class IODirectory : AIOBase
    {
        /// <summary>
        /// The worker for directory control requests.
        /// </summary>
        public IODirectory(ValueType pars) : base(pars)
        {

        }

        /// <summary>
        /// Lists the folder as FILE_DIRECTORY_INFORMATION records, as many as the buffer takes; a
        /// restarted scan reads the listing anew and takes the pattern from the request's data,
        /// later calls go on from where the last one stopped.
        /// </summary>
        unsafe public override int ProcessIO(_IO_STACK_LOCATION* io, _COMM_BUFFER_OUT* pcomOutBuf, _COMM_BUFFER_IN* pcomInBuf, _IO_STATUS_BLOCK* sBlck)
        {
            // Only an open folder handle that has its FileEntry can be listed.
            if (dir.isfile || file == null)
                return MyWorkerClass.STATUS_INVALID_PARAMETER;
            if (0 != (io->Flags & MyWorkerClass.SL_RESTART_SCAN) || file.Pattern == null)
            {
                // The pattern follows the out header as UTF-16, and DataLength is in bytes, so 10
                // bytes give 5 characters; an empty pattern becomes "*".
                string pattern = new string((char*)((byte*)pcomOutBuf + sizeof(_COMM_BUFFER_OUT)), 0, (int)pcomOutBuf->DataLength / 2);
                file.Pattern = pattern.Length == 0 ? "*" : pattern;
                file.NextIndex = 0;
                using (var r = new Refresh(conn, ((DriveParHolder)paramsHolder).service, dir, false))
                {
                    // A folder never listed is read in full; one already listed is read again only
                    // when the timeout or F5 rules in Refresh say so.
                    int x = 0 == (dir.Options & DirEntry.OverlayOption.cCheckedExists) ? r.refreshDir(false) : r.refreshDirIf();
                    if (x != MyWorkerClass.STATUS_SUCCESS)
                        return x;
                }
            }

            string NameOf(DirEntry e) => e.path.Substring(e.path.LastIndexOf('\\') + 1);
            // Wildcards become a regular expression: after escaping, * turns into .* and ? into
            // any single character, so *.txt gives ^.*\.txt$.
            var match = new Regex("^" + Regex.Escape(file.Pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            var children = conn.GetChildren(dir)
                .Where(e => 0 == (e.Options & DirEntry.OverlayOption.cFlaggedDeleted) && match.IsMatch(NameOf(e)))
                .ToList();

            byte* data = (byte*)pcomInBuf + sizeof(_COMM_BUFFER_IN);
            // The room is the smaller of the caller's length and the space left in the buffer
            // after the in header.
            long room = Math.Min(io->Length, MyWorkerClass.BUFFER_SIZE - sizeof(_COMM_BUFFER_IN));
            long used = 0;
            uint* previous = null;
            for (; file.NextIndex < children.Count; file.NextIndex++)
            {
                DirEntry child = children[file.NextIndex];
                string name = NameOf(child);
                // Each record is a 64-byte fixed part plus the name, rounded up to 8 bytes; a
                // 5-character name gives 64 + 10 = 74, rounded up to 80.
                long size = (64 + name.Length * 2 + 7) & ~7;
                // The fit test uses the size before rounding, so the last record may fit while its
                // padding runs past the room.
                if (used + 64 + name.Length * 2 > room)
                    break;
                byte* record = data + used;
                // The previous record's NextEntryOffset is set to the distance to this record; the
                // last record keeps 0.
                if (previous != null)
                    *previous = (uint)(record - (byte*)previous);
                previous = (uint*)record;
                *(uint*)record = 0;
                *(uint*)(record + 4) = (uint)file.NextIndex;
                *(long*)(record + 8) = ConvertHelper.ToFileTime(child.creationDate);
                *(long*)(record + 16) = *(long*)(record + 24) = *(long*)(record + 32) = ConvertHelper.ToFileTime(child.changeDate);
                *(long*)(record + 40) = *(long*)(record + 48) = child.isfile ? child.fileSize : 0;
                *(uint*)(record + 56) = child.isfile ? MyWorkerClass.FILE_ATTRIBUTE_NORMAL : MyWorkerClass.FILE_ATTRIBUTE_DIRECTORY;
                *(uint*)(record + 60) = (uint)name.Length * 2;
                fixed (char* p = name)
                    Buffer.MemoryCopy(p, record + 64, name.Length * 2, name.Length * 2);
                used += size;
            }

            // When nothing was written, either the next record does not fit at all (overflow) or
            // the scan is finished.
            if (previous == null)
                return file.NextIndex < children.Count ? MyWorkerClass.STATUS_BUFFER_OVERFLOW : MyWorkerClass.STATUS_NO_MORE_FILES;
            // Information is capped at the room because used includes the last record's padding.
            sBlck->Information = Math.Min(used, room);
            return MyWorkerClass.STATUS_SUCCESS;
        }
    }
}
