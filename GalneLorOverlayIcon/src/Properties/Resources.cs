using System.Drawing;

namespace GalneLorOverlayIcon.Properties
{
    /// <summary>
    /// The extension's art, embedded beside the code; the picture is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Icon dow_syncronized => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("dow_syncronized.ico"));
    }
}
