/*
 * Shows a message box for a connection message at most once every five seconds per message kind,
 * keeping each kind's last show time in a static dictionary.
 */
using GalneLor.Common.Messages;
using GalneLor.Resources;
using GalneLor.Views.Controls;
using System;
using System.Collections.Generic;

namespace GalneLor.Tools
{
    public static class MessageTool
    {
        private static Dictionary<ConnectionMessage, DateTime> messageDictionary = new Dictionary<ConnectionMessage, DateTime>();

        public static void ShowMessage(ConnectionMessage message, object parameter)
        {
            if (!messageDictionary.ContainsKey(message))
            {
                // A new kind starts at DateTime.MinValue, so its first occurrence always passes
                // the five-second check.
                messageDictionary.Add(message, DateTime.MinValue);
            }
            DateTime lastShowTime = messageDictionary[message];
            if ((DateTime.Now - lastShowTime).TotalSeconds < 5)
            {
                return;
            }
            // The time is stored before the switch, so kinds without a case still restart their
            // five seconds but show nothing.
            messageDictionary[message] = DateTime.Now;

            switch (message)
            {
                case ConnectionMessage.UPLOAD_FAILED:
                    DOWMessageBox.Show(Strings.Message_UploadFailed, Strings.Error, DOWMessageBox.Buttons.Ok, DOWMessageBox.Icons.Error);
                    break;
            }
        }
    }
}
