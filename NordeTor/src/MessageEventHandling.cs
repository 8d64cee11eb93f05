/*
 * Relays change messages to the Windows shell. One process-wide ExplorerMsgEH subscribes its own
 * handler to a private event. NewExplorerMsg raises that event, and the handler calls
 * SHChangeNotify with the message's event code and paths. Messages not marked for the shell are
 * ignored.
 */
using System;
using System.Runtime.InteropServices;

namespace NordeTor
{
    class ExplorerMsg : EventArgs
    {
        public bool bShell;
        public uint type;
        public string name;
        public string oldname;
        public string url;
    }

    partial class ExplorerMsgEH
    {
        public const uint SHCNE_DELETE = 0x4, SHCNE_RMDIR = 0x10,
            SHCNE_UPDATEDIR = 0x1000, SHCNE_UPDATEITEM = 0x2000;
        /// <summary>
        /// With SHCNF_PATHW, both items are passed as UTF-16 path strings.
        /// </summary>
        private const uint SHCNF_PATHW = 0x5;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint eventId, uint flags, string item1, string item2);

        /// <summary>
        /// Hands a message for the shell to Explorer (SHChangeNotify with the message's event
        /// and paths).
        /// </summary>
        private void DoProcessEvent(object sender, ExplorerMsg msg)
        {
            if (!msg.bShell)
                return;
            try
            {
                // name is the first path and oldname the second, which is the order a rename event
                // expects.
                SHChangeNotify(msg.type, SHCNF_PATHW, msg.name, msg.oldname);
            }
            catch (DllNotFoundException)
            {
                // No shell to notify where shell32 is missing.
            }
        }

        /// <summary>
        /// Created when the class is first used; GetInstance always returns this one instance.
        /// </summary>
        private static ExplorerMsgEH ei = new ExplorerMsgEH();
        private event EventHandler<ExplorerMsg> ExplorerChanges;

        private ExplorerMsgEH()
        {
            ExplorerChanges += DoProcessEvent;
        }

        public static ExplorerMsgEH GetInstance()
        {
            return ei;
        }


        public void NewExplorerMsg(object sender, ExplorerMsg msg)
        {
            ExplorerChanges?.Invoke(sender, msg);
        }
    }
}
