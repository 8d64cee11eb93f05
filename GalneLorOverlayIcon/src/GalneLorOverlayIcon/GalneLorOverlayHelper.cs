using GalneLor.Common;
using Microsoft.Win32;
using SharpShell.Interop;
using System;
using System.IO;
using System.Linq;

namespace GalneLorOverlayIcon
{
    public class GalneLorOverlayHelper
    {
        protected static GalneLorOverlayHelper dowoh = new GalneLorOverlayHelper();
		private string symbLink = null;
		private string offlinePath = null;
		private static readonly string separator = Path.DirectorySeparatorChar.ToString();

        public static GalneLorOverlayHelper GetInstance()
        {
            return dowoh;
        }

        /// <summary>
        /// Returns null for paths outside both folders or on any error, true or false only when the
        /// client answered.
        /// </summary>
        public virtual bool? CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            bool? bret;
            try
            {
				// Reread on every call so registry changes take effect without restarting
				// Explorer.
				RefreshPath();
                if (path == null || offlinePath == null)
                {
                    bret = null;
                    return bret;
                }
				// Lowercased because the stored paths are lowercased too, making StartsWith
				// case-insensitive.
				path = path.ToLower();

				// check whether the given path starts with the offline path
				bret = null;
				if (path.StartsWith(offlinePath))
                {
					// file path is included in offline path
					bret = true;
					// check whether to replace offline map with symbolic link
					if (symbLink != null)
                    {
                        try
                        {
							// Strips offline path plus one character. For "c:\off\" and
							// "c:\off\a\b.txt" this gives "b.txt" after the first segment is
							// dropped; a path equal to the prefix throws and keeps the original
							// path.
							string fname = path.Substring(offlinePath.Length+1);
							if (fname.Contains(separator))
                            {
								// fname has offline path folder
								fname = fname.Substring(fname.IndexOf(separator)+1);
                            }
                            else
                            {
								// fname is already offline path folder
								fname = "";
                            }
							// The client is asked about the linked location, not the offline one,
							// when a link is configured.
							path = Path.Combine(symbLink, fname);
							if (path.EndsWith(separator))
							{
								// cut back
								path = path.Substring(0, path.Length -1);
							}
						}
						catch { }
                    }
                }
                // Paths reached through the link itself also qualify, even when no offline path
                // match occurred.
                if (symbLink!= null && path.StartsWith(symbLink))
                {
					// file path is included in symbolic link
					bret = true;
                }

				// only request if we know that we should 
                if (bret == true)
                {
                    // Only paths inside one of the folders cost a pipe round trip.
                    bret = IsSynchronized(path);
                    DebugOut("GalneLorOverlayIcon.CanShowOverlay bret=" + bret + " file=" + path);
                    return bret;
                }

                bret = null;
                return bret;
            }
            catch (Exception e)
            {
                DebugOut("GalneLorOverlayIcon.CanShowOverlay exception=" + e);
                bret = null;
                return bret;
            }
        }

		protected virtual void RefreshPath()
        {
			RegistryKey myKey = Registry.CurrentUser.OpenSubKey(IPC_Parameters.OFFLINE_KEY_PATH);
			if (myKey != null)
			{
				// read offline path
				Object oVal = myKey.GetValue(IPC_Parameters.OFFLINE_KEY_SYMLINK);
				if (oVal != null && !string.IsNullOrEmpty((string)oVal))
                {
					symbLink = ((string)oVal).ToLower();
                }
                else
                {
					symbLink = null;
                }

				oVal = myKey.GetValue(IPC_Parameters.OFFLINE_KEY_NAME);
				if (oVal != null && !string.IsNullOrEmpty((string)oVal))
				{
					offlinePath = ((string)oVal).ToLower();
				}
				else
				{
					offlinePath = null;
				}
				// A trailing separator stops "c:\off" from matching a sibling such as
				// "c:\offline".
				if (offlinePath != null && !offlinePath.EndsWith(separator)) offlinePath += separator;
                if (symbLink != null && !symbLink.EndsWith(separator)) symbLink += separator;
				myKey.Close();
			}
		}

		protected virtual bool? IsSynchronized(string selectedFile)
        {
            // internal return value. default is null to prevent drawing of the icon
            bool? bret = null;
            try
            {
                UInt32 state = IPC_Client.GetInstance().SendCommand(ExtensionCommands.ICON_SYNCHRONIZED, selectedFile);
                // Any other reply, including UInt32.MaxValue from a failed call, leaves the result
                // null so no icon is drawn.
                if (state == (UInt32)ExtensionCommands.ICON_SYNCHRONIZED)
                {
                    // we tried to synchronize, and succeeded (either synchronized, or synchronization block)
                    bret = true;
                }
                else if (state == (UInt32)ExtensionCommands.ICON_UNSYNCHRONIZED)
                {
                    // we need to synchronize the file
                    bret = false;
                }
                else
                {
                    // the client did not respond in time, do not draw the icon
                    bret = null;
                }
            }
            catch (Exception e)
            {
                // WCF Exception, (client not running?)
                DebugOut("GalneLorOverlayIcon.IsSynchronized exception=" + e);
            }

            DebugOut("GalneLorOverlayIcon.IsSynchronized bret=" + bret);
            return bret;
        }

        public static void DebugOut(String msg)
        {
        }


    }
}
