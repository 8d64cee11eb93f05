using System;
using System.IO;
using System.Windows.Input;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Logging;
using GalneLor.Resources;
using GalneLor.Tools;

namespace GalneLor.ViewModel
{
    /// <summary>
    /// The first start: the account (name, login, password), then the synchronization folder,
    /// then the account is made and the model initialised. Each step goes on only when its
    /// entries are valid.
    /// </summary>
    public class Wizard : ViewModelBase
    {
        public const int PAGE_ACCOUNT = 0, PAGE_FOLDER = 1, PAGE_FINISH = 2;

        private readonly MainDataModel _mainDataModel;
        private readonly IFileSystemService _fileSystemService;
        private int _page = PAGE_ACCOUNT;
        private string _error;
        private string _accountName = "Account #1";
        private string _offlinePath;
        private bool _startSynchronization = true;

        public event EventHandler WizardCompleted;

        public Wizard(MainDataModel mdm, IFileSystemService fileSystemService)
        {
            _mainDataModel = mdm;
            _fileSystemService = fileSystemService;
            OfflinePath = RegistryHelper.SettingOfflinePath;
            NextCmd = new RelayCommand(p => Next());
            BackCmd = new RelayCommand(p => Back());
            FinishCmd = new RelayCommand(p => Finish());
        }

        public string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; OnChanged(); }
        }

        public string Login { get; set; }
        public string Password { get; set; }

        public string OfflinePath
        {
            get { return _offlinePath; }
            set { _offlinePath = value; OnChanged(); }
        }

        public bool StartSynchronization
        {
            get { return _startSynchronization; }
            set { _startSynchronization = value; OnChanged(); }
        }

        public ICommand NextCmd { get; private set; }
        public ICommand BackCmd { get; private set; }
        public ICommand FinishCmd { get; private set; }

        public int Page
        {
            get { return _page; }
            private set { _page = value; OnChanged(); }
        }

        /// <summary>
        /// Why the current step cannot go on; null when it can.
        /// </summary>
        public string Error
        {
            get { return _error; }
            private set { _error = value; OnChanged(); }
        }

        /// <summary>
        /// True when the wizard initialised the model itself.
        /// </summary>
        public bool InitRun { get; private set; }

        public bool IsCompleted { get; set; }

        public void Next()
        {
            Error = Validate();
            if (Error == null && Page < PAGE_FINISH)
                Page++;
        }

        public void Back()
        {
            Error = null;
            if (Page > PAGE_ACCOUNT)
                Page--;
        }

        private string Validate()
        {
            if (Page == PAGE_ACCOUNT)
            {
                // The name is a folder's name: Windows' name rules.
                if (string.IsNullOrWhiteSpace(AccountName) || _fileSystemService.ContainsInvalidChars(AccountName.Trim()))
                    return Strings.Warning_ConnectionNameInvalidChars.Replace("???", AccountName?.Trim());
                if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password))
                    return Strings.LoginFailed;
            }
            else if (Page == PAGE_FOLDER)
            {
                if (string.IsNullOrWhiteSpace(OfflinePath) || !Path.IsPathRooted(OfflinePath))
                    return Strings.ErrorNoValidSynchronizationPath;
                string accountFolder = Path.Combine(OfflinePath, AccountName.Trim());
                if (_fileSystemService.ExistsDirectory(accountFolder) && !_fileSystemService.IsFolderEmpty(accountFolder))
                    return Strings.FolderIsNotEmpty + Environment.NewLine + accountFolder;
            }
            return null;
        }

        /// <summary>
        /// Stores the synchronization folder and the account under the next free key, then
        /// initialises the model.
        /// </summary>
        public void Finish()
        {
            Page = PAGE_ACCOUNT;
            for (; Page < PAGE_FINISH; Page++)
            {
                Error = Validate();
                if (Error != null)
                    return;
            }

            RegistryHelper.SettingOfflinePath = OfflinePath.TrimEnd('\\', '/');
            var connection = new UiConnection(ConnectionRegistryHelper.GetNextConnectionKey(), AccountName.Trim());
            connection.Login = Login.Trim();
            connection.Password = Password;
            connection.AutoconnectSync = StartSynchronization;
            Log.Trace(Global.LOG_SOURCE, "Wizard: account " + connection.Name + " added.");

            _mainDataModel.Init();
            InitRun = true;
            IsCompleted = true;
            WizardCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
