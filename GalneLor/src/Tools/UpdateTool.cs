/*
 * Checks for newer client builds and for whether the running version is still accepted, on demand
 * and from an hourly timer. CheckForUpdates downloads version.xml asynchronously, ParseXMLFile
 * reads it into an UpdateFileInfo, and a newer version opens the Update window. CheckClientVersion
 * asks the REST service about the current version and may stop all connections and exit. The timer
 * repeats each check once a day has passed since its last successful run, tracked in
 * lastUpdateCheck and lastVersionCheck.
 */
using GalneLor.Logging;
using GalneLor.Data;
using GalneLor.Resources;
using GalneLor.Views;
using GalneLor.Views.Controls;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Timers;
using System.Windows;
using System.Xml;

namespace GalneLor.Tools
{
    public class UpdateTool
    {
        /// <summary>
        /// One hour in milliseconds: 60 × 60 × 1000.
        /// </summary>
        private const double DurationMs = 3600000;

        public bool IsUpdateCheckDisabled { get; set; }
        public bool IsVersionCheckDisabled { get; set; }

        private System.Timers.Timer timer;
        /// <summary>
        /// Both start at construction time, so the timer's first checks come about a day after the
        /// tool is created, not at its first tick.
        /// </summary>
        private DateTime lastUpdateCheck = DateTime.Now;
        private DateTime lastVersionCheck = DateTime.Now;

        public UpdateTool() { }

        public void CheckForUpdates(bool silent)
        {
            if (IsUpdateCheckDisabled)
            {
                return;
            }

            string infoFile = Global.UpdateInfoURL64;
            // A 4-byte pointer means a 32-bit process, which fetches the 32-bit info file instead
            // of the 64-bit one.
            if (IntPtr.Size == 4)
            {
                infoFile = Global.UpdateInfoURL32;
            }

            string targetFile = Path.Combine(Global.UpdateFolder, "version.xml");
                        WebClient webClient = new WebClient();
            // A failed download, an unreadable file and an up-to-date version all end in the same
            // no-update message, shown only when silent is false.
            webClient.DownloadFileCompleted += ((object s, AsyncCompletedEventArgs e) =>
            {
                if (e.Error != null)
                {
                    if (!silent)
                    {
                        DOWMessageBox.ShowDialog(Strings.Update_NoNewUpdate, Strings.Title, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    }
                    return;
                }

                UpdateFileInfo info = ParseXMLFile(targetFile);
                Version currentVersion = GalneLor.Common.RegistryHelper.GetCurrentVersion();

                if (info == null || currentVersion == null)
                {
                    if (!silent)
                    {
                        DOWMessageBox.ShowDialog(Strings.Update_NoNewUpdate, Strings.Title, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    }
                    return;
                }
                                // Set only after the file parsed and a version was read, so a
                                // failed attempt is retried at the next hourly tick.
                                lastUpdateCheck = DateTime.Now;

                // An update is offered only when the current version is strictly lower: 2.3.1
                // against 2.3.1 returns here, against 2.4.0 goes on.
                if (currentVersion.CompareTo(info.Version) >= 0)
                {
                    if (!silent)
                    {
                        DOWMessageBox.ShowDialog(Strings.Update_NoNewUpdate, Strings.Title, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    }
                    return;
                }

                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // The Update window is created through the application dispatcher so it runs
                    // on the UI thread even when the download completes on another thread, as
                    // after a timer-started check.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GalneLor.Views.Update window = new Update(info);
                        window.ShowDialog();
                    });
                }
            });
            
            webClient.DownloadFileAsync(new Uri(Global.MainURL + infoFile), targetFile);
        }

