using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Offline;
using Xunit;

namespace GalneLor.Tests
{
    /// <summary>
    /// The rules of the client's view models that load without WPF (those that reach Global or
    /// MainDataModel hold WPF windows and do not load under Mono).
    /// </summary>
    public class ViewModelTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vm-" + Guid.NewGuid().ToString("N"));

        public ViewModelTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConflictChoicesGoToTheSelectedConflictsUntilAllAreSolved()
        {
            string local = Path.Combine(_folder, "a.txt");
            File.WriteAllText(local, "local");
            var both = new ConflictObject(new FileInfo(local), null, new ComEntry(local, true) { fileSize = 9 });
            var serverOnly = new ConflictObject(new FileInfo(Path.Combine(_folder, "gone.txt")), null, new ComEntry(Path.Combine(_folder, "gone.txt"), true));
            var vm = new ViewModel.ConflictList(new List<ConflictObject> { both, serverOnly }, new OfflinePathConverter(_folder, "http://server/dav"));
            var solved = new List<ConflictObject>();
            bool allSolved = false;
            vm.ConflictsSolved += c => solved.AddRange(c);
            vm.AllConflictsSolved += (s, e) => allSolved = true;

            Assert.Equal(new[] { Path.DirectorySeparatorChar + "a.txt", Path.DirectorySeparatorChar + "gone.txt" }.Select(p => p.Replace(Path.DirectorySeparatorChar, '\\')), vm.Conflicts.Select(c => c.Path));
            Assert.False(vm.CanSolve);
            vm.SelectedConflicts.AddRange(vm.Conflicts);
            vm.RefreshAvailableOptions();
            Assert.True(vm.CanSolve);
            Assert.False(vm.CanKeepBoth);
            vm.KeepBothCmd.Execute(null);
            Assert.Empty(solved);

            vm.SelectedConflicts.Remove(vm.Conflicts[1]);
            Assert.True(vm.CanKeepBoth);
            Assert.True(vm.Selected.IsServerLarger);
            vm.KeepBothCmd.Execute(null);
            Assert.Equal(new[] { both }, solved);
            Assert.Equal(ConflictObject.SolveAction.PullAndKeep, both.Solution);
            Assert.False(allSolved);

            vm.SelectedConflicts.Add(vm.Conflicts.Single());
            vm.UseServerCmd.Execute(null);
            Assert.Equal(ConflictObject.SolveAction.PullFromServer, serverOnly.Solution);
            Assert.Empty(vm.Conflicts);
            Assert.True(allSolved);
        }
    }
}
