/*
 * Turns launch-at-login on and off by creating or deleting a shortcut in the current user's
 * Startup folder, and reports the setting by checking whether that shortcut exists. Both methods
 * build the same path from the Startup folder and the link name, so the shortcut file is the only
 * state kept.
 */
using GalneLor.Common.Tools;
using IWshRuntimeLibrary;
using System;
using System.Diagnostics;
using File = System.IO.File;
using Path = System.IO.Path;
using Directory = System.IO.Directory;

namespace GalneLor.Tools
{
    /// <summary>
    /// Autostart is controlled by whether a shortcut named GalneLor.lnk exists in the user's
    /// Startup folder.
    /// </summary>
    public static class AutostartHelper
    {
        private static IFileSystemService FileSystemService { get; } = GalneLor.Common.Data.FileSystemService;
        public const string GALNELOR_LINK_NAME = "GalneLor.lnk";

        public static bool GetAutostart()
        {
            string linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), GALNELOR_LINK_NAME);
            if (FileSystemService.ExistsFile(linkPath))
            {
                return true;
            }
            return false;
        }

        public static void SetAutostart(bool value)
        {
            string linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), GALNELOR_LINK_NAME);
            // Acts only when the wanted state differs from the current one, so calling twice with
            // the same value does nothing.
            if ((!FileSystemService.ExistsFile(linkPath)) && value)
            {
                WshShellClass wshShell = new WshShellClass();
                string icoPath = AppDomain.CurrentDomain.BaseDirectory + "Resources\\dow.ico";

                IWshShortcut shortcut;

                shortcut = (IWshShortcut)wshShell.CreateShortcut(linkPath);
                // The shortcut launches the running executable itself; the icon is set only if
                // dow.ico exists under Resources in the application's base directory.
                shortcut.TargetPath = Process.GetCurrentProcess().MainModule.FileName;
                if (FileSystemService.ExistsFile(icoPath))
                {
                    shortcut.IconLocation = icoPath;
                }

                shortcut.Save();
            }
            else if (FileSystemService.ExistsFile(linkPath) && (!value))
            {
                FileSystemService.DeleteFile(linkPath, false);
            }
        }
    }
}
