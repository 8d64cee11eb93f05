using System.Drawing;

namespace GalneLor.FolderExtHandler.Properties
{
    /// <summary>
    /// The extension's art, embedded beside the code; the picture is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Image dow16 => Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("dow16.png"));
    }
}
