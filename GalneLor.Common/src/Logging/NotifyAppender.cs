/*
 * A log4net appender that adds every formatted event to one notification string and raises
 * PropertyChanged so bound views refresh. The text lives in a static field, so all instances share
 * it, and this class never clears it.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using System.Collections.Concurrent;
using L4NConfig = log4net.Config;
using L4N = log4net;
using System.IO;
using System.Globalization;

using System.ComponentModel;

namespace GalneLor.Logging
{
    public class NotifyAppender : AppenderSkeleton, INotifyPropertyChanged
    {
        private static string _notification;

        private event PropertyChangedEventHandler _propertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
            }
        }

        public string Notification
        {
            get
            {
                return _notification;
            }

            set
            {
                if (_notification != value)
                {
                    _notification = value;
                    OnChange();
                }
            }
        }

        private void OnChange()
        {
            var handler = _propertyChanged;
            if (handler != null)
            {
                // An empty property name tells listeners that all properties may have changed.
                handler(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public NotifyAppender Appender
        {
            get
            {
                // Returns whichever NotifyAppender Log finds first, which need not be this
                // instance.
                return Log.Appender;
            }
        }

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            Layout.Format(sw, loggingEvent);
            // Appending goes through the setter, so each event that adds text raises a change
            // notification.
            Notification = Notification + sw.ToString();
        }
    }
}
