/*
 * Conflict resolution window. It builds its view model from the conflicts and the path converter,
 * passes the view model's ConflictsSolved on through its own event, and closes when all conflicts
 * are solved. List selection changes are copied into the view model's SelectedConflicts before the
 * available options are recomputed. Hovering the local, server or both buttons sets preview flags
 * on the view model, and leaving a button clears them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using GalneLor.Common.Tools;
using GalneLor.Offline;

namespace GalneLor.Views
{
    public partial class ConflictList : Window
    {
        private ViewModel.ConflictList _vm;

        public delegate void ConflictsSolvedEventHandler(List<ConflictObject> conflicts);

        public event ConflictsSolvedEventHandler ConflictsSolved;

        public ConflictList(List<ConflictObject> conflicts, OfflinePathConverter pathConverter)
        {
            InitializeComponent();
            // WPF bindings format dates and numbers as en-US unless Language is set, so it is
            // taken from the current culture.
            Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            _vm = new ViewModel.ConflictList(conflicts, pathConverter);
            _vm.ConflictsSolved += Vm_ConflictsSolved;
            _vm.AllConflictsSolved += Vm_AllConflictsSolved;
            DataContext = _vm;
        }

        private void Vm_AllConflictsSolved(object sender, EventArgs e)
        {
            Close();
        }

        private void Vm_ConflictsSolved(List<ConflictObject> conflicts) {
            // With no subscriber, solved conflicts are simply not passed on.
            if (ConflictsSolved != null)
            {
                ConflictsSolved(conflicts);
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems and RemovedItems hold only the change, so SelectedConflicts matches the
            // list only while every selection change passes through here. The refresh runs after
            // both loops, so options reflect the final selection.
            foreach (ViewModel.ConflictList.ConflictInformation i in e.AddedItems)
            {
                _vm.SelectedConflicts.Add(i);
            }

            foreach (ViewModel.ConflictList.ConflictInformation i in e.RemovedItems)
            {
                _vm.SelectedConflicts.Remove(i);
            }

            _vm.RefreshAvailableOptions();
        }

        /// <summary>
        /// Hovering the local button previews keeping the local copy and deleting the server one;
        /// the leave handler clears the same two flags.
        /// </summary>
        private void LocalContainer_ButtonMouseEnter(object sender, EventArgs e)
        {
            _vm.UseLocalVersion = true;
            _vm.DeleteServerVersion = true;
        }

        private void LocalContainer_ButtonMouseLeave(object sender, EventArgs e)
        {
            _vm.UseLocalVersion = false;
            _vm.DeleteServerVersion = false;
        }

        private void ServerContainer_ButtonMouseEnter(object sender, EventArgs e)
        {
            _vm.UseServerVersion = true;
            _vm.DeleteLocalVersion = true;
        }

        private void ServerContainer_ButtonMouseLeave(object sender, EventArgs e)
        {
            _vm.UseServerVersion = false;
            _vm.DeleteLocalVersion = false;
        }

        private void BothButton_MouseEnter(object sender, MouseEventArgs e)
        {
            _vm.UseLocalVersion = true;
            _vm.UseServerVersion = true;
        }

        private void BothButton_MouseLeave(object sender, MouseEventArgs e)
        {
            _vm.UseLocalVersion = false;
            _vm.UseServerVersion = false;
        }
    }
}
