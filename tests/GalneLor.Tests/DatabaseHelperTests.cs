using System;
using System.IO;
using System.Linq;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data.Database;
using Xunit;

namespace GalneLor.Tests
{
    public class DatabaseHelperTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dbtest-" + Guid.NewGuid().ToString("N"));
        private readonly DatabaseHelper _db;

        public DatabaseHelperTests()
        {
            Directory.CreateDirectory(_folder);
            _db = new DatabaseHelper(Path.Combine(_folder, "sync" + ConnectionInfo.DB_FILE_EXTENSION), @"\");
            _db.CheckCreateDatabase(new FileSystemService());
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private MetaData Add(string path, bool isFolder, long status = 0, long? dowId = null)
        {
            using (IDOWContext ctx = _db.GetNewContext())
            {
                var md = new MetaData { PathString = path, IsFolder = isFolder, Status = status, DowId = dowId, LastModified = new DateTime(2024, 5, 1, 12, 0, 0) };
                _db.AddMetaData(ctx, md);
                _db.SaveChanges(ctx);
                return md;
            }
        }

        [Fact]
        public void CreateMigratesToVersionOneAndAddsTheRoot()
        {
            using (IDOWContext ctx = _db.GetNewContext())
            {
                Assert.Equal("1", ctx.Information.Single(i => i.InfoKey == "DBVersion").InfoValue);
                Assert.True(_db.GetRoot(ctx).IsFolder);
                Assert.Equal(@"\", _db.GetRoot(ctx).PathString);
                // the migrated LastWriteTime column is mapped and written
                var md = new MetaData { PathString = @"\a.txt", LastModified = DateTime.Now, LastWriteTime = new DateTime(2024, 1, 2, 3, 4, 5, 900) };
                _db.AddMetaData(ctx, md);
                _db.SaveChanges(ctx);
                Assert.True(md.Id > 0);
            }
            // a second start on the same file changes nothing
            _db.CheckCreateDatabase(new FileSystemService());
            var read = _db.GetMetaDataByPath(@"\a.txt");
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), read.LastWriteTime);
            using (IDOWContext ctx = _db.GetNewContext())
                Assert.Equal(2, ctx.MetaData.Count());
        }

        [Fact]
        public void MoveFolderRewritesChildrenAndKeepsOldPathOfSyncedRows()
        {
            Add(@"\docs", true, dowId: 10);
            Add(@"\docs\a.txt", false, dowId: 11);
            Add(@"\docsx", true);
            using (IDOWContext ctx = _db.GetNewContext())
            {
                Assert.Single(_db.GetChildrenFrom(ctx, @"\docs"));
                _db.MoveMetaData(ctx, @"\docs", @"\papers");
                _db.SaveChanges(ctx);
            }
            using (IDOWContext ctx = _db.GetNewContext())
            {
                Assert.Equal(@"\docs", _db.GetMetaDataByPath(ctx, @"\papers").OldPathString);
                Assert.Equal(11, _db.GetMetaDataByPath(ctx, @"\papers\a.txt").DowId);
                Assert.NotNull(_db.GetMetaDataByOldPath(ctx, @"\docs"));
                Assert.NotNull(_db.GetMetaDataByPath(ctx, @"\docsx"));
                Assert.Equal(@"\papers", _db.GetParent(ctx, @"\papers\a.txt").PathString);
            }
            _db.RemovePathFromDatabase(@"\papers");
            Assert.Null(_db.GetMetaDataByPath(@"\papers\a.txt"));
            Assert.NotNull(_db.GetMetaDataByPath(@"\docsx"));
        }

        [Fact]
        public void AMoveBackClearsTheOldPathAndAFolderMoveKeepsADeeperRepeat()
        {
            Add(@"\a.txt", false, dowId: 20);
            Add(@"\docs", true);
            Add(@"\docs\x\docs\b.txt", false);
            using (IDOWContext ctx = _db.GetNewContext())
            {
                _db.MoveMetaData(ctx, @"\a.txt", @"\c.txt");
                _db.SaveChanges(ctx);
                _db.MoveMetaData(ctx, @"\c.txt", @"\a.txt");
                _db.MoveMetaData(ctx, @"\docs", @"\papers");
                _db.SaveChanges(ctx);
            }
            Assert.Null(_db.GetMetaDataByPath(@"\a.txt").OldPathString);
            Assert.NotNull(_db.GetMetaDataByPath(@"\papers\x\docs\b.txt"));
        }

        [Fact]
        public void StatusQueriesFindTheRowsTheEngineMarks()
        {
            var uploading = Add(@"\up.txt", false, dowId: 1);
            var justWritten = Add(@"\new.txt", false, (long)FileStatus.UPLOAD_PENDING);
            var notExisting = Add(@"\gone.txt", false, dowId: 2);
            var toSync = Add(@"\sync", true, dowId: 3);
            Add(@"\offline.txt", false, (long)FileStatus.FORCE_OFFLINE);
            using (IDOWContext ctx = _db.GetNewContext())
            {
                _db.GetMetaDataById(ctx, justWritten.Id).LastModified = DateTime.UtcNow;
                _db.GetMetaDataById(ctx, uploading.Id).IsUploading = true;
                _db.GetMetaDataById(ctx, notExisting.Id).IsNotExisting = true;
                _db.GetMetaDataById(ctx, toSync.Id).IsSynchronizeWithNextPull = true;
                _db.SaveChanges(ctx);
            }
            using (IDOWContext ctx = _db.GetNewContext())
            {
                // uploads wait for the delay; a folder marked to sync carries the uploading bit too
                Assert.Equal(new[] { @"\sync", @"\up.txt" }, _db.GetUploadingListDelayed(ctx, 60000).Select(m => m.PathString).OrderBy(p => p));
                Assert.Equal(new[] { @"\gone.txt" }, _db.GetNotExistingFiles(ctx).Select(m => m.PathString));
                Assert.Equal(new[] { @"\sync" }, _db.GetFoldersMarkedToSynchronize(ctx).Select(m => m.PathString));
                // a new row is changed; the root, forced offline rows and rows with a server id
                // that never finished an upload are not
                Assert.Equal(new[] { @"\new.txt" }, _db.GetChangedObjects(ctx).Select(m => m.PathString));
            }
        }

        [Fact]
        public void MappedFolderCoversItsDescendants()
        {
            var mapped = Add(@"\m", true);
            Add(@"\m\sub", true);
            using (IDOWContext ctx = _db.GetNewContext())
            {
                _db.GetMetaDataById(ctx, mapped.Id).IsMappedFolder = true;
                _db.SaveChanges(ctx);
            }
            Assert.True(_db.IsMapped(@"\m\sub\file.txt"));
            Assert.False(_db.IsMapped(@"\m\sub", true));
            Assert.True(_db.GetHasMappedElements());
            using (IDOWContext ctx = _db.GetNewContext())
                Assert.Equal(@"\m", _db.GetParentMappedFolder(ctx, @"\m\sub").PathString);
        }
    }
}
