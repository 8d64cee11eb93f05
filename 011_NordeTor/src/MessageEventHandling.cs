using System;

namespace NordeTor
{
    /// <summary>
    /// Describes a shell change notification; oldname is used with renames.
    /// </summary>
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
        /// <summary>
        /// Singleton created eagerly, with DoProcessEvent subscribed once in the private
        /// constructor.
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


        /// <summary>
        /// Raises the event synchronously on the caller's thread.
        /// </summary>
        public void NewExplorerMsg(object sender, ExplorerMsg msg)
        {
            ExplorerChanges?.Invoke(sender, msg);
        }
    }
}
