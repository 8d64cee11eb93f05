/*
 * Base for the commands built by UserCommandFactory: Init stores the database helper and offline
 * type and opens a new database context, and must run before Execute, which returns a numeric
 * reply code for a path.
 */
using System;
using GalneLor.Common;
using GalneLor.Data;
using GalneLor.Data.Database;

namespace GalneLor.Offline.UserIPC
{
    internal abstract class AOfflinePath : IExCommand
    {
        protected OfflineConnection offcon { get; private set; }
        protected IDOWContext context { get; private set; }
        protected IDatabaseHelper dbhelper { get; private set; }
        protected IOfflineType offtype { get; set; }

        public void Init(IDatabaseHelper dbhelper, IOfflineType nofftype)
        {
            this.dbhelper = dbhelper;
            context = dbhelper.GetNewContext();
            offtype = nofftype;
        }

        public abstract UInt32 Execute(String path);
    }
}
