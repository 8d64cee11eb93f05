#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Resources;

#endregion

namespace GalneLor.Views.Controls
{
    /// <summary>
    /// Interaktionslogik für UiConnectionControl.xaml
    /// </summary>
    public partial class UiConnectionControl : UserControl, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Starts true so the grid is enabled. It is only false while a rename or login check is
        /// running.
        /// </summary>
        private bool _isConnectionAvailable = true;

        private readonly IUiConnectionManager _connectionManager;
        private readonly IFileSystemService _fileSystemService;

        #endregion Fields

        #region CTor

        /// <summary>
        /// Initializes a new instance of the <see cref="UiConnectionControl" /> class.
        /// </summary>
        public UiConnectionControl()
        {
            InitializeComponent();
            Root.DataContext = this;
            _connectionManager = Global.Resolve<IUiConnectionManager>();
            _fileSystemService = Global.Resolve<IFileSystemService>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this instance is connection available; in other words
        /// is connectionName valid or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is connection available; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnectionAvailable
        {
            get { return _isConnectionAvailable; }
            set
            {
                _isConnectionAvailable = value;
                OnChanged(nameof(IsConnectionAvailable));
            }
        }

        /// <summary>
        /// Gets or sets the drive Online, which is set by the user, when synchronization is switche off.
        /// </summary>
        /// <value>
        /// The drive online.
        /// </value>
        public string DriveOnline
        {
            get
            {
                // A null or empty drive shows as an empty string, and the header then reads "()".
                if (String.IsNullOrEmpty(Connection.Drive))
                {
                    return "";
                }

                // Only the first character is used, so a stored "E" becomes "E:\".
                return Connection.Drive[0] + ":\\";
            }
            set
            {
                // Stores the bare letter, "E:\" becomes "E". The header embeds DriveOnline, so it
                // is refreshed as well.
                Connection.Drive = value.Replace(":\\", "");
                OnChanged(nameof(DriveOnline));
                OnChanged(nameof(ConnectionHeader));
            }
        }

        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        /// <value>
        /// The name of the connection.
        /// </value>
        public string ConnectionName
        {
            get { return Connection.Name; }
            set
            {
                var newValue = value;
                // Compares with the trimmed input. Raising the change here makes the text box show
                // the stored name again, so "Work " shows as "Work".
                if (String.Equals(Connection.Name, newValue.Trim()))
                {
                    OnChanged(nameof(ConnectionName));
                    return;
                }

                // IsEnabled of the whole grid is bound to this, so the control is locked while the
                // checks and dialogs run. Every early exit re-enables it and raises ConnectionName
                // so the text box reverts to the stored name.
                IsConnectionAvailable = false;

                if (_fileSystemService.ContainsInvalidChars(newValue.Trim())
                    || String.IsNullOrWhiteSpace(newValue.Trim()))
                {
                    DOWMessageBox.ShowDialog(
                        Strings.Warning_ConnectionNameInvalidChars.Replace("???", newValue.Trim()),
                        Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    OnChanged(nameof(ConnectionName));
                    IsConnectionAvailable = true;
                    return;
                }

                if (_connectionManager.IsConnectionNameExisting(newValue.Trim()))
                {
                    DOWMessageBox.ShowDialog(Strings.Warning_ConnectionNameAlreadyExisting.Replace("???", newValue.Trim()),
                        Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    OnChanged(nameof(ConnectionName));
                    IsConnectionAvailable = true;
                    return;
                }

                // Rename has to succeed before Name is assigned. If it returns false, the
                // connection keeps its old name.
                if (!Connection.Rename(newValue.Trim()))
                {
                    DOWMessageBox.ShowDialog(Strings.Warning_ConnectionNameMoveError, Strings.Error,
                        DOWMessageBox.Buttons.Ok,
                        DOWMessageBox.Icons.None);
                    OnChanged(nameof(ConnectionName));
                    IsConnectionAvailable = true;
                    return;
                }

                IsConnectionAvailable = true;
                Connection.Name = newValue.Trim();

                OnChanged(nameof(ConnectionName));
                OnChanged(nameof(ConnectionHeader));
            }
        }

        /// <summary>
        /// Gets the header of the connection controll.
        /// </summary>
        /// <value>
        /// The connection header.
        /// </value>
        public string ConnectionHeader
        {
            // Example: drive "E" and name "Work" give "(E:\)   Work".
            get { return $"({DriveOnline})   {ConnectionName}"; }
        }

        /// <summary>
        /// Gets or sets the connection login.
        /// </summary>
        /// <value>
        /// The connection login.
        /// </value>
        public string ConnectionLogin
        {
            get { return Connection.Login; }
            set
            {
                // Unlike the name, the login is compared and stored without trimming.
                if (String.Equals(Connection.Login, value))
                {
                    OnChanged(nameof(ConnectionLogin));
                    return;
                }

                IsConnectionAvailable = false;

                if (_connectionManager.IsConnectionLoginExisting(value))
                {
                    DOWMessageBox.ShowDialog(Strings.Warning_ConnectionLoginAlreadyExisting.Replace("???", value),
                        Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                    IsConnectionAvailable = true;
                    OnChanged("ConnectionLogin");
                    return;
                }

                // When sync data exists, the setter does not assign the login. The change only
                // happens if the user confirms in AskForLoginChange.
                if (Connection.DoesSyncExist())
                {
                    try
                    {
                        AskForLoginChange(value);
                    }
                    finally
                    {
                        IsConnectionAvailable = true;
                    }
                    return;
                }

                IsConnectionAvailable = true;
                Connection.Login = value;
                OnChanged("ConnectionLogin");
            }
        }

        /// <summary>
        /// Displays the a Dialog which ask the user if he really wants to perform a login change.
        /// </summary>
        /// <param name="newLogin">The new login.</param>
        private void AskForLoginChange(string newLogin)
        {
            bool? result =
                DOWMessageBox.ShowDialog(
                    Strings.Warning_ConnectionLoginChange.Replace("???", Connection.Login),
                    Strings.Title, DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.None);

            // Only an explicit yes proceeds. A dialog result of no or null reverts the text box.
            if (result != null && result == true)
            {
                try
                {
                    // The connection stays blocked while its data is deleted. The finally block
                    // releases it and shows the connection's login even if DeleteAll throws. The
                    // login only changes when DeleteAll returns true.
                    Connection.IsBlocked = true;
                    if (Connection.DeleteAll())
                    {
                        Connection.Login = newLogin;
                    }
                }
                finally
                {
                    Connection.IsBlocked = false;
                    OnChanged(nameof(ConnectionLogin));
                }
            }
            else
            {
                OnChanged(nameof(ConnectionLogin));
            }
        }

        #region DP "CONNECTION"

        public static readonly DependencyProperty ConnectionProperty =
            DependencyProperty.Register("Connection", typeof (IUiConnection), typeof (UiConnectionControl),
                new FrameworkPropertyMetadata(OnConnectionChanged));

        public IUiConnection Connection
        {
            get { return (IUiConnection) GetValue(ConnectionProperty); }
            set { SetValue(ConnectionProperty, value); }
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so it is copied here whenever Connection changes.
        /// A null connection clears the box. All the control's own properties are announced.
        /// </summary>
        public static void OnConnectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (UiConnectionControl) d;
            var connection = e.NewValue as IUiConnection;

            if (connection != null)
            {
                control.ConnectionPasswordBox.Password = connection.Password;
            }
            else
            {
                control.ConnectionPasswordBox.Password = "";
            }
            // The bindings to the control's own properties read the new connection.
            control.OnChanged(string.Empty);
        }

        #endregion

        #region DP "AVAILABLEDRIVES"

        /// <summary>
        /// Calculates the availble drives.
        /// </summary>
        public List<string> AvailableDrives
        {
            // The list is built again on every read and is passed the current drive.
            // DropDownOpened raises a change so the ComboBox reads a fresh list.
            get { return _connectionManager.GetAvailableDrives(DriveOnline); }
        }

        #endregion

        #endregion Properties

        protected void OnChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Typed passwords are written straight to the connection. Without a connection they
            // are dropped.
            if (Connection != null)
            {
                Connection.Password = (sender as PasswordBox).Password;
            }
        }

        private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box signs in, passing true to LoginAsync. The login button
            // passes false.
            if (e.Key == Key.Return)
            {
                await Connection.LoginAsync(true);
            }
        }

        private async void SwitchSynchronization_Click(object sender, RoutedEventArgs e)
        {
            // The login check runs before switching. Afterwards the connection is logged out if
            // nothing is left connected.
            Connection.CheckLogin(false);
            await Connection.SwitchSynchronizationAsync(true, false);
            await PostSwitchConnectionLogout();
        }

        private async void SwitchDAM_Click(object sender, RoutedEventArgs e)
        {
            // These handlers serve both the header toggles and the expanded toggles.
            await Connection.SwitchDAMAsync(true, true);
            await PostSwitchConnectionLogout();
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            Connection.ShowOptionsWindow();
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            await _connectionManager.DeleteConnection(Connection);
        }

        private void ConnectionPasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ConnectionPasswordBox.SelectAll();
        }

        private async void SelectSyncFolders_Click(object sender, RoutedEventArgs e)
        {
            await Connection.ShowMapping();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // One button serves as both sign in and sign out, chosen by the current IsLoggedIn
            // state.
            if (!Connection.IsLoggedIn)
            {
                await Connection.LoginAsync(false);
            }
            else
            {
                await Connection.LogoutAsync();
            }
        }

        /// <summary>
        /// Handles the DropDownOpened event of the ComboBox control and ensures
        /// an up to date list of available drives.
        /// Fired by WPF
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            OnChanged(nameof(AvailableDrives));
        }

        private async Task PostSwitchConnectionLogout()
        {
            // Logs out only when the connection is still logged in and IsOneConnected is false.
            if (!Connection.IsOneConnected && Connection.IsLoggedIn)
            {
                await Connection.LogoutAsync();
            }
        }
    }
}
