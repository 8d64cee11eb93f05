using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using GalneLor.Common;

namespace GalneLorOverlayIcon
{
    /// <summary>
	/// GalneLorOverlayIcon is an icon overlay handler that marks files and folders
	/// in the offline folder (or its symbolic link) that are synchronized.
    /// </summary>
    [Guid("36141FD6-1A75-4307-8D61-33ECF92E756C")]
    [ComVisible(true)]
    public class GalneLorOverlayIcon : SharpIconOverlayHandler
    {
        protected override int GetPriority()
        {
            // Explorer shows only a limited number of overlays; this value ranks the handler
            // against others for the same item.
            return 51;
        }
        
        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            bool? canShow = GalneLorOverlayHelper.GetInstance().CanShowOverlay(path, attributes);
			// Both null and false suppress the overlay.
			return (canShow.HasValue && canShow.Value);
		}

        protected override System.Drawing.Icon GetOverlayIcon()
        {
			return Properties.Resources.dow_syncronized;
        }
    }
}
