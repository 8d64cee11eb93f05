/*
 * Mirrors the status of an IOfflineManager for a progress view: the constructor takes the
 * manager's current StatusInfo and subscribes to StatusChanged, each event replaces ProgressInfo,
 * and Stop removes the handler.
 */
using GalneLor.Common.Synchronization;
using GalneLor.Logging;
using GalneLor.Offline;
using GalneLor.Resources;
using System;
using System.IO;

namespace GalneLor.ViewModel
{
    public class SyncProgress : ViewModelBase
    {
        private StatusInformation _progressInfo;
        public StatusInformation ProgressInfo
        {
            get { return _progressInfo; }
            // CurrentElement and CurrentProgress are derived from ProgressInfo, so their changes
            // are raised here too.
            set { _progressInfo = value; OnChanged("ProgressInfo"); OnChanged("CurrentElement"); OnChanged("CurrentProgress"); }
        }

        public String CurrentElement
        {
            get {
                
                if(ProgressInfo == null)
                    return "";

                if (string.IsNullOrEmpty(ProgressInfo.CurrentElement))
                    return "";
                
                // Only the file name is shown: C:\data\report.txt gives report.txt.
                return Path.GetFileName(ProgressInfo.CurrentElement);
            }
        }

        public double CurrentProgress
        {
            get
            {
                // Without status information the bar shows as complete.
                if (ProgressInfo == null)
                    return 100;

                return ProgressInfo.CurrentProgress;
            }
        }

        private IOfflineManager _manager;
        public SyncProgress(IOfflineManager manager)
        {
            _manager = manager;
            ProgressInfo = _manager.StatusInfo;
            _manager.StatusChanged += Manager_ProgressChanged;
        }

        /// <summary>
        /// Until this is called, the manager keeps a reference to this instance through its event.
        /// </summary>
        public void Stop()
        {
            _manager.StatusChanged -= Manager_ProgressChanged;
        }

        private void Manager_ProgressChanged(object sender, StatusInformation progress)
        {
            ProgressInfo = progress;
        }
    }
}
