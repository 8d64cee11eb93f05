using System;
using System.IO;
using System.Linq;
using GalneLor.Common.Tools;
using Xunit;

namespace GalneLor.Tests
{
    public class FileSystemServiceTests : IDisposable
    {
        private readonly FileSystemService _fs = new FileSystemService();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fstest-" + Guid.NewGuid().ToString("N"));

        public FileSystemServiceTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void TrimmedTimesAreWholeSeconds()
        {
            string file = Path.Combine(_root, "a.txt");
            File.WriteAllText(file, "a");
            var written = new DateTime(2024, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);
            Assert.True(_fs.SetLastWriteTimeUtc(false, file, written));
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7), _fs.GetLastWriteTimeUtcTrimmed(false, file));
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7), _fs.GetLastWriteTimeUtcTrimmed(_fs.GetFileSystemInfo(false, file)));
            Assert.Equal(0, _fs.GetCreationTimeUtcTrimmed(false, file).Ticks % TimeSpan.TicksPerSecond);
            Assert.False(_fs.SetLastWriteTimeUtc(false, Path.Combine(_root, "missing.txt"), written));
        }

        [Fact]
        public void FoldersAreCopiedMovedAndDeletedWithTheirContent()
        {
            string source = Path.Combine(_root, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            string copy = Path.Combine(_root, "copy");
            _fs.CopyDirectory(source, copy);
            Assert.Equal("b", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));

            string flat = Path.Combine(_root, "flat");
            _fs.CopyDirectory(source, flat, false);
            Assert.True(_fs.IsFolderEmpty(flat));

            string moved = _fs.GetTempNameInDirectory(true, Path.Combine(_root, "TMP"));
            _fs.MoveSecure(true, source, moved);
            Assert.False(_fs.ExistsDirectory(source));
            Assert.True(_fs.ExistsFile(Path.Combine(moved, "sub", "b.txt")));

            Assert.True(_fs.TryDelete(true, moved));
            Assert.False(_fs.ExistsDirectory(moved));
            Assert.False(_fs.TryDelete(true, moved));
        }

        [Fact]
        public void NameRulesFollowWindows()
        {
            Assert.True(_fs.WillMoveTriggerMoveEvent(@"c:\s\a.txt", @"C:\S\b.txt"));
            Assert.False(_fs.WillMoveTriggerMoveEvent(@"c:\s\a.txt", @"c:\s\sub\a.txt"));
            Assert.True(_fs.ContainsInvalidChars("what?"));
            Assert.True(_fs.ContainsInvalidChars(@"c:\data\a:b"));
            Assert.False(_fs.ContainsInvalidChars(@"c:\data\report 1.pdf"));
            Assert.True(_fs.IsFileNameIgnored("Desktop.ini"));
            Assert.True(_fs.IsFileNameIgnored("0f8fad5b-d9cb-469f-a165-70867728950e.dow"));
            Assert.False(_fs.IsFileNameIgnored("report.pdf"));
            Assert.True(_fs.CheckPathTooLong(@"c:\" + new string('a', 250), false));
            Assert.False(_fs.CheckPathTooLong(@"c:\" + new string('a', 250), true));

            File.WriteAllText(Path.Combine(_root, "desktop.ini"), "");
            File.WriteAllText(Path.Combine(_root, "kept.txt"), "");
            Assert.Equal(new[] { "kept.txt" }, _fs.GetGalneLorSyncElements(_fs.GetFileSystemInfos(_root)).Select(e => e.Name));
            Assert.False(_fs.IsValidSynchronizationFolder(Path.GetPathRoot(_root)));
            Assert.True(_fs.IsValidSynchronizationFolder(_root));
        }
    }
}
