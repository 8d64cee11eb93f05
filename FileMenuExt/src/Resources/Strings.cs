using System.Resources;

namespace GalneLor.FileMenuExt.Resources
{
    /// <summary>
    /// The menu texts in Strings.resx.
    /// </summary>
    internal static class Strings
    {
        private static readonly ResourceManager Manager = new ResourceManager("GalneLor.FileMenuExt.Resources.Strings", typeof(Strings).Assembly);

        internal static string Report => Manager.GetString("Report");

        internal static string Share_Link => Manager.GetString("Share_Link");

        internal static string Share_Mail => Manager.GetString("Share_Mail");
    }
}
