/*
 * Code-behind for the tray popup. It creates the view model, passes its exit and close requests on
 * as its own events, and moves or places the Popup that hosts it. A hidden Thumb turns left-button
 * presses anywhere on the control into drags that shift the Popup's offsets. A timer refreshes the
 * synchronized list every 30 seconds. The positioning methods act only when Parent is set.
 */
using GalneLor.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using GalneLor.Common.Tools;

namespace GalneLor.Views.Controls
{
    /// <summary>
    /// Interaction logic for TrayPopup.xaml
    /// </summary>
    public partial class TrayPopup : UserControl
    {

        private ViewModel.Controls.TrayPopup _vm;
        private int RefreshIntervalMillis = 30000;

        public TrayPopup(Window mainWindow,
                         IUiConnectionManager connectionManager,
                         IFileSystemService fileSystemService,
                         EventPublisher eventPublisher)
        {
            InitializeComponent();

            // Bindings then format dates and numbers in the user's culture instead of WPF's
            // default en-US.
            this.Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

            _vm = new ViewModel.Controls.TrayPopup(mainWindow, connectionManager, fileSystemService, eventPublisher);
            this.DataContext = _vm;
            _vm.ExitClicked += Vm_ExitClicked;
            _vm.ClosePopupNeeded += Vm_ClosePopupNeeded;

            // For dragging TrayPopup with left mouse button
            var trayPopupMover = new Thumb()
            {
                Width = 0,
                Height = 0
            };
            ContentCanvas.Children.Add(trayPopupMover); // Needed to make Thumb tappable
            MouseDown += (sender, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // Re-raising the press on the Thumb starts its drag, so the whole control acts
                    // as a drag handle.
                    trayPopupMover.RaiseEvent(e);
                }
            };
            trayPopupMover.DragDelta += (sender, e) =>
            {
                DragUserControlPosition(e.VerticalChange, e.HorizontalChange);
            };


            // A WinForms timer created on the UI thread ticks on that thread, so the list can be
            // refreshed directly.
            var refreshTimer = new System.Windows.Forms.Timer() { Interval = RefreshIntervalMillis };
            refreshTimer.Tick += RefreshSyncedListBox;
            refreshTimer.Start();
        }

        void RefreshSyncedListBox(object sender, EventArgs e)
        {
            ElementSynchronizedListBox.Items.Refresh();
        }

        private void Vm_ClosePopupNeeded(object sender, EventArgs e)
        {
            ClosePopupNeeded?.Invoke(this, e);
        }

        private void Vm_ExitClicked(object sender, EventArgs e)
        {
            // Passed on with null event args, unlike ClosePopupNeeded, which passes on the view
            // model's args.
            ExitClicked?.Invoke(this, null);
        }

        public event EventHandler ExitClicked;
        public event EventHandler ClosePopupNeeded;

        private void DragUserControlPosition(double verticalOffset, double horizontalOffset)
        {
            if (Parent != null)
            {
                // Parent must be a Popup; the direct cast throws InvalidCastException otherwise.
                var contextOfPopupAsPopup = (Popup)Parent;
                contextOfPopupAsPopup.VerticalOffset += verticalOffset;
                contextOfPopupAsPopup.HorizontalOffset += horizontalOffset;
            }
        }

        public void SetUserControlToRightBottom(double dTrayPopupMargin = 0.0)
        {
            if (Parent != null)
            {
                var contextOfPopupAsPopup = (Popup)Parent;
                contextOfPopupAsPopup.Placement = PlacementMode.Absolute;
                // Puts the content's bottom-right corner at the work area's bottom-right, less the
                // margin: a 1920×1040 work area, a 300×400 canvas and margin 10 give
                // VerticalOffset 630 and HorizontalOffset 1610.
                contextOfPopupAsPopup.VerticalOffset = SystemParameters.WorkArea.Height - ContentCanvas.ActualHeight - dTrayPopupMargin;
                contextOfPopupAsPopup.HorizontalOffset = SystemParameters.WorkArea.Width - ContentCanvas.ActualWidth - dTrayPopupMargin;
            }
        }

        public void SetStayOpen(bool stayOpen)
        {
            if (Parent != null)
            {
                var contextOfPopupAsPopup = (Popup)Parent;
                contextOfPopupAsPopup.StaysOpen = stayOpen;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Placement runs on Loaded because ActualWidth and ActualHeight have been measured by
            // then.
            SetUserControlToRightBottom();
            _vm.Refresh();
        }
    }
}
