/*
 * Stores and reads per-connection settings under HKEY_CURRENT_USER, using the shared helpers of
 * RegistryHelper. InitializeRegistry writes first-run defaults, GetNextConnectionKey hands out
 * numeric subkey names, CheckAndCreateKey creates a connection's key with defaults, and
 * ReadConnectionInfo builds a ConnectionInfo from stored values plus the shared proxy settings.
 * The per-connection GetValue, ChangeValue, DeleteValue and DeleteKey all find the key through
 * GetRegistryPath, so each depends on IUiConnection.Key.
 */
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Logging;
using GalneLor.Data;
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GalneLor.Tools
{
    /// <summary>
    /// Each connection is stored as a numbered subkey under Connections, below the DOW_VELVAZA key
    /// in HKEY_CURRENT_USER.
    /// </summary>
    public class ConnectionRegistryHelper : RegistryHelper
    {
        protected static string CONNECTIONS = "Connections";

        /// <summary>
        /// Writes the offline path, offline filter flag and wizard flag only when the DOW_VELVAZA
        /// key did not exist yet, so settings from earlier runs are not overwritten on later
        /// starts.
        /// </summary>
        public static void InitializeRegistry()
        {
            RegistryKey dowKey = Registry.CurrentUser.OpenSubKey(DOW_VELVAZA);
            if (dowKey == null)
            {
                dowKey = Registry.CurrentUser.CreateSubKey(DOW_VELVAZA, RegistryKeyPermissionCheck.ReadWriteSubTree);
                ChangeValue(DOWRegistryKeys.OfflinePath, DEFAULT_OFFLINE_PATH);
                ChangeValue(DOWRegistryKeys.OfflineFilterElements, 1);
                ChangeValue(DOWRegistryKeys.ShowWizard, 1);
            }

            if (dowKey != null)
            {
                dowKey.Close();
            }
        }

        public static List<string> GetConnections()
        {
            List<string> keys = new List<string>();

            string connectionsRegistryPath = DOW_VELVAZA + "\\" + CONNECTIONS;
            RegistryKey connectionsKey = Registry.CurrentUser.OpenSubKey(connectionsRegistryPath);
            if (connectionsKey == null)
            {
                // Creating the missing Connections key lets a first run return an empty list
                // instead of failing on a null key.
                connectionsKey = Registry.CurrentUser.CreateSubKey(connectionsRegistryPath);
            }

            var subkeyNames = connectionsKey.GetSubKeyNames();
            foreach (string subkeyName in subkeyNames)
            {
                keys.Add(subkeyName);
            }

            if (connectionsKey != null)
            {
                connectionsKey.Close();
            }

            return keys;
        }

        /// <summary>
        /// Probes subkeys named 1, 2, 3 and so on, and returns the first number that has no subkey,
        /// so gaps are reused: with 1, 2 and 4 present it returns "3", and with none it returns
        /// "1". Names that are not numbers are never probed.
        /// </summary>
        public static string GetNextConnectionKey()
        {
            string connectionsRegistryPath = DOW_VELVAZA + "\\" + CONNECTIONS;
            RegistryKey connectionsKey = Registry.CurrentUser.OpenSubKey(connectionsRegistryPath);
            if (connectionsKey == null)
            {
                connectionsKey = Registry.CurrentUser.CreateSubKey(connectionsRegistryPath);
            }

            int n = 0;
            bool foundKey = false;
            while (!foundKey)
            {
                n++;
                RegistryKey subKey = connectionsKey.OpenSubKey(n.ToString());
                if (subKey != null)
                {
                    subKey.Close();
                }
                else
                {
                    foundKey = true;
                }
            }

            if (connectionsKey != null)
            {
                connectionsKey.Close();
            }

            return n.ToString();
        }

        public static ConnectionInfo ReadConnectionInfo(IUiConnection con, string name = null)
        {
            // Ensures the key exists first, so a connection seen for the first time gets Drive U,
            // the default URL and SavePassword 1 before anything is read.
            CheckAndCreateKey(con, "U");
            var conInfo = new ConnectionInfo();

            Log.Trace("Registry", "Reading connection info: " + con.Key);

            conInfo.name = (string)GetValue(con, DOWRegistryKeys.Name, name ?? "Account #1");
            conInfo.login = (string)GetValue(con, DOWRegistryKeys.Login, "");

            conInfo.rootUrl = (string)GetValue(con, DOWRegistryKeys.Url, DEFAULT_URL);
            // The drive letter becomes a root path, for example "U" gives "U:\"; new keys already
            // hold U, so the fallback T applies to keys that exist without a Drive value.
            conInfo.drive = (string)GetValue(con, DOWRegistryKeys.Drive, "T") + ":\\";
            // GetSynchronizationPath takes no connection, so this path is not read from this
            // connection's key.
            conInfo.startPath = GetSynchronizationPath();

            // A value still stored under Password is encrypted into PasswordEncrypted and then blanked,
            // so this migration runs only once per connection.
            var oldPasswordValue = GetValue(con, DOWRegistryKeys.Password, null);
            if (oldPasswordValue != null)
            {
                string oldPassword = (string)oldPasswordValue;
                if (!string.IsNullOrEmpty(oldPassword))
                {
                    ChangeValue(con, DOWRegistryKeys.PasswordEncrypted, AESEncryptor.Encrypt(oldPassword));
                    ChangeValue(con, DOWRegistryKeys.Password, "");
                }
            }
            // A connection without PasswordEncrypted gets an empty string, which is then passed to
            // Decrypt.
            string encPw = (string)GetValue(con, DOWRegistryKeys.PasswordEncrypted, "");
            conInfo.password = AESEncryptor.Decrypt(encPw);

            int idx = conInfo.rootUrl.LastIndexOf('/');
            if (idx != -1 && (idx + 1) == conInfo.rootUrl.Length)
            {
                conInfo.rootUrl = conInfo.rootUrl.Substring(0, idx);
            }

            // Proxy values come from the shared settings and not from the connection key, so every
            // connection read here gets the same proxy.
            conInfo.useProxy = SettingUseProxy;
            conInfo.proxyServer = SettingProxyServer;
            conInfo.proxyPort = SettingProxyPort;
            conInfo.proxyLogin = SettingProxyLogin;
            conInfo.proxyPassword = SettingProxyPassword;

            return conInfo;
        }

        /// <summary>
        /// Returns true only when this call created the key, and only then writes the given drive,
        /// DEFAULT_URL and SavePassword 1; an existing key is left untouched.
        /// </summary>
        public static bool CheckAndCreateKey(IUiConnection con, string drive)
        {
            bool isNew = false;
            string keyPath = GetRegistryPath(con);

            //Checking if connection key exists
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(keyPath);

            //Create connection key if it does not exist
            if (subKey == null)
            {
                subKey = Registry.CurrentUser.CreateSubKey(keyPath);
                isNew = true;

                if (subKey != null)
                {
                    subKey.SetValue("Drive", drive);
                    subKey.SetValue("Url", DEFAULT_URL);
                    subKey.SetValue("SavePassword", 1);
                }
            }

            if (subKey != null)
            {
                subKey.Close();
            }

            return isNew;
        }

        public static void RenameConnectionKey(string currentKey, string newKey)
        {
            string connectionsRegistryPath = DOW_VELVAZA + "\\" + CONNECTIONS;
            // Opened writable because the rename changes its children; if Connections does not
            // exist the call does nothing.
            RegistryKey connectionsKey = Registry.CurrentUser.OpenSubKey(connectionsRegistryPath, true);

            if (connectionsKey == null)
            {
                return;
            }

            RenameSubKey(connectionsKey, currentKey, newKey);


            connectionsKey.Close();
        }

        public static int GetSynchronizationUpload(IUiConnection con)
        {
            // Both sync getters cast the result to int, so the stored values must be DWORDs; the
            // fallbacks are 2 for upload and 30 for download.
            return (int)GetValue(con, DOWRegistryKeys.SynchronizationUpload, 2);
        }

        public static int GetSynchronizationDownload(IUiConnection con)
        {
            return (int)GetValue(con, DOWRegistryKeys.SynchronizationDownload, 30);
        }

        public static object GetValue(IUiConnection con, DOWRegistryKeys key, object createValue = null)
        {
            return GetValue(GetRegistryPath(con), key, createValue);
        }

        public static bool ChangeValue(IUiConnection con, DOWRegistryKeys key, object value)
        {
            return ChangeValue(GetRegistryPath(con), key, value);
        }

        public static void DeleteValue(IUiConnection con, DOWRegistryKeys key)
        {
            var regPath = GetRegistryPath(con);
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // The value name is the enum member's Description text, taken through
                // GetDescription.
                regKey.DeleteValue(key.GetDescription());
            }
        }

        public static void DeleteKey(IUiConnection con)
        {
            var regPath = GetRegistryPath(con);
            // With throwOnMissingSubKey false a missing key is ignored; DeleteSubKey still refuses
            // a key that has subkeys of its own.
            Registry.CurrentUser.DeleteSubKey(regPath, false);
        }

        /// <summary>
        /// For a connection whose Key is "3" this gives DOW_VELVAZA\Connections\3.
        /// </summary>
        private static string GetRegistryPath(IUiConnection con)
        {
            return DOW_VELVAZA + "\\" + CONNECTIONS + "\\" + con.Key;
        }
    }
}
