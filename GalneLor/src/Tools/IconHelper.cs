/*
 * Loads the application's images and tray icons from pack resources into static fields that are
 * set when the class is first used. GetResourceUri turns a relative resource path into a pack URI,
 * GetImage and GetIcon load from that URI, and Init freezes the images.
 */
using GalneLor.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GalneLor.Tools
{
    public static class IconHelper
    {
        public static BitmapImage ImageError = GetImage("Resources\\images\\Error.png");
        public static BitmapImage ImageWarning = GetImage("Resources\\images\\Warning.png");
        public static BitmapImage ImageMain = GetImage("Resources\\images\\Dow32.png");
        public static BitmapImage ImageSynchronized = GetImage("Resources\\images\\Synchronized.png");
        public static BitmapImage ImageRefresh = GetImage("Resources\\images\\Refresh.png");

        public static Icon IconMain = GetIcon("Resources\\dow_small.ico");
        public static Icon IconWarning = GetIcon("Resources\\images\\TrayWarning.ico");
        public static Icon IconError = GetIcon("Resources\\images\\TrayError.ico");
        public static Icon IconSynchronized = GetIcon("Resources\\images\\TraySynchronized.ico");
        public static Icon IconRefresh = GetIcon("Resources\\images\\TrayUnsynchronized.ico");

        public static Icon GetIcon(string path)
        {
            using (var stream = Application.GetResourceStream(GetResourceUri(path)).Stream)
            {
                // Each icon is loaded at the system's small icon size, using the entry in the .ico
                // closest to it.
                return new Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
            }
        }

        public static void Init()
        {
            //This _should_ improve memory usage for a longer runtime
            ImageError.Freeze();
            ImageWarning.Freeze();
            ImageMain.Freeze();
            ImageSynchronized.Freeze();
            ImageRefresh.Freeze();
        }

        public static BitmapImage GetImage(string path)
        {
            return new BitmapImage(GetResourceUri(path));
        }

        public static System.Uri GetResourceUri(string path)
        {
            return new System.Uri($"pack://application:,,,/{path}");
        }
    }
}
