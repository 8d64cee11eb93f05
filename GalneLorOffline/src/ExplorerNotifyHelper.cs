using System;
using System.Runtime.InteropServices;

namespace GalneLor.Offline {
    public class ExplorerNotifyHelper {
        /// <summary>
        ///  indicates that an item has changed.
        /// </summary>
        private const int SHCNE_UPDATEITEM = 0x00002000;

        /// <summary>
        ///  dwItem1 contains the path of the item that changed.
        /// </summary>
        private const int SHCNF_PATH = 0x0005;

        /// <summary>
        ///  Indicates that the notification should be delivered immediately, rather than being queued up for a period of time, 
        ///  provideing a flush. This value can be combined with any of the Event ID values.
        /// </summary>
        private const int SHCNF_FLUSH = 0x1000;

        /// <summary>
        ///  Notifies the Shell of an event.
        /// </summary>
        /// <param name="eventId">event which occurred</param>
        /// <param name="flags">informs the Shell about what you modified</param>
        /// <param name="item1">null when used in conjunction with SHCNE_UPDATEIMAGE</param>
        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The path is passed as a UTF-16 string in unmanaged memory, to match the SHCNF_PATH flag;
        /// the memory from StringToHGlobalUni is released once the call returns.
        /// </summary>
        public static void SendChangeNotify(string path) {
            // SHCNF_FLUSH is not passed, so the shell may queue the notification rather than
            // delivering it at once.
            IntPtr item = Marshal.StringToHGlobalUni(path);
            try {
                SHChangeNotify(ExplorerNotifyHelper.SHCNE_UPDATEITEM, ExplorerNotifyHelper.SHCNF_PATH, item, IntPtr.Zero);
            } catch (DllNotFoundException) {
                // No shell to notify where Shell32 is missing; synchronization goes on.
            } finally {
                Marshal.FreeHGlobal(item);
            }
        }
    }
}
