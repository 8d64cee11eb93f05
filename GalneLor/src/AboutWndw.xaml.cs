using GalneLor.Common;
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GalneLor.Properties;

namespace GalneLor
{
    /// <summary>
    /// Interaction logic for AboutWndw.xaml
    /// </summary>
    public partial class AboutWndw : Window
    {
        public AboutWndw()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public string CurrentVersion
        {
            get
            {
                var version = RegistryHelper.GetCurrentVersion();
                // A missing version gives an empty string, so no bare "Version " prefix is shown.
                return (version == null) ? "" : "Version " + version;
            }
        }

        public string Copyright
        {
            get
            {
                // The year is read on every get, so it follows the system clock.
                return "Copyright(C) " + DateTime.Now.Year + " Example Vendor GmbH (www.vendor.example)";
            }
        }

        public bool ShowChangeLogOnUpdate
        {
            get
            {
                return Settings.Default.ShowChangeLogOnUpdate;
            }
            set
            {
                Settings.Default.ShowChangeLogOnUpdate = value;
                // Saved on each set, so a change persists without any later save call.
                Settings.Default.Save();
            }
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var changeLog = GetChangeLog();

            // The RTF resource text is encoded as UTF-8 bytes because Selection.Load parses a
            // stream, not a string.
            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(changeLog)))
            {
                rtbChangeLog.Selection.Load(ms, DataFormats.Rtf);
            }
        }

        private string GetChangeLog()
        {
            var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // Only a German UI culture gets the German log; every other language falls back to
            // English.
            if (lang == "de")
            {
                return Properties.Resources.ChangeLog_de;
            }
            else
            {
                return Properties.Resources.ChangeLog_en;
            }
        }
    }
}
