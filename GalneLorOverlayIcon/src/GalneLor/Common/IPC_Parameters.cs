namespace GalneLor.Common
{
    public class IPC_Parameters
    {
        /// <summary>
        /// Both endpoints use the local named-pipe scheme, so the client must be running on the
        /// same machine for any call to reach it.
        /// </summary>
        public static readonly string SERVER_ADDRESS = "net.pipe://localhost";
        public static readonly string URL = "PipeIPC";
        public static readonly string PIPE_URL = SERVER_ADDRESS + "/" + URL;

        public static readonly string SERVICE_SERVER_ADDRESS = "net.pipe://localhost";
        public static readonly string SERVICE_URL = "DOWService";
        public static readonly string SERVICE_PIPE_URL = SERVICE_SERVER_ADDRESS + "/" + SERVICE_URL;

        /// <summary>
        /// Read from the current user's hive, so each user can have a different offline folder and
        /// link.
        /// </summary>
        public const string OFFLINE_KEY_PATH = @"SOFTWARE\velvaza\GalneLor Client";
        public const string OFFLINE_KEY_NAME = "OfflinePath";
        public const string OFFLINE_SYNC_FLAG = "NeedsStartupSync";
        public const string OFFLINE_KEY_SYMLINK = "SymbolicLink";

    }
}
