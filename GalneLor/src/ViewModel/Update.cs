/*
 * Downloads an update, verifies it and starts it. UpdateCmd leads to DownloadUpdate, which targets
 * a file in Global.UpdateFolder and downloads it asynchronously with WebClient. Progress events
 * feed DownloadProgress, and the completion handler calls ProcessUpdate. ProcessUpdate checks the
 * file's CRC-32 against the value in UpdateFileInfo, starts the file with /silent and then calls
 * MainDM.OnExit. Any failure along the way sets HasError and leaves the update unstarted.
 */
using DamienG.Security.Cryptography;
using GalneLor.Resources;
using GalneLor.Tools;
using GalneLor.Wrapper;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace GalneLor.ViewModel
{
    using Common.Tools;
    using GalneLor.Data;
    using GalneLor.Logging;
    using System.ComponentModel;
    using System.Net;


    public class Update : ViewModelBase
    {
        private UpdateFileInfo UpdateInfo { get; set; }
        private IFileSystemService _fileSystemService;

        public string CurrentFile { get; private set; }
        private bool _isDownloading = false;
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set { _isDownloading = value; OnChanged("IsDownloading"); }
        }

        private bool _hasError = false;
        public bool HasError
        {
            get { return _hasError; }
            set { _hasError = value; OnChanged("HasError"); }
        }

        private int _downloadProgress = 0;

        public int DownloadProgress
        {
            get { return _downloadProgress; }
            set { _downloadProgress = value; OnChanged("DownloadProgress"); }
        }

        public Update(UpdateFileInfo info)
        {
            _fileSystemService = Global.Resolve<IFileSystemService>();
            UpdateCmd = new RelayCommand(OnUpdate);
            UpdateInfo = info;
        }

        public ICommand UpdateCmd { get; set; }

        private void OnUpdate(object par)
        {
            DownloadUpdate();
        }

        private void DownloadUpdate()
        {
            // A second command while a download is running is ignored.
            if (IsDownloading)
                return;

            Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "Downloading update " + UpdateInfo.Version);

            HasError = false;
            string targetFile = Path.Combine(Global.UpdateFolder, UpdateInfo.Name);
            // The name from the update info must resolve inside the update folder; otherwise
            // nothing is downloaded.
            if (!IsInsideFolder(Global.UpdateFolder, targetFile))
            {
                Log.WriteWarning(GalneLor.Data.Global.LOG_SOURCE, "Update file name is not inside the update folder: " + UpdateInfo.Name);
                HasError = true;
                return;
            }

            IsDownloading = true;
            CurrentFile = targetFile;

            WebClient webClient = new WebClient();
            webClient.DownloadFileCompleted += WebDownloadFileCompleted;
            webClient.DownloadProgressChanged += WebDownloadProgressChanged;
            // The URL is the main URL string with the update path appended as is.
            webClient.DownloadFileAsync(new Uri(Global.MainURL + UpdateInfo.Path), CurrentFile);
        }

        /// <summary>
        /// Compares fully resolved paths, ignoring case. The root gets a trailing separator so a
        /// sibling folder cannot match by prefix: with folder C:\Upd, C:\Upd2\x.exe fails, and a
        /// name like ..\x.exe that resolves to C:\x.exe fails too. An empty folder means the
        /// current directory, and a path GetFullPath cannot resolve yields false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ProcessUpdate(string file)
        {
            Log.Trace(Data.Global.LOG_SOURCE, "Processing update " + file);

            if (!string.IsNullOrEmpty(UpdateInfo.CRC))
            {
                Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "Update server crc: " + UpdateInfo.CRC);
               
                Crc32 crcCalculator = new Crc32();
                string calculatedCRC = "";
                try
                {
                    // The hash bytes are reversed, read as a signed Int32 and printed in decimal,
                    // so the server value must use that form, which can be negative.
                    using (FileStream fileStream = _fileSystemService.OpenFile(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                        calculatedCRC = BitConverter.ToInt32(crcCalculator.ComputeHash(fileStream).Reverse().ToArray(), 0).ToString();
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened or read counts as a failed check.
                    Log.WriteError(GalneLor.Data.Global.LOG_SOURCE, "Error checking update crc: " + ex.ToString());
                    HasError = true;
                    return;
                }
                Log.Trace(GalneLor.Data.Global.LOG_SOURCE, "Calculated local crc: " + calculatedCRC);

                // The match is an exact, case-sensitive string comparison.
                if (!UpdateInfo.CRC.Equals(calculatedCRC))
                {
                    HasError = true;
                    Log.WriteWarning(GalneLor.Data.Global.LOG_SOURCE, "Update CRCs are not equal!");
                    return;
                }
            }
            else
            {
                // An update whose server info has no checksum is not run.
                HasError = true;
                Log.WriteWarning(GalneLor.Data.Global.LOG_SOURCE, "Update has no crc!");
                return;
            }

            // The verified file is run with the /silent argument, and the application exits right
            // after starting it, without waiting for it to finish.
            Process updateProcess = new Process();
            updateProcess.StartInfo.FileName = file;
            updateProcess.StartInfo.Arguments = " /silent";
            updateProcess.Start();

            Data.Global.MainDM.OnExit(null);
        }

        private void WebDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgress = e.ProgressPercentage;
        }

        private void WebDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The download has ended either way, so a failed one can be retried.
            IsDownloading = false;
            // A failed or cancelled download sets HasError and skips verification.
            if (e.Error != null || e.Cancelled)
            {
                HasError = true;
                return;
            }

            DownloadProgress = 100;
            ProcessUpdate(CurrentFile);
        }
    }
}
