/*
 * Creates a Windows shortcut in the user's Links folder that points at a given directory,
 * replacing any shortcut already there. Existence checks, the folder creation and the delete go
 * through the shared file-system service, while the shortcut is built and saved through the
 * Windows Script Host COM object.
 */
using System;
using System.IO;
using GalneLor.Common.Tools;
using GalneLor.Data;
using GalneLor.Logging;
using IWshRuntimeLibrary;

namespace GalneLor.Tools
{
    public static class FavoriteCreator
    {
        public const string GALNELOR_FAVORITE_NAME = "GalneLor.lnk";

        private static IFileSystemService FileSystemService { get; } = GalneLor.Common.Data.FileSystemService;

        /// <summary>
        ///     Creates DOW favorite in User profile \ Links
        /// </summary>
        public static void CreateDOWFavorite(string targetPath)
        {
            try
            {

                // The Links folder is created if absent, so the shortcut always has a folder to be
                // saved into.
                string linksFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Links");

                if (!FileSystemService.ExistsDirectory(linksFolderPath))
                {
                    FileSystemService.CreateDirectory(linksFolderPath);
                }

                WshShellClass wshShell = new WshShellClass();

                IWshShortcut shortcut;

                string linkPath = Path.Combine(linksFolderPath, GALNELOR_FAVORITE_NAME);

                // This returns before the old link is deleted, so a missing target leaves any
                // earlier shortcut in place.
                if (!FileSystemService.ExistsDirectory(targetPath))
                {
                    return;
                }

                if (FileSystemService.ExistsFile(linkPath))
                {
                    // Delete shortcut
                    FileSystemService.DeleteFile(linkPath, false);
                }

                // This check runs after the delete, so a shortcut is written only when no file
                // remains at linkPath.
                if (!FileSystemService.ExistsFile(linkPath))
                {
                    // Create shortcut
                    string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources\\dow.ico");

                    shortcut = (IWshShortcut) wshShell.CreateShortcut(linkPath);
                    shortcut.TargetPath = targetPath;
                    // The icon is optional, and IconLocation stays unset when the icon file is not
                    // beside the application.
                    if (FileSystemService.ExistsFile(iconPath))
                    {
                        shortcut.IconLocation = iconPath;
                    }
                    shortcut.Save();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged and not rethrown, so callers get no sign that the
                // shortcut was not created.
                Log.WriteError(Global.LOG_SOURCE, $"Error creating DOW favorite: {ex.Message}");
            }
        }
    }
}
