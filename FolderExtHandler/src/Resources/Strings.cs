using System.Resources;

namespace GalneLor.FolderExtHandler.Resources
{
    /// <summary>
    /// The menu texts in Strings.resx.
    /// </summary>
    internal static class Strings
    {
        private static readonly ResourceManager Manager = new ResourceManager("GalneLor.FolderExtHandler.Resources.Strings", typeof(Strings).Assembly);

        internal static string PublishFolder => Manager.GetString("PublishFolder");

        internal static string InviteToFolder => Manager.GetString("InviteToFolder");

        internal static string CreateDroppoint => Manager.GetString("CreateDroppoint");

        internal static string OpenInWebclient => Manager.GetString("OpenInWebclient");

        internal static string SynchronizeFolder => Manager.GetString("SynchronizeFolder");
    }
}
