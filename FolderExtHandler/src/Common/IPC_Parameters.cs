/*
 * Holds shared constants: the pipe addresses of the IPC and ServiceIPC endpoints, and a registry
 * key path with value names.
 */
using System;
using System.Runtime.CompilerServices;

namespace GalneLor.Common
{
	public class IPC_Parameters
	{
		public static readonly String SERVER_ADDRESS = "net.pipe://localhost";

		public static readonly String URL = "PipeIPC";

		public static readonly String PIPE_URL = SERVER_ADDRESS + "/" + URL;

		public static readonly String SERVICE_SERVER_ADDRESS = "net.pipe://localhost";

		public static readonly String SERVICE_URL = "DOWService";

		public static readonly String SERVICE_PIPE_URL = SERVICE_SERVER_ADDRESS + "/" + SERVICE_URL;

		public const string OFFLINE_KEY_PATH = @"SOFTWARE\velvaza\GalneLor Client";

		public const string OFFLINE_KEY_NAME = "OfflinePath";

		public const string OFFLINE_SYNC_FLAG = "NeedsStartupSync";

		public const string OFFLINE_KEY_SYMLINK = "SymbolicLink";
	}
}
