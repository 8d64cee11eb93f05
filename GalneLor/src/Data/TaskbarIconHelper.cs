/*
 * Runs a background STA thread that, about once a second, reads the synchronization status from
 * the connection manager, writes a tooltip text to the main data model and picks a tray icon.
 * Recent unhandled warnings override the sync status when choosing the icon: an error gives Error,
 * other warnings give Warning, and otherwise the result is Synchronized, Unsynchronized while
 * syncing, or None. Icons are swapped on the TaskbarIcon's dispatcher and only when they change.
 * StopThread only sets a flag, so the loop ends after its current pass; StartThread waits for an
 * old loop before starting a new one. TaskbarIcon must be set from outside before icons or
 * balloons appear.
 */
using GalneLor.Common.Synchronization;
using GalneLor.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalneLor.Data;
using System.Windows.Media.Imaging;
using GalneLor.Views.Controls;
using H.NotifyIcon;
using System.Windows.Controls.Primitives;
using GalneLor.Logging;
using GalneLor.Common;
using GalneLor.Tools;
using GalneLor.Common.Tools;
using System.Drawing;

namespace GalneLor.Data
{
    /// <summary>
    /// Überwacht den Icon States, als eigenen Thread!
    /// </summary>
    public class TaskbarIconHelper
    {
        /// <summary>
        /// Volatile, so the loop thread sees a stop request set from another thread instead of a
        /// cached value.
        /// </summary>
        private volatile bool _shouldStop;
        public TaskbarIcon TaskbarIcon { get; set; }
        private Thread runThread;
        /// <summary>
        /// The shared IconHelper icon whose copy the tray shows, so the polling loop sets it once.
        /// </summary>
        private Icon shownIcon;

        /// <summary>
        /// Enumerated from the loop thread on every pass in GetWarningLevel.
        /// </summary>
        public IEnumerable<Common.Warning> Warnings { get; internal set; }
        public TimeSpan WarningTimeout { get; set; }

        /// <summary>
        /// Length limit handed to the path shortener for the current element in the tooltip.
        /// </summary>
        private const int maxPathLength = 50;

        private IUiConnectionManager ConnectionManager { get; set; }
        private MainDataModel Dowmodel {get; set;}
        private OfflinePathConverter PathConverter { get; set; }

        /// <summary>
        /// Used only as switch cases in this class; the numbers themselves are never compared.
        /// </summary>
        public enum IconLevel
        {
            None = 0,
            Synchronized = 1,
            Unsynchronized = 2,
            Warning = 20,
            Error = 30
        }

        private readonly string TextPrepareSync = Strings.Status_PreparingSynchronization;
        private readonly string TextSynchronizing = Strings.Status_Synchronizing;
        private readonly string TextSynchronized = Strings.Status_Synchronized;
        private readonly string TextProgress = Strings.Progress;

        public TaskbarIconHelper(IEnumerable<Common.Warning> warnings, IUiConnectionManager connectionManager, MainDataModel passedDowmodel)
        {
            TaskbarIcon = null;
            ConnectionManager = connectionManager;
            Warnings = warnings;
            WarningTimeout = new TimeSpan(0, 1, 0);
            Dowmodel = passedDowmodel;

            // Built with two null arguments and used here only to shorten the current element's
            // path.
            PathConverter = new OfflinePathConverter(null, null);
        }

        public void StartThread()
        {          
            // On restart the old loop is told to stop and joined, which can take up to its
            // one-second sleep plus one pass. The flag is cleared only after Join, since clearing
            // it earlier could let the old loop keep running next to the new one.
            if (runThread != null)
            {
                StopThread();
                runThread.Join();

                _shouldStop = false;
            }

            runThread = new Thread(Run);
            runThread.Priority = ThreadPriority.BelowNormal;
            // The apartment state has to be set before Start; SetApartmentState throws on a thread
            // that is already running.
            runThread.SetApartmentState(ApartmentState.STA);
            runThread.Start();
        }

        public void StopThread()
        {
            _shouldStop = true;
        }

