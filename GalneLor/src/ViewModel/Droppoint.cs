/*
 * Holds the link and the mail-notification flag of a drop point for binding; both raise change
 * notifications on every assignment.
 */
using GalneLor.Data;
using GalneLor.Wrapper;
using System;

namespace GalneLor.ViewModel
{
    public class Droppoint : ViewModelBase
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

        private bool _isMailNotificationEnabled;
        public bool IsMailNotificationEnabled
        {
            get { return _isMailNotificationEnabled; }
            set { _isMailNotificationEnabled = value; OnChanged("IsMailNotificationEnabled"); }
        }

        /// <summary>
        /// Goes through the setters, so the initial values are announced the same way as later
        /// edits.
        /// </summary>
        public Droppoint(String currentLink, Boolean eMailNotification)
        {
            this.CurrentLink = currentLink;
            this.IsMailNotificationEnabled = eMailNotification;
        }
    }
}
