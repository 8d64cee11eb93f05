/*
 * Binds one stored account to two connections built from the same registry data: a cache
 * connection that synchronizes a local folder, and an online connection that is mounted as a
 * drive. Settings properties write through to both connections and to the registry. The
 * constructor wires the connections' events to dialogs, web client links and window handling in
 * this class. CheckLogin probes the server root and sets the login flags. The Switch, Stop and
 * Shutdown methods connect or disconnect either side, and each state change is pushed to bindings
 * through RefreshConnectionState and ConnectionStateChanged.
 */
namespace GalneLor.Data
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using GalneLor.Common;
	using GalneLor.Common.Synchronization;
	using GalneLor.Common.Tools;
	using GalneLor.Events;
	using GalneLor.Logging;
	using GalneLor.Offline;
	using GalneLor.Resources;
	using GalneLor.Tools;
	using GalneLor.Views;
	using GalneLor.WebCommunication;

	/// <summary>
	/// View model for one account. Key identifies the account's registry entry and must be set
	/// before ConnectionRegistryHelper reads or writes anything for this instance.
	/// </summary>
	public class UiConnection : ViewModelBase, IUiConnection
	{
		private IFileSystemService _fileSystemService;
		private IUiConnectionManager _connectionManager;
        private EventPublisher _eventPublisher;
        /// <summary>
        /// These two flags back IsLoggingIn and IsLoggedIn. CanChangeConnection is derived from
        /// both, so each setter also raises a change for it.
        /// </summary>
        private bool _isLoggingIn;
		private bool _isLoggedIn;
		/// <summary>
		/// These in-memory copies are what the getters return. Their setters also write the value
		/// to the registry and push it into the offline connection, so the three copies stay equal
		/// as long as writes go through the properties.
		/// </summary>
		private int _synchronizationUpload;
		private int _synchronizationDownload;
		private ConflictSolvingMode _autoConflictSolving;
        private bool _isConnectingCache;
		private bool _isConnectingDAM;
        private bool _isExpanded;

		/// <summary>
		/// Created in the constructor as ConnectionType.OFFLINE. Many members cast it to
		/// OfflineConnectionImpl and skip their work when the cast yields null.
		/// </summary>
		public Connection CacheConnection
		{
			get;
			set;
		}

		/// <summary>
		/// Created as ConnectionType.WEBDAV. The getters of Name, Login, Password, Drive and the
		/// proxy values read this connection only, even where the setter writes both.
		/// </summary>
		public Connection OnlineConnection
		{
			get;
			set;
		}

		public string Key
		{
			get;
			set;
		}

        /// <summary>
        /// Each window reference is non-null only while that window is open. It is cleared by the
        /// window's Closed handler or by CloseWindows, and a non-null value makes the Show methods
        /// call Activate instead of opening a second window.
        /// </summary>
        public Window FolderTreeWindow
        {
            get;
            set;
        }

		public Window SyncStateWindow
		{
			get;
			set;
		}

		public Window SyncErrorWindow
		{
			get;
			set;
		}

        public Window ConflictWindow
        {
            get;
            set;
        }

		public bool IsLoggingIn
		{
			get { return _isLoggingIn; }
			set
			{
				_isLoggingIn = value;
				OnChanged("IsLoggingIn");
				OnChanged("CanChangeConnection");
			}
		}

		public bool IsLoggedIn
		{
			get { return _isLoggedIn; }
			set
			{
				_isLoggedIn = value;
				OnChanged("IsLoggedIn");
				OnChanged("CanChangeConnection");
			}
		}

		/// <summary>
		/// ShowOptionsWindow checks this. While a login is in progress or done, it first asks the
		/// user to log out.
		/// </summary>
		public bool CanChangeConnection
		{
			get { return !IsLoggedIn && !IsLoggingIn; }
		}

		/// <summary>
		/// Used as the log source by the stop and disconnect traces, so their entries carry the
		/// account's login.
		/// </summary>
		public string LogSource
		{
			get { return "UiConnection " + Login; }
		}

		/// <summary>
		/// Maps to the cache connection's startPath. The online connection receives info.drive in
		/// that constructor slot instead.
		/// </summary>
		public string StartPath
		{
			get
			{
				return CacheConnection.startPath;
			}
			set
			{
				CacheConnection.startPath = value;
			}
		}

		/// <summary>
		/// Assumes CacheConnection is an OfflineConnectionImpl; the result of the cast is used
		/// without a null check.
		/// </summary>
		public string SyncPath
		{
			get
			{
				return (CacheConnection as OfflineConnectionImpl).ConnectionRoot;
			}
		}

		/// <summary>
		/// A connection counts as connected only when it exists and its loaded field is exactly 1.
		/// </summary>
		public bool IsCacheConnected
		{
			get
			{
				if (CacheConnection != null && CacheConnection.loaded == 1)
				{
					return true;
				}
				return false;
			}
		}

		public bool IsOnlineConnected
		{
			get
			{
				if (OnlineConnection != null && OnlineConnection.loaded == 1)
				{
					return true;
				}
				return false;
			}
		}

		public bool IsOneConnected
		{
			get
			{
				if (IsCacheConnected || IsOnlineConnected)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The getter reads the online name. The setter updates both connections, persists the
		/// value, and then raises NameChanged with null event args.
		/// </summary>
		public string Name
		{
			get
			{
				return OnlineConnection.name;
			}
			set
			{
				CacheConnection.name = value;
				OnlineConnection.name = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.Name, value);
                if (NameChanged != null)
                {
                    NameChanged(this, null);
                }
			}
		}

		public string Login
		{
			get
			{
				return OnlineConnection.login;
			}
			set
			{
				OnlineConnection.login = value;
				CacheConnection.login = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.Login, value);
			}
		}

		/// <summary>
		/// The password is always set on both connections in memory. It reaches the registry,
		/// encrypted, only while SavePassword reads as true.
		/// </summary>
		public string Password
		{
			get
			{
				return OnlineConnection.password;
			}
			set
			{
				OnlineConnection.password = value;
				CacheConnection.password = value;
				if (SavePassword)
				{
					ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.PasswordEncrypted, AESEncryptor.Encrypt(value));
				}
			}
		}

		/// <summary>
		/// Stored as a registry int: 1 means on. A missing value reads as false, and the cast
		/// assumes that any stored value is a boxed int.
		/// </summary>
		public bool AutoconnectSync
		{
			get
			{
				object objValue = ConnectionRegistryHelper.GetValue(this, DOWRegistryKeys.AutoconnectSync);

				if (objValue == null)
				{
					return false;
				}
				else if ((int)objValue == 1)
				{
					return true;
				}
				return false;
			}
			set
			{
				int intValue = 0;
				if (value)
				{
					intValue = 1;
				}
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.AutoconnectSync, intValue);
			}
		}

		/// <summary>
		/// Same storage and reading rule as AutoconnectSync, under its own key.
		/// </summary>
		public bool AutoconnectDAM
		{
			get
			{
				object objValue = ConnectionRegistryHelper.GetValue(this, DOWRegistryKeys.AutoconnectDAM);

				if (objValue == null)
				{
					return false;
				}
				else if ((int)objValue == 1)
				{
					return true;
				}
				return false;
			}
			set
			{
				int intValue = 0;
				if (value)
				{
					intValue = 1;
				}
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.AutoconnectDAM, intValue);
			}
		}

		public int SynchronizationUpload
		{
			get
			{
				return _synchronizationUpload;
			}
			set
			{
				_synchronizationUpload = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.SynchronizationUpload, value);
				OfflineConnectionImpl impl = CacheConnection as OfflineConnectionImpl;
				if (impl != null)
				{
					impl.SynchronizationUpload = value;
				}
			}
		}

		public int SynchronizationDownload
		{
			get
			{
				return _synchronizationDownload;
			}
			set
			{
				_synchronizationDownload = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.SynchronizationDownload, value);
				OfflineConnectionImpl impl = CacheConnection as OfflineConnectionImpl;
				if (impl != null)
				{
					impl.SynchronizationDownload = value;
				}
			}
		}

		/// <summary>
		/// The mode is stored as its int value. The constructor reads it back with a default of 0.
		/// </summary>
		public ConflictSolvingMode AutoConflictSolving
		{
			get
			{
				return _autoConflictSolving;
			}
			set
			{
				_autoConflictSolving = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.AutoConflictSolving, (int)value);
				OfflineConnectionImpl impl = CacheConnection as OfflineConnectionImpl;
				if (impl != null)
				{
					impl.AutoConflictSolving = value;
				}
			}
		}

		/// <summary>
		/// Passes 1 as the default and parses the value's text, so only a value that parses to 0
		/// gives false. For example, a missing entry gives 1, so true; "0" gives false; unparsable
		/// text gives true.
		/// </summary>
		public bool ShowDeleteConfirmation
		{
			get
			{
				object objValue = ConnectionRegistryHelper.GetValue(this, DOWRegistryKeys.ShowDeleteConfirmation, 1);
				int intValue = 0;

				if (objValue != null && Int32.TryParse(objValue.ToString(), out intValue))
				{
					if (intValue == 0)
					{
						return false;
					}
				}

				return true;
			}
			set
			{
				int intValue = 0;
				if (value)
				{
					intValue = 1;
				}
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.ShowDeleteConfirmation, intValue);
			}
		}

		/// <summary>
		/// Only the online connection has a drive. ConnectOnline refuses to connect when this drive
		/// letter already exists.
		/// </summary>
		public string Drive
		{
			get
			{
				return OnlineConnection.drive;
			}
			set
			{
				OnlineConnection.drive = value;
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.Drive, value);
                if (DriveChanged != null)
                {
                    DriveChanged(this, null);
                }
			}
		}

		/// <summary>
		/// When turned on, the setter saves the current in-memory Password. This covers a password
		/// typed while saving was off. When turned off, the stored value is overwritten with the
		/// encryption of an empty string. The flag itself is written last.
		/// </summary>
		public bool SavePassword
		{
			get
			{
				object objValue = ConnectionRegistryHelper.GetValue(this, DOWRegistryKeys.SavePassword);

				if (objValue == null)
				{
					return false;
				}
				else if ((int)objValue == 1)
				{
					return true;
				}
				return false;
			}
			set
			{
				int intValue = 0;
				if (value)
				{
					intValue = 1;
					ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.PasswordEncrypted, AESEncryptor.Encrypt(Password));
				}
				else
				{
					ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.PasswordEncrypted, AESEncryptor.Encrypt(""));
				}
				ConnectionRegistryHelper.ChangeValue(this, DOWRegistryKeys.SavePassword, intValue);
			}
		}

		/// <summary>
		/// The proxy setters change both connections in memory only. Nothing here persists them,
		/// and SetProxy is called only from the constructor.
		/// </summary>
		public bool UseProxy
		{
			get
			{
				return OnlineConnection.useProxy;
			}
			set
			{
				OnlineConnection.useProxy = value;
				CacheConnection.useProxy = value;
			}
		}

		public string ProxyServer
		{
			get
			{
				return OnlineConnection.proxyServer;
			}
			set
			{
				OnlineConnection.proxyServer = value;
				CacheConnection.proxyServer = value;
			}
		}

		public int ProxyPort
		{
			get
			{
				return OnlineConnection.proxyPort;
			}
			set
			{
				OnlineConnection.proxyPort = value;
				CacheConnection.proxyPort = value;
			}
		}

		public string ProxyLogin
		{
			get
			{
				return OnlineConnection.proxyLogin;
			}
			set
			{
				OnlineConnection.proxyLogin = value;
				CacheConnection.proxyLogin = value;
			}
		}

		public string ProxyPassword
		{
			get
			{
				return OnlineConnection.proxyPassword;
			}
			set
			{
				OnlineConnection.proxyPassword = value;
				CacheConnection.proxyPassword = value;
			}
		}

        /// <summary>
        /// ShowMapping sets this while the mapping window starts. SwitchSynchronizationAsync with
        /// userFeedback then shows a message instead of switching.
        /// </summary>
        public bool IsBlocked
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps a second ShowMapping call from starting another mapping window while the first one
        /// is still being prepared.
        /// </summary>
        public bool IsOpeningMapping
        {
            get;
            set;
        }

		/// <summary>
		/// Null when the cache connection is not an OfflineConnectionImpl, so callers must handle
		/// null.
		/// </summary>
		public IOfflineManager OfflineManager
		{
			get
			{
				OfflineConnectionImpl connection = this.CacheConnection as OfflineConnectionImpl;
				if (connection != null)
				{
					return connection.OfflineManager;
				}
				return null;
			}
		}

		/// <summary>
		/// Set while the cache side is switching. CheckStopSynchronization and
		/// CheckShutdownSynchronization poll it before stopping.
		/// </summary>
		public bool IsConnectingCache
		{
			get
			{
				return _isConnectingCache;
			}
			set
			{
				_isConnectingCache = value;
				OnChanged("IsConnectingCache");
			}
		}

		public bool IsConnectingDAM
		{
			get
			{
				return _isConnectingDAM;
			}
			set
			{
				_isConnectingDAM = value;
				OnChanged("IsConnectingDAM");
			}
		}

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                OnChanged("IsExpanded");
            }
        }

		public event EventHandler StartUpSyncStarted;

		public event EventHandler StartUpSyncCompleted;

		public event EventHandler ConnectionStateChanged;

        public event EventHandler NameChanged;

        public event EventHandler DriveChanged;

		/// <summary>
		/// Initial and maximum count are both 1, so at most one holder at a time.
		/// </summary>
		public SemaphoreSlim Locker { get; } = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Order matters. Key is set before ReadConnectionInfo, and the cache connection exists
		/// before the sync settings are assigned, because their setters push into it.
		/// </summary>
		public UiConnection(string key, string name = null)
		{
            _fileSystemService = Global.Resolve<IFileSystemService>();
			_connectionManager = Global.Resolve<IUiConnectionManager>();
            _eventPublisher = Global.Resolve<EventPublisher>();
            this.Key = key;
			ConnectionInfo info = ConnectionRegistryHelper.ReadConnectionInfo(this, name);
			this.CacheConnection = ConnectionFactory.GetInstance().Create(
				ConnectionType.OFFLINE,
				new WebCommunicationService(),
				info.name,
				info.login,
				info.password,
				info.timeout,
				info.rootUrl,
				info.startPath,
				"OFFLINE " + info.login);

			// Assigning through the properties also writes the same values back to the registry
			// and into the offline implementation.
			this.SynchronizationUpload = ConnectionRegistryHelper.GetSynchronizationUpload(this);
			this.SynchronizationDownload = ConnectionRegistryHelper.GetSynchronizationDownload(this);
			// The unboxing cast to the enum requires GetValue to return a boxed int, either the
			// stored value or the default 0.
			this.AutoConflictSolving = (ConflictSolvingMode)ConnectionRegistryHelper.GetValue(this, DOWRegistryKeys.AutoConflictSolving, 0);

			// Conflict and start-up sync events exist only on the offline implementation, so they
			// are wired only when the cast succeeds.
			OfflineConnectionImpl offlineCon = CacheConnection as OfflineConnectionImpl;
			if (offlineCon != null)
			{
				offlineCon.ConflictOccured += new GalneLor.Offline.OfflineManager.ConflictOccuredEventHandler(this.OfflineManager_ConflictOccured);
				offlineCon.StartUpSyncStarted += new EventHandler(this.Impl_StartUpSyncStarted);
				offlineCon.StartUpSyncCompleted += new EventHandler(this.Impl_StartUpSyncCompleted);
			}			

			this.OnlineConnection = ConnectionFactory.GetInstance().Create(
				ConnectionType.WEBDAV,
				new WebCommunicationService(),
				info.name,
				info.login,
				info.password,
				info.timeout,
				info.rootUrl,
				info.drive,
				"DAM " + info.login);

			// Either connection asking for a mapping ends in ShowMapping, which always works on
			// the cache connection.
			this.CacheConnection.MappingAsked += new Connection.MappingAskedEventHandler(this.Impl_MappingAsked);
			this.OnlineConnection.MappingAsked += new Connection.MappingAskedEventHandler(this.Impl_MappingAsked);

			// The extensions' commands (through IPC_Message) reach either connection.
			foreach (Connection connection in new[] { this.CacheConnection, this.OnlineConnection })
			{
				connection.ShareSelected += this.Impl_ShareSelected;
				connection.CreateDroppointSelected += this.Impl_CreateDroppointSelected;
				// Each web client command differs only in which URI builder gets the server id
				// that OpenWebclient looks up.
				connection.OpenWebclientSelected += (c, url) => this.OpenWebclient(c, url, id => c.Communication.GetWebclientOpenFolderUri(id));
				connection.VersionHistorySelected += (c, url) => this.OpenWebclient(c, url, id => c.Communication.GetWebClientVersionHistoryUri(id));
				connection.InviteSelected += (c, url) => this.OpenWebclient(c, url, id => c.Communication.GetWebClientInviteUri(id));
				connection.ShowMessage += (c, message, parameter) => MessageTool.ShowMessage(message, parameter);
			}
			// Only the cache connection handles folder marking. The null-conditional call skips it
			// when the sender is not an OfflineConnectionImpl.
			this.CacheConnection.MarkFolderToSynchronize += (c, url) => (c as OfflineConnectionImpl)?.SynchronizeFolder(url);

			// The proxy is applied only when a server is given and the port is positive.
			// info.useProxy is passed along, so the stored data can keep the proxy switched off.
			if (info.proxyServer != null && info.proxyPort > 0)
			{
				this.OnlineConnection.SetProxy(info.useProxy, info.proxyServer, info.proxyPort, info.proxyLogin, info.proxyPassword);
				this.CacheConnection.SetProxy(info.useProxy, info.proxyServer, info.proxyPort, info.proxyLogin, info.proxyPassword);
			}
		}

        /// <summary>
        /// Runs CheckLogin for the online side only when AutoconnectDAM is set, because of the
        /// &amp;&amp; order. The sync side runs a silent CheckLogin whose result is ignored. It
        /// then switches with checkLogin equal to !SavePassword, so an account without a saved
        /// password is checked again with messages unless the first check already logged it in.
        /// </summary>
        public async Task RunAutoconnect(bool startExplorer)
        {
            if (!this.AutoconnectDAM && !this.AutoconnectSync)
            {
                return;
            }
            if (this.AutoconnectDAM && this.CheckLogin() && !this.IsOnlineConnected)
            {
                await this.SwitchDAMAsync(startExplorer, false);
            }
            if (this.AutoconnectSync && !this.IsCacheConnected)
            {
                this.CheckLogin(false);
                await this.SwitchSynchronizationAsync(true, !this.SavePassword);
            }
        }

		/// <summary>
		/// Unlike RunAutoconnect, nothing is started here unless the login check succeeds, and
		/// synchronization is started without a second check.
		/// </summary>
		public async Task LoginAsync(bool startExplorer)
		{
			if (CheckLogin())
			{
				if (AutoconnectDAM && !IsOnlineConnected)
				{
					await this.SwitchDAMAsync(startExplorer, false);
				}

				if (AutoconnectSync && !IsCacheConnected)
				{
					await this.SwitchSynchronizationAsync(true, false);
				}
			}
		}

		/// <summary>
		/// IsLoggingIn stays true while both sides stop, which keeps CanChangeConnection false.
		/// IsLoggedIn is cleared before IsLoggingIn, so the change is allowed only at the end.
		/// </summary>
		public async Task LogoutAsync()
		{
			this.IsLoggingIn = true;
			await this.CheckStopAll();
            this.IsLoggedIn = false;
            this.IsLoggingIn = false;
        }

		/// <summary>
		/// Probes the online root URL with Exists. Any ServerEx counts as failure, and only a
		/// result with no ServerEx sets IsLoggedIn. Every return path resets IsLoggingIn. Failures
		/// fall into three cases: access or service errors, network-level WebExceptions, and
		/// everything else.
		/// </summary>
		public bool CheckLogin(bool withMessage = true)
		{
			this.IsLoggingIn = true;

			Log.Trace(Global.LOG_SOURCE, "Logging in " + this.Login + "...");

			ComEntry command = new ComEntry(this.OnlineConnection.rootUrl, false);
			Result result = this.OnlineConnection.Communication.Exists(command);
			if (result.ServerEx != null)
			{
				if (result.ServerEx.Code == ServerExceptionType.Forbidden
					|| result.ServerEx.Code == ServerExceptionType.NotAllowed
					|| result.ServerEx.Code == ServerExceptionType.ServiceNotAvailable)
				{
					if (withMessage)
					{
						DOWMessageBox.ShowDialog(Strings.ConnectionLost, Strings.LoginFailed_Title,
							DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
						Log.WriteError(Global.LOG_SOURCE, "Login failed: " + result.ServerEx.ToString());
					}

					this.IsLoggingIn = false;
					return false;
				}

				// The type comparison is exact, so exceptions derived from WebException do not
				// enter this branch and fall to the general case below.
				if (result.ServerEx.InnerException != null && 
					result.ServerEx.InnerException.GetType() == typeof(WebException))
				{
					WebException webEx = result.ServerEx.InnerException as WebException;
					if (webEx.Status == WebExceptionStatus.NameResolutionFailure ||
						webEx.Status == WebExceptionStatus.ConnectFailure ||
						webEx.Status == WebExceptionStatus.Timeout ||
						webEx.Status == WebExceptionStatus.ProxyNameResolutionFailure)
					{
						if (withMessage)
						{
							DOWMessageBox.ShowDialog(Strings.ConnectionLost, Strings.LoginFailed_Title,
								DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
							Log.WriteError(Global.LOG_SOURCE, "Login failed: " + webEx.ToString());
						}

						this.IsLoggingIn = false;
						return false;
					}
				}

				// User data wrong, property server after revision number enabled or other 404 error
				if (withMessage)
				{
                    // The login-failed box appears only with a saved password. The dashboard is
                    // shown whenever withMessage is true, so the user can correct the account.
                    if (this.SavePassword)
                    {
                        DOWMessageBox.ShowDialog(Strings.LoginFailed, Strings.LoginFailed_Title,
                            DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
                    }
                    this.ShowDashboardWithConnection();
				}
				this.IsLoggingIn = false;
				return false;
			}

			Log.Trace(Global.LOG_SOURCE, "Login successful for " + this.Login + ".");

			this.IsLoggedIn = true;
			this.IsLoggingIn = false;
			return true;
		}

        public async Task SwitchSynchronizationAsync(bool userFeedback = false, bool checkLogin = false)
        {
            // A blocked account is refused only when user feedback is requested. Internal calls
            // with userFeedback false go straight through.
            if (userFeedback && IsBlocked)
            {
                DOWMessageBox.ShowDialog(Strings.ConnectionBlocked_Message, Strings.Title, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.None);
                return;
            }
            await SwitchSynchronization(checkLogin);
        }

		/// <summary>
		/// Toggles the cache side. When it was connected, it stops it and also logs out if the
		/// online side is not connected either. Exceptions are logged and swallowed, and
		/// IsConnectingCache is reset on both paths.
		/// </summary>
		private async Task SwitchSynchronization(bool checkLogin = false)
		{
			try
			{
				this.IsConnectingCache = true;
				if (checkLogin && !this.IsLoggedIn)
				{
					if (!this.CheckLogin())
					{
						this.IsConnectingCache = false;
						// Raised so that a bound toggle falls back to disconnected after a failed
						// login.
						OnChanged("IsCacheConnected");
						return;
					}
				}

				if (!this.IsCacheConnected)
				{
					await this.StartSynchronizationAsync();
				}
				else
				{
					await this.StopSynchronizationAsync();
					if (!this.IsOnlineConnected)
					{
						await this.LogoutAsync();
					}
				}
				this.IsConnectingCache = false;
			}
			catch (Exception ex)
			{
				Log.WriteError(Global.LOG_SOURCE, ex.ToString());
				this.IsConnectingCache = false;
			}
		}

		/// <summary>
		/// Runs on a thread pool thread. This is why the windows it may open are created through
		/// the dispatcher.
		/// </summary>
		private Task StartSynchronizationAsync()
		{
			return Task.Run(() =>
			{
				//check if symlink is valid and creates new one if not
				_connectionManager.CheckSymLink(this);

				// The service is told that synchronization is on before Connect, and told it is
				// off again if Connect fails.
				ServiceIPC_Client.GetInstance().SetSynchronizationState(true);

				Log.Trace(Global.LOG_SOURCE, "Starting synchronization...");
				OfflineConnectionImpl impl = this.CacheConnection as OfflineConnectionImpl;

				int connectResult = impl.Connect();
				this.RefreshConnectionState();

				if (this.ConnectionStateChanged != null)
				{
					this.ConnectionStateChanged(this, null);
				}

				_connectionManager.CheckFavorite();
				// Only a result of 0 counts as success. Any other value takes the error branch
				// before the status handler is attached.
				if (connectResult == 0)
				{
					impl.OfflineManager.GuiHelper = new GuiHelper();
				}
				else
				{
					Log.WriteError(Global.LOG_SOURCE, "Error starting synchronization");
					ServiceIPC_Client.GetInstance().SetSynchronizationState(false);
					this.IsConnectingCache = false;
					// A result of 5 opens the sync start error window. Other failures show a
					// message, and -5 also opens the dashboard.
					if (connectResult == 5)
					{
						this.ShowSyncStartError();
					}
					else
					{
						DOWMessageBox.ShowDialog(Strings.ErrorStartingSynchronization, Strings.Error,
							DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
                        if (connectResult == -5)
                        {
                            this.ShowDashboardWithConnection();
                        }
                    }
					return;
				}

				// Attached only after a successful connect. StopSynchronization removes it with a
				// new delegate of the same method and target, which matches by delegate equality.
				impl.OfflineManager.StatusChanged += new GalneLor.Offline.OfflineManager.StatusChangedEventHandler(OfflineManager_StatusChanged);
			});
		}

        private Task StopSynchronizationAsync()
		{
			return Task.Run(() =>
			{
				this.StopSynchronization();
			});
		}

		/// <summary>
		/// Runs synchronously. Order: disconnect, detach the status handler, notify bindings and
		/// listeners, update favorites, close this account's windows, and only then tell the
		/// service that synchronization is off.
		/// </summary>
		private void StopSynchronization()
		{
			Log.Trace(this.LogSource, "Stopping synchronization...");
			this.IsConnectingCache = true;
			this.CacheConnection.Disconnect(true);
			(this.CacheConnection as OfflineConnectionImpl).OfflineManager.StatusChanged -=
				new GalneLor.Offline.OfflineManager.StatusChangedEventHandler(OfflineManager_StatusChanged);
			this.RefreshConnectionState();
			if (this.ConnectionStateChanged != null)
			{
				this.ConnectionStateChanged(this, null);
            }
            _connectionManager.CheckFavorite();
			this.IsConnectingCache = false;
			this.CloseWindows();
			ServiceIPC_Client.GetInstance().SetSynchronizationState(false);
			// The 100 ms pause happens only when a WPF Application object exists.
			if (Application.Current != null)
			{
				Thread.Sleep(100);
			}
			Log.Trace(this.LogSource, "Stopping synchronization done.");
		}

		public async Task SwitchDAMAsync(bool startExplorer, bool checkLogin = true)
        {
            await SwitchDAM(startExplorer, checkLogin);
        }

        /// <summary>
        /// The login check runs only when requested and not yet logged in. The error box is shown
        /// only if the online side is not already connected.
        /// </summary>
        private async Task SwitchDAM(bool startExplorer, bool checkLogin)
		{
            this.IsConnectingDAM = true;
            if (checkLogin && !IsLoggedIn && !CheckLogin())
            {
                if (!this.IsOnlineConnected)
                {
                    DOWMessageBox.ShowDialog(Strings.ErrorConnectingDAM, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
                }
                this.IsConnectingDAM = false;
                OnChanged("IsOnlineConnected");
                return;
			}

            if (!this.IsOnlineConnected)
            {
                this.ConnectOnline(startExplorer);
            }
            else
            {
                await this.DisconnectOnlineAsync(false);
            }
			this.IsConnectingDAM = false;
		}

        /// <summary>
        /// Leaves IsConnectingDAM for SwitchDAM to clear on the normal path, but clears it itself
        /// when the drive already exists. The message substitutes the drive for the "???"
        /// placeholder in the resource text.
        /// </summary>
        private void ConnectOnline(bool startExplorer)
        {
            if (this._fileSystemService.IsDriveExisting(this.Drive))
            {
                Log.WriteWarning(Global.LOG_SOURCE, string.Format("Drive {0} already existing, cannot connect DAM", this.Drive));
                DOWMessageBox.ShowDialog(Strings.ErrorDAMDrive.Replace("???", this.Drive), Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
                this.IsConnectingDAM = false;
                return;
            }

            Log.Trace(Global.LOG_SOURCE, "Starting live-mode...");
            this.OnlineConnection.Connect();
            this.RefreshConnectionState();

            if (this.ConnectionStateChanged != null)
            {
                this.ConnectionStateChanged(this, null);
            }

            if (!this.IsOnlineConnected)
            {
                DOWMessageBox.ShowDialog(Strings.ErrorConnectingDAM, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Warning);
            }

            if (startExplorer)
            {
                if (this.IsOnlineConnected)
                {
                    string drive = this.Drive;
                    // Explorer gets the drive root. For example, "Z" becomes "Z:\", and "Z:\" is
                    // used as is.
                    if (!drive.EndsWith(":\\"))
                    {
                        drive = drive + ":\\";
                    }
                    Process.Start("explorer.exe", drive);
                }
            }
        }

        private Task DisconnectOnlineAsync(bool hard)
        {
            return Task.Run(() =>
            {
                this.DisconnectOnline(hard);
            });
        }

        /// <summary>
        /// Public, so the shutdown path can call it directly. DisconnectOnlineAsync only moves it
        /// to a pool thread.
        /// </summary>
        public void DisconnectOnline(bool hard)
		{
			Log.Trace(this.LogSource, "Disconnecting DAM...");
			this.OnlineConnection.Disconnect(hard);
			this.RefreshConnectionState();
			if (this.ConnectionStateChanged != null)
			{
				this.ConnectionStateChanged(this, null);
            }
            Log.Trace(this.LogSource, "Disconnecting DAM done");
        }

		/// <summary>
		/// i counts milliseconds in steps of 100, so this waits at most about 10 s (100 sleeps) for
		/// a running switch to finish. Thread.Sleep blocks the calling thread during the wait. It
		/// stops the cache side only if it is still connected afterwards.
		/// </summary>
		public async Task CheckStopSynchronization()
		{
			for (int i = 0; this.IsConnectingCache && i < 10000; i = i + 100)
			{
				Thread.Sleep(100);
			}
			if (this.IsCacheConnected)
			{
				await this.StopSynchronizationAsync();
			}
		}

		/// <summary>
		/// Same wait as CheckStopSynchronization, but it stops synchronously on the calling thread.
		/// </summary>
		public void CheckShutdownSynchronization()
		{
			for (int i = 0; this.IsConnectingCache && i < 10000; i = i + 100)
			{
				Thread.Sleep(100);
			}
			if (this.IsCacheConnected)
			{
                this.StopSynchronization();
            }
		}

		/// <summary>
		/// The online side is disconnected with hard set to true here, while a user toggle in
		/// SwitchDAM passes false.
		/// </summary>
		public async Task CheckStopDAM()
		{
            if (this.IsOnlineConnected)
            {
                await this.DisconnectOnlineAsync(true);
            }
		}

		public void CheckShutdownDAM()
		{
            if (this.IsOnlineConnected)
            {
                this.DisconnectOnline(true);
            }
		}

		/// <summary>
		/// Stops the online side first, then the cache side; LogoutAsync relies on this.
		/// </summary>
		public async Task CheckStopAll()
		{
			await this.CheckStopDAM();
			await this.CheckStopSynchronization();
		}

		/// <summary>
		/// Changes only the offline connection's start path in memory. Nothing is written to the
		/// registry here.
		/// </summary>
		public void SetOfflineRoot(string value)
		{
			var impl = this.CacheConnection as OfflineConnectionImpl;

			if (impl == null)
			{
				return;
			}

            impl.startPath = value;
		}

		/// <summary>
		/// The sync counts as existing exactly when the offline database file is present.
		/// </summary>
		public bool DoesSyncExist()
		{
			var impl = this.CacheConnection as OfflineConnectionImpl;

			if (impl == null)
			{
				return false;
			}

            if (_fileSystemService.ExistsFile(impl.GetDatabasePath()))
            {
                return true;
            }

			return false;
		}

		/// <summary>
		/// Renames the database file and then the sync folder to free ".tmp" names. It deletes them
		/// only after both renames succeed. A failed rename rolls back every move recorded so far
		/// and returns false. For example, a database at "a.db" goes to "a.db.tmp", or to
		/// "a.db1.tmp" if that name is taken, then "a.db2.tmp", and so on.
		/// </summary>
		public bool DeleteAll()
		{
			Log.WriteInfo(Global.LOG_SOURCE, "Resetting synchronization...");

			var impl = this.CacheConnection as OfflineConnectionImpl;

			if (impl == null)
			{
				return false;
			}

            try
			{
				var offlinePath = impl.ConnectionRoot;
				var dbPath = impl.GetDatabasePath();

				bool hasError = false;

				List<GalneLor.Wrapper.MovedElement> movedElements = new List<Wrapper.MovedElement>();

				int i = 0;
				var newName = dbPath + ".tmp";
				if (_fileSystemService.ExistsFile(dbPath))
				{
					while (_fileSystemService.ExistsFile(newName))
					{
						// The pre-increment makes the first retry end in 1, not 0.
						newName = dbPath + ++i + ".tmp";
					}

					try
					{
                        _fileSystemService.Move(false, dbPath, newName);
                        movedElements.Add(new GalneLor.Wrapper.MovedElement(dbPath, newName, true));
                    }
					catch (Exception ex)
					{
						hasError = true;
						Log.WriteError(Global.LOG_SOURCE, "Error resetting synchronization: " + ex.ToString());
					}

					// Rolling back here only undoes moves already in movedElements. A failing move
					// is never recorded.
					if (hasError)
					{
						foreach (var se in movedElements)
						{
                            se.Rollback(_fileSystemService);
                        }
						DOWMessageBox.ShowDialog(GalneLor.Resources.Strings.ErrorResettingSynchronization,
							GalneLor.Resources.Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
						return false;
					}
				}

				if (_fileSystemService.ExistsDirectory(offlinePath))
				{
					i = 0;
					newName = offlinePath + ".tmp";
					while (_fileSystemService.ExistsDirectory(newName))
					{
						newName = offlinePath + ++i + ".tmp";
					}
					try
					{
                        _fileSystemService.Move(true, offlinePath, newName);
                        movedElements.Add(new GalneLor.Wrapper.MovedElement(offlinePath, newName, false));
                    }
					catch (Exception ex)
					{
						hasError = true;
						Log.WriteError(Global.LOG_SOURCE, "Error resetting synchronization: " + ex.ToString());
					}

					if (hasError)
					{
						foreach (var se in movedElements)
						{
                            se.Rollback(_fileSystemService);
                        }
						DOWMessageBox.ShowDialog(GalneLor.Resources.Strings.ErrorResettingSynchronization,
							GalneLor.Resources.Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
						return false;
					}
				}

				// Reached only when every rename succeeded, so the data is gone only after both
				// were moved aside.
				foreach (var se in movedElements)
				{
                    se.Delete(_fileSystemService);
                }
			}
			catch(Exception ex)
            {
                Log.WriteError(Global.LOG_SOURCE, "Error resetting synchronization: " + ex.ToString());
                DOWMessageBox.ShowDialog(GalneLor.Resources.Strings.ErrorResettingSynchronization,
					GalneLor.Resources.Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The path converter is updated first. Without a database there is nothing on disk to
		/// rename, so the method reports success.
		/// </summary>
		public bool Rename(string newName)
		{
			var impl = this.CacheConnection as OfflineConnectionImpl;

			if (impl == null)
			{
				return false;
			}

			impl.UpdateOfflinePathInPathConverter(newName);
			
			if (!this.DoesSyncExist())
			{
				return true;
			}

			return impl.Rename(newName);
		}

		/// <summary>
		/// Marshals to the UI thread because StartSynchronizationAsync calls this from a pool
		/// thread. Only one instance is kept, and a second call activates it.
		/// </summary>
		public void ShowSyncStartError()
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				if (this.SyncErrorWindow == null)
				{
					var w = new SyncStartError(this);
					this.SyncErrorWindow = w;
					w.Closed += (s, e) =>
					{
						this.SyncErrorWindow = null;
					};

					w.Show();
				}
				else
				{
					this.SyncErrorWindow.Activate();
				}
			});
		}

		/// <summary>
		/// Unlike ShowSyncStartError, no dispatcher call is made, so this must be called on the UI
		/// thread.
		/// </summary>
		public void ShowSyncProgress()
		{
			if (this.SyncStateWindow == null)
			{
				var w = new SyncProgress(this.OfflineManager);
				this.SyncStateWindow = w;
				w.Closed += (s, e) =>
				{
					this.SyncStateWindow = null;
				};

				w.Show();
			}
			else
			{
				this.SyncStateWindow.Activate();
			}
		}

        /// <summary>
        /// An open mapping window is activated. A mapping start already in progress makes this call
        /// return. Otherwise it blocks user switching, starts synchronization without the start-up
        /// sync if needed, and opens the folder explorer. Both flags are cleared on failure and in
        /// the finally block.
        /// </summary>
        public async Task ShowMapping()
        {
            if (this.FolderTreeWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.FolderTreeWindow.Activate();
                });
                return;
            }

            if (IsOpeningMapping)
            {
                //another mapping explorer is just starting up, one should be enough
                return;
            }

            IsOpeningMapping = true;
            this.IsBlocked = true;

            var impl = this.CacheConnection as OfflineConnectionImpl;

            if (impl != null)
            {
                if (!IsCacheConnected)
                {
                    //GalneLor is set to offline so we temporarily switch it to synchronization and switch it back to offline after mapping
                    impl.NeedsStartUpSynch = false;
                    // Calls the private switch, so the IsBlocked flag set just above does not stop
                    // it.
                    await SwitchSynchronization();
                }
     
                if (!IsCacheConnected)
                {
                    Log.Trace(Global.LOG_SOURCE, "Could not start synchronization for selecting mapped folders");
                    IsBlocked = false;
                    IsOpeningMapping = false;
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var w = new GalneLor.FolderTree.Views.FolderExplorer(this);
                        w.Closed += this.FolderTree_Closed;
                        this.FolderTreeWindow = w;
                        w.Show();
                        w.Focus();
                    }
                    finally
                    {
                        IsBlocked = false;
                        IsOpeningMapping = false;
                    }
                });
            }
        }

		/// <summary>
		/// async void, so callers cannot await it or catch its exceptions. Only one options window
		/// exists app-wide through Global.OptionsWindow, and it is shown modally.
		/// </summary>
		public async void ShowOptionsWindow()
		{
			if (!this.CanChangeConnection)
			{
                // possible when connecting is taking too long and user wants to change settings
                if (DOWMessageBox.ShowDialog(Strings.Options_EditSettingsWhileLoggedInText, Strings.Options_EditSettingsWhileLoggedInTitle, 
                    DOWMessageBox.Buttons.YesNo, DOWMessageBox.Icons.None) == true)
                {
                    await this.LogoutAsync();
                }
                else
                {
                    return;
                }
			}
            
            if (Global.OptionsWindow != null)
            {
                Global.OptionsWindow.Activate();
                return;
            }
            var w = new Options(this);
            Global.OptionsWindow = w;
            w.Closed += (s, e) =>
            {
                Global.OptionsWindow = null;
            };
            w.ShowDialog();
        }

        public void ShowDashboardWithConnection()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Global.MainDM.OnShowDashboard(this);
            });
        }

        /// <summary>
        /// Does nothing when there is no application or dispatcher. Closing fires each window's
        /// Closed handler. For the conflict list, that handler also resumes the offline manager.
        /// </summary>
        public void CloseWindows()
		{
			if (Application.Current != null && Application.Current.Dispatcher != null)
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					if (this.SyncStateWindow != null)
					{
						this.SyncStateWindow.Close();
						this.SyncStateWindow = null;
					}

					if (this.SyncErrorWindow != null)
					{
						this.SyncErrorWindow.Close();
						this.SyncErrorWindow = null;
                    }
                    if (this.FolderTreeWindow != null)
                    {
                        this.FolderTreeWindow.Close();
                        this.FolderTreeWindow = null;
                    }
                    if (this.ConflictWindow != null)
                    {
                        this.ConflictWindow.Close();
                        this.ConflictWindow = null;
                    }
                }
				);
			}
		}



        /// <summary>
        /// The connected states come from connection fields that bindings cannot observe, so every
        /// derived property is announced after each connect or disconnect.
        /// </summary>
        private void RefreshConnectionState()
		{
			OnChanged("IsCacheConnected");
			OnChanged("IsOnlineConnected");
			OnChanged("IsOneConnected");
			OnChanged("CanChangeConnection");
		}

		#region Events

		/// <summary>
		/// Forwards offline progress to the app-wide event publisher, not to a window directly.
		/// </summary>
		private void OfflineManager_StatusChanged(object sender, StatusInformation progress)
		{
            _eventPublisher.Publish(new StatusInformationChanged(progress));
		}

		/// <summary>
		/// Re-raises the implementation's event with its original sender and null args.
		/// </summary>
		private void Impl_StartUpSyncCompleted(object sender, EventArgs e)
		{
			if (this.StartUpSyncCompleted != null)
			{
				this.StartUpSyncCompleted(sender, null);
			}
		}

		private void Impl_StartUpSyncStarted(object sender, EventArgs e)
		{
			if (this.StartUpSyncStarted != null)
			{
				this.StartUpSyncStarted(sender, null);
			}
		}

		/// <summary>
		/// async void, because it serves as an event handler. The path argument is ignored.
		/// </summary>
		private async void Impl_MappingAsked(object sender, string path)
		{
            await this.ShowMapping();
        }

		/// <summary>
		/// The server's entry of a url with its id, or null (logged) when the server has none.
		/// </summary>
		private ComEntry GetServerEntry(Connection connection, string url, bool isFile)
		{
			var entry = new ComEntry(url, isFile);
			Result result = connection.Communication.Exists(entry);
			if (result.ServerEx != null || entry.id == 0)
			{
				Log.WriteError(this.LogSource, "No server element for " + url + ": " + result.ServerEx);
				return null;
			}
			return entry;
		}

		/// <summary>
		/// Opens the web client at the element (folder, version history or invitation).
		/// </summary>
		private void OpenWebclient(Connection connection, string url, Func<long, string> uri)
		{
			// Looks the element up as a folder whatever the URL points to. The builder turns the
			// server id into the URI that Process.Start opens.
			ComEntry entry = this.GetServerEntry(connection, url, false);
			if (entry != null)
			{
				Process.Start(uri(entry.id));
			}
		}

		/// <summary>
		/// Shows the element's public link with its password and expiry; OK publishes it with the
		/// values chosen, and asMail opens a mail with the link.
		/// </summary>
		private void Impl_ShareSelected(Connection connection, string url, bool isFile, bool asMail)
		{
			ComEntry entry = this.GetServerEntry(connection, url, isFile);
			if (entry == null)
			{
				return;
			}
			// Queried before dispatching to the UI. When there is no current share, the dialog
			// gets nulls and a disabled password.
			var current = connection.Communication.GetShareInfo(entry).obj as RalraRo.Rest.Json.PublishContent;
			// InvokeAsync lets the caller return without waiting for the dialog. The Share request
			// itself then runs on the UI thread.
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var w = new Share(current?.Url, DateTimeTools.EpochMillisecondsToDateTime(current?.ExpirationDate), current != null && current.PasswordEnabled, current?.Password);
				if (w.ShowDialog() != true)
				{
					return;
				}
				Result result = connection.Communication.Share(entry, w.Password, w.ExpirationDate);
				if (result.ServerEx != null)
				{
					DOWMessageBox.ShowDialog(result.ServerEx.Message, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
					return;
				}
				// The link is always copied to the clipboard. With asMail, it also becomes the
				// escaped body of a mailto link.
				string link = (string)result.obj;
				Clipboard.SetText(link);
				if (asMail)
				{
					Process.Start("mailto:?body=" + Uri.EscapeDataString(link));
				}
			});
		}

		/// <summary>
		/// Shows the folder's droppoint (made if it has none); OK keeps it with the mail setting
		/// chosen, Delete removes it.
		/// </summary>
		private void Impl_CreateDroppointSelected(Connection connection, string url)
		{
			ComEntry entry = this.GetServerEntry(connection, url, false);
			// Stays null when the element is unknown or the server result is not a droppoint, and
			// then nothing is shown.
			var droppoint = entry == null ? null : connection.Communication.GetOrCreateDroppoint(entry).obj as RalraRo.Rest.Json.Droppoint;
			if (droppoint == null)
			{
				return;
			}
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var w = new Droppoint(droppoint.Url, droppoint.SendEmail);
				w.ShowDialog();
				// The dialog result has three states. True updates the mail setting, false deletes
				// the droppoint, and null (closed) changes nothing.
				if (w.Result == true)
				{
					connection.Communication.UpdateDroppoint(droppoint.Id, droppoint.Name, w.IsMailNotificationEnabled);
				}
				else if (w.Result == false)
				{
					connection.Communication.DeleteDroppoint(droppoint.Id);
				}
			});
		}

		private void FolderTree_Closed(object sender, System.EventArgs e)
		{
            this.FolderTreeWindow = null;
		}

		/// <summary>
		/// Marshaled to the UI thread. The offline manager resumes only when the window closes, and
		/// solved conflicts are passed to it as soon as the window reports them.
		/// </summary>
		private void OfflineManager_ConflictOccured(object sender, List<ConflictObject> conflicts)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				var w = new ConflictList(conflicts, this.OfflineManager.PathConverter);
				this.ConflictWindow = w;
				w.Closed += (s, e) =>
				{
					this.ConflictWindow = null;
					this.OfflineManager.ResumeAfterConflicts();
				};
				w.ConflictsSolved += (c) =>
				{
					this.OfflineManager.SolveConflicts(c);
				};
				w.Show();
				w.Activate();
			});
		}
		#endregion Events
	}
}
