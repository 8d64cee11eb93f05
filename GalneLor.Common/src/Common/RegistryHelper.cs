using Microsoft.Win32;
using System;
using GalneLor.Logging;
using System.Windows;

namespace GalneLor.Common
{
    /// <summary>
    /// Reads and writes client settings under HKEY_CURRENT_USER; value names come from
    /// GetDescription on the key enum.
    /// </summary>
    public class RegistryHelper
    {
        #region StandardValues

        protected static string DEFAULT_OFFLINE_PATH = @"c:\DOW\";
        protected static string DEFAULT_URL = @"https://storage.example/probdav";
        #endregion

        protected static string DOW_VELVAZA = @"SOFTWARE\velvaza\GalneLor Client";

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE, not the user hive; any failure, such as a missing key or
        /// an unparsable string, yields null.
        /// </summary>
        public static Version GetCurrentVersion()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DOW_VELVAZA))
                {
                    string versionString = (string)key.GetValue("CurrentVersion");
                    return Version.Parse(versionString);
                }
            }
            catch
            {
                return null;
            }
        }

        #region HELPER METHODS
        public static string GetSynchronizationPath()
        {
            return (string)RegistryHelper.GetValue(DOWRegistryKeys.OfflinePath, DEFAULT_OFFLINE_PATH);
        }
        #endregion

        #region REGISTRY GETTERS AND SETTERS
        public static Object GetValue(DOWRegistryKeys key, Object createValue = null)
        {
            return GetValue(RegistryHelper.DOW_VELVAZA, key, createValue);
        }

        /// <summary>
        /// The node must already exist; it is opened writable because a missing value is created
        /// from createValue. Without createValue a missing value returns null.
        /// </summary>
        public static Object GetValue(string registryNode, DOWRegistryKeys key, Object createValue = null)
        {
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registryNode, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                Object storedValue = regKey.GetValue(key.GetDescription());

                if (storedValue == null && createValue != null)
                {
                    // Writing the default back means later reads find the value without needing a
                    // default.
                    regKey.SetValue(key.GetDescription(), createValue);
                    storedValue = createValue;
                }
                return storedValue;
            }
        }


        public static bool ChangeValue(DOWRegistryKeys key, Object value)
        {
            return ChangeValue(DOW_VELVAZA, key, value);
        }

        public static bool ChangeValue(string registryNode, DOWRegistryKeys key, Object value)
        {
            Object val = value;

            // RegistryKey.SetValue rejects null, so null is stored as an empty string.
            if(val == null)
            {
                val = "";
            }

            try
            {
                using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryNode, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    regKey.SetValue(key.GetDescription(), val);
                }

                return true;
            }
            catch (Exception e)
            {
                // The proxy password is masked so it never reaches the log.
                Log.WriteError("Registry", "Error setting " + key.ToString() + " to " + (key == DOWRegistryKeys.ProxyPassword ? "***" : val) + ": " + e.ToString());
                return false;
            }
        }

        public static void DeleteValue(DOWRegistryKeys key)
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DOW_VELVAZA, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // This overload throws when the value does not exist, so the value must be
                // present.
                regKey.DeleteValue(key.GetDescription());
            }
        }

        /// <summary>
        /// Rename an existing SubKey.
        /// </summary>
        ///<param name="parentKey">Parent SubKey</param>
        ///<param name="subKeyName">SubKey Name</param>
        ///<param name="newSubKeyName">New Name of SubKey</param>
        ///<returns>true -> succeeded, false -> failed</returns>
        public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            // The old tree is deleted only after the copy returns, so an exception while copying
            // leaves the original in place.
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        /// <summary>
        /// Copy a registry key.
        /// </summary>
        ///<param name="parentKey">The parent key the key you want to copy is in.</param>
        ///<param name="keyNameToCopy">Name of the key you want to copy.</param>
        ///<param name="newKeyName">Name of the new key.</param>
        ///<returns>true -> succeeded, false -> failed</returns>
        public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {

            // CreateSubKey also opens an existing key, so copied values are merged into any
            // destination that is already there.
            using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))
            using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
                RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }

        /// <summary>
        /// Copy all the values and sub keys in a given regkey to another key.
        /// </summary>
        ///<param name="sourceKey">The key you want to copy.</param>
        ///<param name="destinationKey">The key you want to copy to.</param>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // copy over all the values
            foreach (var valueName in sourceKey.GetValueNames())
            {
                // any sub keys are taken care of below
                var objValue = sourceKey.GetValue(valueName);

                // get the kind of the key (String, DWORD, etc)
                var valKind = sourceKey.GetValueKind(valueName);

                // Passing the source kind keeps types such as DWORD or expandable string; without
                // it the kind would be inferred from the CLR type.
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            // do any sub keys
            foreach (var sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                using (var sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
                // create or open the sub key in the destination
                using (var destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
                    RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }
        #endregion

        #region SETTINGS GETTERS AND SETTERS 
        /// <summary>
        /// Returns null when the value is absent; unlike the proxy settings, no default is written.
        /// </summary>
        public static string SettingOfflinePath
        {
            get
            {
                Object result = GetValue(DOWRegistryKeys.OfflinePath);
                if (result != null)
                {
                    return result.ToString();
                }
                return null;
            }
            set
            {
                ChangeValue(DOWRegistryKeys.OfflinePath, value);
            }
        }

        public static bool SettingUseProxy
        {
            get
            {
                // Writes 0 on first read; only a stored 1 counts as true, any other number as
                // false.
                Object result = GetValue(DOWRegistryKeys.UseProxy, 0);
                int resultInt = 0;
                /* result will be null if this value did not exist before. This will happen if a previous installation did not have a proxy option */
                if (result != null && Int32.TryParse(result.ToString(), out resultInt))
                {
                    if (resultInt == 1)
                        return true;
                }
                return false;
            }                                                                                                                       
            set
            {
                // Stored as 1 or 0 rather than a bool so the getter can parse it.
                int result = 0;
                if (value == true)
                {
                    result = 1;
                }
                ChangeValue(DOWRegistryKeys.UseProxy, result);
            }
        }

        public static string SettingProxyServer
        {
            get
            {
                // A missing value is created as an empty string; the cast expects the stored value
                // to be a string.
                return (string)GetValue(DOWRegistryKeys.ProxyServer, "");
            }
            set
            {
                ChangeValue(DOWRegistryKeys.ProxyServer, value);
            }
        }

        public static int SettingProxyPort
        {
            get
            {
                // A missing or non-numeric value gives 0 and nothing is written back.
                Object result = GetValue(DOWRegistryKeys.ProxyPort);
                int resultInt = 0;
                /* result will be null if this value did not exist before. This will happen if a previous installation did not have a proxy port option */
                if (result != null && Int32.TryParse(result.ToString(), out resultInt))
                {
                    return resultInt;
                }
                return 0;
            }
            set
            {
                ChangeValue(DOWRegistryKeys.ProxyPort, value);
            }
        }

        public static string SettingProxyLogin
        {
            get
            {
                return (string)GetValue(DOWRegistryKeys.ProxyLogin, "");
            }
            set
            {
                ChangeValue(DOWRegistryKeys.ProxyLogin, value);
            }
        }

        public static string SettingProxyPassword
        {
            get
            {
                return (string)GetValue(DOWRegistryKeys.ProxyPassword, "");
            }
            set
            {
                ChangeValue(DOWRegistryKeys.ProxyPassword, value);
            }
        }
        #endregion
    }
}