        private void Run()
        {
            while (!_shouldStop)
            {
                // Sleeping before the work means the first update appears about a second after
                // start, and a stop request takes effect within one pass.
                Thread.Sleep(1000);
                SynchronizationStatus status = ConnectionManager.CurrentSyncStatus;
                switch (status)
                {
                    case SynchronizationStatus.Synchronized:
                        {
                            StatusInformation info = ConnectionManager.GetSynchronizationStatusInfo();
                            // The "synchronized" text shows only when the folder is synchronized
                            // without errors and nothing runs. Otherwise the tooltip is blank.
                            if (info.HasErrorPull || info.HasErrorPush || info.IsRunning || !info.IsSynchronizedWithoutError)
                            {
                                Dowmodel.ToolTipText = string.Empty;
                            }
                            else
                            {
                                Dowmodel.ToolTipText = TextSynchronized;
                            }
                            break;
                        }
                    case SynchronizationStatus.Synchronizing:
                        {
                            string statusText = TextSynchronizing;

                            StatusInformation info = ConnectionManager.GetSynchronizationStatusInfo();
                            // With a current element its shortened path is appended to the
                            // synchronizing text; without one the text is replaced by the
                            // preparing text rather than extended.
                            if (info.CurrentElement != null)
                            {
                                statusText += Environment.NewLine + PathConverter.GetShortenedPathForMouseOver(maxPathLength, info.CurrentElement);    
                            }
                            else
                            {
                                statusText = TextPrepareSync;
                            }

                            // Progress shows only for values from 0 up to but not including 100.
                            // For example 42.5 becomes 0.425 and prints as "42.5%" with the
                            // "0.##%" format, while 100 or a negative value leaves the progress
                            // line out.
                            if ( 100d > info.CurrentProgress && 0d <= info.CurrentProgress)
                            {
                                statusText += Environment.NewLine + TextProgress + ":" + (info.CurrentProgress / 100d).ToString("0.##%");
                            }

                            Dowmodel.ToolTipText = statusText;
                            break;
                        }
                    default:
                        {
                            Dowmodel.ToolTipText = string.Empty;
                            break;
                        }
                }

                // Recomputed on every pass; SetIconOverlay skips the dispatcher call when the
                // chosen icon is already shown.
                IconLevel iconLevel = GetIconLevel();
                SetIconOverlay(iconLevel);                     
            }
        }

        public IconLevel GetIconLevel()
        {
            // Gets 0, 1 or 2 from GetWarningLevel; 0 falls through to the sync status.
            int warningLevel = GetWarningLevel();
            if (warningLevel == 1)
            {
                return IconLevel.Warning;
            }
            else if (warningLevel == 2)
            {
                return IconLevel.Error;
            }

            SynchronizationStatus status = ConnectionManager.CurrentSyncStatus;
            switch (status)
            {
                case SynchronizationStatus.Synchronized:
                    {
                        return IconLevel.Synchronized;
                    }
                case SynchronizationStatus.Synchronizing:
                    {
                        return IconLevel.Unsynchronized;
                    }
            }

            return IconLevel.None;
        }

        /// <summary>
        /// Walks the unhandled warnings from the end of the collection toward the start and stops
        /// at the first one older than WarningTimeout. The first error inside the window returns 2
        /// at once, and any other warning sets 1. With a one-minute timeout, a warning 10 s old
        /// followed by an error 30 s old gives 2. A warning 10 s old followed by an error 2 min old
        /// gives 1, because the walk stops at the older error.
        /// </summary>
        private int GetWarningLevel()
        { 
            try
            {
                int level = 0;

                List<Common.Warning> list = Warnings.ToList();
                list.Reverse();
                foreach (var w in list.Where(w => !w.Handled)) // newest warnings
                {
                    if (DateTime.Now - w.Timestamp > WarningTimeout)
                    {
                        break;
                    }

                    if (w.IsError)
                    {
                        level = 2;
                        break;
                    }
                    else
                    {
                        level = 1;
                    }
                }

                return level;
            }
            catch (Exception e)
            {
                Log.WriteWarning(Global.LOG_SOURCE, "Exception while getting warning level: " + e.Message);
            }

            // Reached only after an exception; the level then falls back to 1, so the tray shows
            // the Warning icon.
            return 1;
        }

        public void SetIconOverlay(IconLevel level)
        {
            // A level outside the five cases leaves the icon null, and the overload below then
            // keeps the current tray icon.
            Icon icon = null;
            switch (level)
            {
                case IconLevel.None:
                    icon = IconHelper.IconMain;
                    break;
                case IconLevel.Synchronized:
                    icon = IconHelper.IconSynchronized;
                        break;
                case IconLevel.Unsynchronized:
                        icon = IconHelper.IconRefresh;
                        break;
                case IconLevel.Warning:
                        icon = IconHelper.IconWarning;
                        break;
                case IconLevel.Error:
                        icon = IconHelper.IconError;
                        break;
            }

            SetIconOverlay(icon);
        }

        /// <summary>
        /// A null icon, a missing TaskbarIcon or the icon already shown leaves the icon as it is.
        /// Exceptions are swallowed so the polling loop keeps running.
        /// </summary>
        public void SetIconOverlay(Icon icon)
        {
            try
            {
                if (TaskbarIcon != null && icon != null && icon != shownIcon)
                {
                    // Icon belongs to the UI thread, and the icon it replaces is disposed: it
                    // gets a copy of the shared one.
                    TaskbarIcon.Dispatcher.Invoke(() => TaskbarIcon.Icon = (Icon)icon.Clone());
                    // Stores the shared instance, not the clone, so the next pass can compare by
                    // reference and skip an unchanged icon.
                    shownIcon = icon;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses TaskbarIcon directly, so it must be set first; duration is passed on as the
        /// balloon's timeout.
        /// </summary>
        public void ShowBalloonTip(string msg, BitmapImage image = null, int duration = 6000)
        {
            Balloon balloon = new Balloon(msg, image);
            TaskbarIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, duration);
        }
    }
}
