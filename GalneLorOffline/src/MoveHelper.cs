/*
 * Finds where an entry now lives on the server after a move or rename, expressed as a path in the
 * local tree. GetServerPath asks the server for the entry's info. It maps the returned name to a
 * local path through the parent folder's database entry, and falls back to the full path the
 * server reports when that parent is not synchronized. Instances come from GetInstance, and the
 * database lookup goes through an overridable method.
 */
using GalneLor.Data.Database;
using System;
using GalneLor.Common;
using System.IO;
using GalneLor.Logging;
using GalneLor.Common.Tools;

namespace GalneLor.Offline {
    public class MoveHelper {
        private IOfflineManager Manager;
        private IDOWContext ctx;

        protected MoveHelper(IOfflineManager Manager, IDOWContext ctx) {
            this.Manager = Manager;
            this.ctx = ctx;
        }

        public static MoveHelper GetInstance(IOfflineManager Manager, IDOWContext ctx) {
            return new MoveHelper(Manager, ctx);
        }

        public ServerPath GetServerPath(MetaData md, long id, string LogSource) {
            ComEntry ce = Manager.GetComEntry(md, false);
            // A positive id replaces the id of the entry; zero or a negative value keeps the
            // entry's own id.
            if (id > 0) {
                ce.id = id;
            }
            Result res = Manager.Communication.GetInfo(ce);
            // Server errors other than NotFound and Forbidden yield a result marked HasException
            // that keeps the entry's current path. NotFound, Forbidden or a missing old name yield
            // null.
            if (res.ServerEx != null && res.ServerEx.Code != ServerExceptionType.NotFound && res.ServerEx.Code != ServerExceptionType.Forbidden) {
                return new ServerPath(md.PathString) { HasException = true };
            }
            if (res.ServerEx != null || ce.oldname == null) {
                return null;
            }
            // create the new path
            String newPath = GetPathIfSynchronized(ce.id, ce.oldname);
            if (newPath == null) {
                Log.Trace(LogSource, "Cannot create new path from local information: " + ce.oldname + " -> ask server for the new path");
                // … if there is no local path name, ask the server for the clean path name
                res = Manager.Communication.GetPath(ce);
                if (res.ServerEx != null || ce.fullPath == null) {
                    return null;
                }
            }
            // A path taken from the server lies in a folder with no local database entry, so it is
            // flagged as not selected for synchronization.
            if (newPath == null && ce.fullPath != null) {
                return new ServerPath(ce.fullPath) { IsSelectedForSynchronization = false };
            }
            return new ServerPath(newPath);
        }

        /// <summary>
        /// Example: a name ending in \123\report.docx gives parent id 123. If that folder's stored
        /// path is \Projects the result is \Projects\report.docx; for the root \ it is
        /// \report.docx. Fewer than two segments or a non-numeric parent throw, are logged, and
        /// give null.
        /// </summary>
        private string GetPathIfSynchronized(long dowId, string nameFromServer) {
            string pathFromDb = null, name = null;
            string[] parts = nameFromServer.Split(new char[] { '\\' });
            try {
                MetaData md = GetMetaById(Convert.ToInt64(parts[parts.Length - 2]));
                if (md == null) { //Folder is not synchronized
                    return null;
                }
                pathFromDb = md.PathString;
                name = parts[parts.Length - 1];
                if (pathFromDb.Equals("\\")) {
                    return pathFromDb + name;
                } else {
                    return pathFromDb + "\\" + name;
                }
            } catch (Exception e) {
                Log.WriteError(Manager.LogSource, "MoveHelper id=" + dowId + " nameFromServer=" + nameFromServer + " " + e);
            }
            return null;
        }

        protected virtual MetaData GetMetaById(long lid) {
            return Manager.DBHelper.GetMetaDataByDowId(ctx, lid);
        }
    }

    public class ServerPath {
        public ServerPath(String path) {
            this.Path = path;
            this.IsSelectedForSynchronization = true;
        }

        public String Path { get; set; }
        public bool IsSelectedForSynchronization { get; set; }
        public bool HasException { get; set; }
    }
}
