/*
 * Reads and writes the per-user client registry key under HKEY_USERS, using the user's SID as the
 * first part of the key path, and reports whether that user's synchronization is under way. The
 * service uses it to find each user's offline folder and to set that user's NeedsStartupSync flag.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace DOWService
{
    public class DowClientChecker
    {
        static string processName = "GalneLor";

        public static string GetPath(string sid)
        {
            string keyLoc = sid + "\\SOFTWARE\\velvaza\\GalneLor Client";
            // OpenSubKey returns null when that user's hive is not loaded or the client key is
            // absent, so callers receive null.
            RegistryKey rk = Registry.Users.OpenSubKey(keyLoc);
            if (rk != null)
            {
                string offlinePath = (string)rk.GetValue("OfflinePath");
                rk.Close();
                return offlinePath;
            }

            return null;
        }

        public static bool IsSynchronizationRunning(string sid)
        {
            try
            {
                // Synchronization counts as running only if a client process exists and the
                // service's own state for this SID says running; any exception counts as not
                // running.
                if (Process.GetProcessesByName(processName).Length == 0)
                {
                    return false;
                }

                return SynchronizationStates.IsRunning(sid);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public static void SetDirtyFlag(string sid)
        {
            string keyLoc = sid + "\\SOFTWARE\\velvaza\\GalneLor Client";
            // The key is opened writable; if it is missing, nothing is written.
            RegistryKey rk = Registry.Users.OpenSubKey(keyLoc, true);
            if (rk != null)
            {
                rk.SetValue("NeedsStartupSync", 1, RegistryValueKind.DWord);
                rk.Close();
            }
        }
    }
}
