/*
 * Holds the settings of a share link for binding: the link, an optional expiration date and
 * password, and switches for whether each is used or shown. The constructor turns the use switches
 * on from the values it receives. Every setter only stores its value and raises a change, with no
 * validation.
 */
using GalneLor.Data;
using GalneLor.Wrapper;
using System;

namespace GalneLor.ViewModel
{
    public class Share : ViewModelBase
    {
        private string _currentLink;
        public string CurrentLink
        {
            get
            {
                return _currentLink;
            }
            set
            {
                _currentLink = value;
                OnChanged("CurrentLink");
            }
        }

        private DateTime? _expirationDate;
        public DateTime? ExpirationDate
        {
            get { return _expirationDate; }
            set { _expirationDate = value; OnChanged("ExpirationDate"); }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set { _password = value; OnChanged("Password"); }
        }

        private bool _usePassword;

        public bool UsePassword
        {
            get { return _usePassword; }
            set { _usePassword = value; OnChanged("UsePassword"); }
        }
        private bool _useExpirationDate;
        public bool UseExpirationDate
        {
            get { return _useExpirationDate; }
            set { _useExpirationDate = value; OnChanged("UseExpirationDate"); }
        }
        /// <summary>
        /// The constructor does not set this or ShowCurrentLink, so both start false.
        /// </summary>
        private bool _showPassword;

        public bool ShowPassword
        {
            get { return _showPassword; }
            set { _showPassword = value; OnChanged("ShowPassword"); }
        }

        private bool _showCurrentLink;

        public bool ShowCurrentLink
        {
            get { return _showCurrentLink; }
            set { _showCurrentLink = value; OnChanged("ShowCurrentLink"); }
        }

        public Share(String currentLink, DateTime? currentDate, bool isPasswordEnabled, String currentPassword)
        {
            this.CurrentLink = currentLink;
            this.ExpirationDate = currentDate;
            this.Password = currentPassword;

            // A date switches UseExpirationDate on; a null date leaves it false.
            if (this.ExpirationDate.HasValue)
                this.UseExpirationDate = true;
            // The password switch is on when the caller flags it or a non-empty password is
            // passed, so a stored password alone enables it.
            if (isPasswordEnabled || !String.IsNullOrEmpty(this.Password))
                this.UsePassword = true;
        }
    }
}
