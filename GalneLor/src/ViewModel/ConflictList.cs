using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalneLor.Common.Tools;
using GalneLor.Offline;

namespace GalneLor.ViewModel
{
    /// <summary>
    /// The conflicts of a synchronization and the user's choice for the selected ones: keep the
    /// local version (pushed to the server), the server's (pulled), or both (the server's is
    /// pulled and the local one kept). Solved conflicts leave the list.
    /// </summary>
    public class ConflictList : ViewModelBase
    {
        private bool _useLocalVersion, _useServerVersion, _deleteLocalVersion, _deleteServerVersion;

        public delegate void ConflictsSolvedEventHandler(List<ConflictObject> conflicts);

        public event ConflictsSolvedEventHandler ConflictsSolved;

        public event EventHandler AllConflictsSolved;

        public ConflictList(List<ConflictObject> conflicts, OfflinePathConverter pathConverter)
        {
            Conflicts = new ObservableCollection<ConflictInformation>(conflicts.Select(c => new ConflictInformation(c, pathConverter)));
            SelectedConflicts = new List<ConflictInformation>();
            UseLocalCmd = new RelayCommand(p => Solve(ConflictObject.SolveAction.PushToServer));
            UseServerCmd = new RelayCommand(p => Solve(ConflictObject.SolveAction.PullFromServer));
            KeepBothCmd = new RelayCommand(p => Solve(ConflictObject.SolveAction.PullAndKeep));
        }

        public ObservableCollection<ConflictInformation> Conflicts { get; private set; }

        /// <summary>
        /// Kept by the view from the list's selection.
        /// </summary>
        public List<ConflictInformation> SelectedConflicts { get; private set; }

        public ICommand UseLocalCmd { get; private set; }
        public ICommand UseServerCmd { get; private set; }
        public ICommand KeepBothCmd { get; private set; }

        /// <summary>
        /// A choice needs a selection; keeping both needs both versions of every selected one.
        /// </summary>
        public bool CanSolve => SelectedConflicts.Count > 0;

        public bool CanKeepBoth => SelectedConflicts.Count > 0 && SelectedConflicts.All(c => c.HasLocalVersion && c.HasServerVersion);

        /// <summary>
        /// The first selected conflict, whose two versions the window compares.
        /// </summary>
        public ConflictInformation Selected => SelectedConflicts.FirstOrDefault();

        public void RefreshAvailableOptions()
        {
            OnChanged(nameof(Selected));
            OnChanged(nameof(CanSolve));
            OnChanged(nameof(CanKeepBoth));
        }

        // What a choice would do, shown while the pointer is on its button.
        public bool UseLocalVersion { get => _useLocalVersion; set { _useLocalVersion = value; OnChanged(); } }
        public bool UseServerVersion { get => _useServerVersion; set { _useServerVersion = value; OnChanged(); } }
        public bool DeleteLocalVersion { get => _deleteLocalVersion; set { _deleteLocalVersion = value; OnChanged(); } }
        public bool DeleteServerVersion { get => _deleteServerVersion; set { _deleteServerVersion = value; OnChanged(); } }

        /// <summary>
        /// Gives the selected conflicts the solution, hands them on and takes them from the list.
        /// </summary>
        public void Solve(ConflictObject.SolveAction action)
        {
            if (!CanSolve || (action == ConflictObject.SolveAction.PullAndKeep && !CanKeepBoth))
                return;
            var solved = SelectedConflicts.ToList();
            foreach (ConflictInformation information in solved)
            {
                information.Conflict.Solution = action;
                Conflicts.Remove(information);
            }
            SelectedConflicts.Clear();
            RefreshAvailableOptions();
            ConflictsSolved?.Invoke(solved.Select(i => i.Conflict).ToList());
            if (Conflicts.Count == 0)
                AllConflictsSolved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One conflict as the list shows it: the path below the synchronization folder and the
        /// two versions' dates and sizes.
        /// </summary>
        public class ConflictInformation
        {
            public ConflictInformation(ConflictObject conflict, OfflinePathConverter pathConverter)
            {
                Conflict = conflict;
                if (conflict.FileSystemInfo != null)
                    Path = pathConverter.AbsoluteToRelative(conflict.FileSystemInfo.FullName);
                else if (conflict.ComEntry != null)
                    Path = pathConverter.AbsoluteToRelative(conflict.ComEntry.url) ?? conflict.ComEntry.url;
                else
                    Path = conflict.MetaData?.PathString;
            }

            public ConflictObject Conflict { get; private set; }
            public string Path { get; private set; }
            public bool HasLocalVersion => Conflict.FileSystemInfo != null && Conflict.FileSystemInfo.Exists;
            public bool HasServerVersion => Conflict.ComEntry != null;
            public DateTime? LocalDate => HasLocalVersion ? Conflict.FileSystemInfo.LastWriteTime : (DateTime?)null;
            public DateTime? ServerDate => HasServerVersion ? Conflict.ComEntry.changeDate.ToLocalTime() : (DateTime?)null;
            public long? LocalSize => HasLocalVersion && Conflict.FileSystemInfo is System.IO.FileInfo file ? file.Length : (long?)null;
            public long? ServerSize => HasServerVersion ? Conflict.ComEntry.fileSize : (long?)null;
            public bool IsLocalLarger => LocalSize > ServerSize;
            public bool IsServerLarger => ServerSize > LocalSize;
            public bool IsLocalNewer => LocalDate > ServerDate;
            public bool IsServerNewer => ServerDate > LocalDate;
        }
    }
}