        /// <summary>
        /// Expects a root element with a version attribute whose first child has name, crc and size
        /// attributes and the download path as its text. A missing attribute or bad version throws
        /// and is logged; a non-numeric size returns null without logging; the caller gets null
        /// either way.
        /// </summary>
        public UpdateFileInfo ParseXMLFile(string file)
        {
            try
            {
                UpdateFileInfo updateFileInfo = new UpdateFileInfo();

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = null;
                settings.DtdProcessing = DtdProcessing.Parse;

                XmlDocument doc = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    doc.Load(reader);
                }


                var root = doc.DocumentElement;

                string sVersion = root.Attributes["version"].Value;
                updateFileInfo.Version = Version.Parse(sVersion);

                var fileNode = root.FirstChild;

                updateFileInfo.Name = fileNode.Attributes["name"].Value;
                updateFileInfo.CRC = fileNode.Attributes["crc"].Value;
                updateFileInfo.Path = fileNode.InnerText.Trim();

                string sSize = fileNode.Attributes["size"].Value;
                long size = 0;
                if (!long.TryParse(sSize, out size))
                {
                    return null;
                }
                updateFileInfo.Size = size;

                return updateFileInfo;
            }
            catch (Exception ex)
            {
                Log.WriteError(Global.LOG_SOURCE, ex.ToString());
                return null;
            }
        }

        public void StartUpdateChecker()
        {
            // The timer starts unless both checks are disabled; each check still tests its own
            // flag when the timer fires.
            if (!(IsUpdateCheckDisabled && IsVersionCheckDisabled))
            {
                timer = new System.Timers.Timer(DurationMs);
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }

        public void StopUpdateChecker()
        {
            if (timer == null)
            {
                return;
            }
            timer.Stop();
        }

        /// <summary>
        /// Returns false only for an INVALID version, after stopping all connections, telling the
        /// user and exiting; a disabled check, a missing version or no answer from the service all
        /// count as valid.
        /// </summary>
        public bool CheckClientVersion()
        {
            if (IsVersionCheckDisabled)
            {
                return true;
            }

            var version = GalneLor.Common.RegistryHelper.GetCurrentVersion()?.ToString();
            if (String.IsNullOrWhiteSpace(version))
            {
                return true;
            }

            var result = Global.Resolve<RalraRo.Rest.RestService>().CheckWindowsClientVersion(version);
            if (result == null)
            {
                return true;
            }

            lastVersionCheck = DateTime.Now;

            // A deprecated version only warns, and only when the service sent an expiration date,
            // which replaces "???" in the text in the current culture's short date format.
            if (result.State == RalraRo.Rest.Json.ClientVersionState.DEPRECATED
                && result.ExpirationDate.HasValue)
            {
                var dateString = result.ExpirationDate.Value.ToString("d");
                var message = Strings.VersionCheck_Deprecated.Replace("???", dateString);

                DOWMessageBox.ShowDialog(message, Strings.Warning, DOWMessageBox.Buttons.Ok,
                    DOWMessageBox.Icons.None);
            }
            else if (result.State == RalraRo.Rest.Json.ClientVersionState.INVALID)
            {
                var message = Strings.VersionCheck_Expired;

                var connectionManager = Global.Resolve<IUiConnectionManager>();
                connectionManager.StopAll();

                DOWMessageBox.ShowDialog(message, Strings.Warning, DOWMessageBox.Buttons.Ok,
                    DOWMessageBox.Icons.None);

                Global.MainDM.Exit();
                return false;
            }

            return true;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (NeedsDateToBeChecked(lastVersionCheck))
            {
                CheckClientVersion();
            }

            if (NeedsDateToBeChecked(lastUpdateCheck))
            {
                CheckForUpdates(true);
            }
        }

        private bool NeedsDateToBeChecked(DateTime date)
        {
            // True once at least a full day has passed, for example 24 hours after the last check.
            if ((DateTime.Now - date).TotalDays >= 1.0)
            {
                return true;
            }
            return false;
        }
    }

    public class UpdateFileInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public string CRC { get; set; }
        public string Path { get; set; }
        public Version Version { get; set; }
    }
}
