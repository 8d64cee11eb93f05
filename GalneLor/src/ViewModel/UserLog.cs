using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Resources;
using GalneLor.Tools;

namespace GalneLor.ViewModel
{
    /// <summary>
    /// Presentation model of the user log.
    /// </summary>
    public class UserLog : ViewModelBase, IDisposable
    {
        #region fields

        private readonly ObservableCollection<LogWarning> _warnings = new ObservableCollection<LogWarning>();
        private readonly List<LogWarning> _selectedWarnings = new List<LogWarning>();
        private ICommand _copyCommand;

        #endregion fields


        #region properties

        /// <summary>
        /// Gets the warnings.
        /// </summary>
        /// <value>The warnings.</value>
        public ObservableCollection<LogWarning> Warnings
        {
            get
            {
                return _warnings;
            }
        }

        /// <summary>
        /// Gets the selected warnings.
        /// </summary>
        /// <value>The selected warnings.</value>
        public List<LogWarning> SelectedWarnings
        {
            get
            {
                return _selectedWarnings;
            }
        }

        #endregion properties


        #region c-tors

        /// <summary>
        /// Initializes a new instance of the <see cref="UserLog" /> class.
        /// </summary>
        public UserLog()
        {
            _copyCommand = new RelayCommand(OnCopyWarnings);

            // Counters are 1-based so the first row gets odd numbering and the plain colour.
            int index = 0;
            foreach (Warning warning in Global.Warnings)
                Warnings.Add(new LogWarning(warning, ++index));
            // Subscribing after copying the existing warnings keeps the initial rows from being
            // added twice.
            Global.Warnings.CollectionChanged += Warnings_CollectionChanged;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="UserLog" /> class.
        /// </summary>
        ~UserLog()
        {
            // The static collection holds a reference to this handler, so this only runs once that
            // subscription is gone elsewhere (Dispose, when the log window closes).
            Global.Warnings.CollectionChanged -= Warnings_CollectionChanged;
        }

        /// <summary>
        /// Ends the subscription to the global warnings, so this instance and its rows can go.
        /// </summary>
        public void Dispose()
        {
            Global.Warnings.CollectionChanged -= Warnings_CollectionChanged;
        }

        #endregion c-tors


        #region commands

        /// <summary>
        /// Gets the copy warnings command.
        /// </summary>
        /// <value>The copy warnings command.</value>
        public ICommand CopyCommand
        {
            get { return _copyCommand; }
        }

        /// <summary>
        /// Called when the copy warnings command was executed.
        /// </summary>
        /// <param name="par">The par.</param>
        private void OnCopyWarnings(object par)
        {
            string copydata = "";
            // Copy follows time order rather than selection order, so clicking rows in any order
            // gives a chronological text.
            foreach (LogWarning warning in SelectedWarnings.OrderBy(w => w.Timestamp))
            {
                copydata += warning.Timestamp.ToString() + " " + warning.Text;
                if (warning.Path != null)
                    copydata += Environment.NewLine + warning.Path;
                copydata += Environment.NewLine + Environment.NewLine;
            }

            // An empty selection puts an empty string on the clipboard.
            Clipboard.SetData(DataFormats.Text, copydata);
        }

        #endregion commands


        #region event handler

        /// <summary>
        /// Handles the CollectionChanged event of the Warnings control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs" /> instance containing the event data.</param>
        private void Warnings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // During shutdown there is no application left to dispatch to, so late notifications
            // are dropped.
            if (Application.Current == null)
                return;

            // The source collection may change off the UI thread; rows are added through the
            // dispatcher because the bound ObservableCollection must only be modified on the
            // thread that owns the view.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // Counting resumes from the current row count, so numbering continues the 1-based
                // sequence begun in the constructor: with 5 rows, two new warnings get counters 6
                // and 7 and the alternating colours stay in step.
                int index = Warnings.Count;
                // Only added items are handled; NewItems is null for Reset or Remove
                // notifications, and those changes are not reflected in this log.
                if (e.NewItems == null)
                    return;
                foreach (Warning warning in e.NewItems)
                    Warnings.Add(new LogWarning(warning, ++index));
            }));
        }

        #endregion event handler


        #region Nested type: LogWarning

        /// <summary>
        /// Presentation model of logged warnings.
        /// </summary>
        public class LogWarning : ViewModelBase
        {
            private bool _isSelected;

            #region properties

            /// <summary>
            /// Gets or sets the warning.
            /// </summary>
            /// <value>The warning.</value>
            public Warning Warning { get; set; }

            /// <summary>
            /// Gets or sets the counter.
            /// </summary>
            /// <value>The counter.</value>
            public int Counter { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is selected.
            /// </summary>
            /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
            public bool IsSelected
            {
                get
                {
                    return _isSelected;
                }
                set
                {
                    _isSelected = value;
                    OnChanged("IsSelected");
                    // ShowSecondColor depends on IsSelected, so the view must be told to re-read
                    // it as well.
                    OnChanged("ShowSecondColor");
                }
            }

            /// <summary>
            /// Gets a value indicating whether [show second color].
            /// </summary>
            /// <value><c>true</c> if [show second color]; otherwise, <c>false</c>.</value>
            public bool ShowSecondColor
            {
                get
                {
                    // Even rows get the second colour, but selection overrides it so a selected
                    // row shows the selection colour instead; an empty log or counter 0 never
                    // occurs since counters start at 1.
                    return Counter%2 == 0 && !IsSelected;
                }
            }

            /// <summary>
            /// Gets the image.
            /// </summary>
            /// <value>The image.</value>
            public BitmapImage Image
            {
                get
                {
                    return WarningTools.GetImage(Warning);
                }
            }

            /// <summary>
            /// Gets the timestamp.
            /// </summary>
            /// <value>The timestamp.</value>
            public DateTime Timestamp
            {
                get
                {
                    return Warning.Timestamp;
                }
            }

            /// <summary>
            /// Gets the text.
            /// </summary>
            /// <value>The text.</value>
            public string Text
            {
                get
                {
                    string text = WarningTools.GetLocalizedDescription(Warning);
                    // The error code is appended only when present, e.g. "Text - Error code: 5".
                    if (Warning.ErrorCode.HasValue)
                        text += " - " + Strings.ErrorCode + ": " + Warning.ErrorCode;
                    return text;
                }
            }

            /// <summary>
            /// Gets the path.
            /// </summary>
            /// <value>The path.</value>
            public string Path
            {
                get
                {
                    // An empty element is turned into null so callers need only one check for "no
                    // item".
                    if (String.IsNullOrEmpty(Warning.Element))
                        return null;
                    return Warning.Element;
                }
            }

            #endregion properties


            /// <summary>
            /// Initializes a new instance of the <see cref="LogWarning" /> class.
            /// </summary>
            /// <param name="warning">The warning.</param>
            /// <param name="count">The count.</param>
            public LogWarning(Warning warning, int count)
            {
                Warning = warning;
                Counter = count;
            }
        }

        #endregion Nested type: LogWarning
    }
}
