/*
 * Manages a SQLite file that stores one MetaData row per synchronized file or folder, plus an
 * Information table holding the schema version. CheckCreateDatabase prepares the store: it creates
 * the file if it is absent, runs the base InitDatabase, upgrades the schema through CheckVersion
 * and adds a row for the root path. Most query and edit methods work on a context supplied by the
 * caller and leave saving to it; the overloads without a context open their own and dispose it.
 * Hierarchy rests on string prefixes of PathString, with backslash separators and "\" as the root,
 * and Status is a bit field tested against FileStatus flags.
 */
using System.Collections.Generic;
using GalneLor.Common.Tools;
using GalneLor.Logging;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.Objects;
using System.Linq;

namespace GalneLor.Data.Database
{
    public class DatabaseHelper : DbTool, IDatabaseHelper
    {
        /// <summary>
        /// Path of the root row added when the database is prepared; null or empty skips that step.
        /// </summary>
        private string _rootPath;
        
        public DatabaseHelper(string dbPath, String rootPath = null) : base(dbPath) {
            _rootPath = rootPath;
        }

        #region DatabaseCreation

        /// <summary>
        /// Vérifie l'existence de la base de donnée, si elle n'existe pas elle la crée
        /// </summary>
        public void CheckCreateDatabase(IFileSystemService fileSystemService)
        {
            if (!fileSystemService.ExistsFile(DBPath))
            {
                Log.Trace("DATABASE", "No database found, creating new one at " + DBPath, null, null);
                // Creates an empty database file; tables are handled by the steps below.
                SQLiteConnection.CreateFile(DBPath);
            }

            // quelle que soit l'origine de la base, on fait des vérifications/mises à jour
            InitDatabase();
            // The version upgrade alters the MetaData table, so that table has to exist by this
            // point.
            CheckVersion();
            
            // The root row is inserted only when no row with that exact path exists yet, so
            // repeated start-ups do not duplicate it.
            if (_rootPath != null && _rootPath.Length > 0)
            {
                using (IDOWContext ctx = GetNewContext()) // Eviter le busy
                {
                    if (GetMetaDataByPath(ctx, _rootPath) == null)
                    {
                        MetaData root = new MetaData() { IsFolder = true, PathString = _rootPath };
                        AddMetaData(ctx, root);
                        SaveChanges(ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Test Information.DBVersion against latest know version
        /// </summary>
        public void CheckVersion()
        {
            // Looks the Information table up in sqlite_master and, on an older file without it,
            // creates it with DBVersion '0' so the upgrade below runs.
            if (ExecuteQuery("SELECT name FROM sqlite_master WHERE type='table' AND name='Information'", null).Count == 0)
            {
                InitInfoTable();
            }

            using (IDOWContext ctx = GetNewContext())
            {
                Information info = GetDBVersionInfo(ctx);
                // Each upgrade step is guarded by the version it brings the schema to: a fresh
                // table holds "0", so LastWriteTime is added and "1" stored, and a later start
                // reads 1 and skips it. A new step would follow with its own threshold. int.Parse
                // throws if the stored value is not an integer.
                if (int.Parse(info.InfoValue) < 1)
                {
                    AddLastWriteTimeColumn();
                    info.InfoValue = "1";
                }

                // Saves the new version value, if any, together with anything else pending in the
                // context.
                SaveChanges(ctx);
            }
        }

        private void InitInfoTable()
        {
            string query = "CREATE TABLE [Information] ([InfoKey] TEXT PRIMARY KEY NOT NULL,[InfoValue] TEXT NOT NULL);";
            ExecuteNonQuery(query, null);
            query = "INSERT INTO [Information](InfoKey, InfoValue) VALUES('DBVersion','0');";
            ExecuteNonQuery(query, null);
        }

        /// <summary>
        /// Never returns null: a missing DBVersion row is created with "0" and saved at once.
        /// </summary>
        private Information GetDBVersionInfo(IDOWContext ctx)
        {
            Information info = ctx.Information.FirstOrDefault(i => i.InfoKey.Equals("DBVersion"));
            if (info == null)
            {
                info = new Information();
                info.InfoKey = "DBVersion";
                info.InfoValue = "0";

                ctx.Information.AddObject(info);
                SaveChanges(ctx);
            }

            return info;
        }

        /// <summary>
        /// The new column is filled from LastModified so existing rows start with equal values
        /// rather than NULL.
        /// </summary>
        private void AddLastWriteTimeColumn()
        {
            string query = "ALTER TABLE [MetaData] ADD COLUMN [LastWriteTime] INTEGER NULL;";
            ExecuteNonQuery(query, null);
            query = "UPDATE [MetaData] SET [LastWriteTime] = [LastModified];";
            ExecuteNonQuery(query, null);
        }

        /// <summary>
        /// Renvoi la base de donnée initialisée avec le modèle de données de l'application
        /// </summary>
        /// <returns>Le modèle de donnée de l'application initialisé</returns>
        public IDOWContext GetNewContext()
        {
            // Each call makes a new context that the caller must dispose. Dates are stored as
            // ticks, and busy timeout=5000 makes SQLite wait up to 5 seconds for a lock held by
            // another connection before failing.
            return new DOWContext("metadata=res://*/Database.Model.csdl|res://*/Database.Model.ssdl|res://*/Database.Model.msl;provider=System.Data.SQLite;provider connection string=\"data source=" + this.DBPath + ";Version=3;DateTimeFormat=Ticks;busy timeout=5000\"");
        }
        #endregion

        #region DatabaseOperation

        /// <summary>
        /// Specification: les objets qui ne sont pas des dossiers mapés ne doivent pas avoir de parents mappés (ni de descendants)
        /// </summary>
        public List<MetaData> GetChangedObjects(IDOWContext ctx)
        {
            // A row is returned when it lacks the MAPPED flag, is not the root "\", lacks
            // FORCE_OFFLINE, and counts as changed: never synced locally, modified since its last
            // local sync, without a DowId, or flagged PLACEHOLDER. Rows with a DowId but no remote
            // sync time are excluded. For example, a new unmapped file with no DowId and no sync
            // times is returned.
            return (from md in ctx.MetaData
                    where (md.Status & (long)FileStatus.MAPPED) == 0
                            && !md.PathString.Equals(@"\") // On n'enregistre pas la synchro de la racine
                            && (md.LastSynchronizationLocalLong == null || md.LastModifiedLong != md.LastSynchronizationLocalLong || md.DowId == null || (md.Status & (long)FileStatus.PLACEHOLDER) == (long)FileStatus.PLACEHOLDER) // est considéré comme changé s'il n'a jamais été synchro ou lastmodified != lastsync ou DowId == null ou PLACEHOLDER                        
                            && (md.Status & (long)FileStatus.FORCE_OFFLINE) != (long)FileStatus.FORCE_OFFLINE
                            && !(md.DowId != null && md.LastSynchronizationRemoteLong == null) // il a eu au moins un upload réussi
                    select md).ToList();
        }

        
        /// <summary>
        /// Null when no row carries that DowId; if several do, which one comes back is not
        /// specified.
        /// </summary>
        public MetaData GetMetaDataByDowId(IDOWContext ctx, long id)
        {
            return (from md in ctx.MetaData
                    where md.DowId == id
                    select md).FirstOrDefault();
        }
        
        public MetaData GetMetaDataById(IDOWContext ctx, long id)
        {
            return (from md in ctx.MetaData
                    where md.Id == id
                    select md).FirstOrDefault();
        }

        /// <summary>
        /// The context is disposed before the caller gets the row, so edits to it are not saved
        /// through this method.
        /// </summary>
        public MetaData GetMetaDataByPath(string path)
        {
            using (IDOWContext ctx = GetNewContext())
            {
                return GetMetaDataByPath(ctx, path);
            }
        }

        public MetaData GetMetaDataByPath(IDOWContext ctx, string path)
        {
            var q = ctx.MetaData.Where(md => md.PathString.Equals(path));
            
            return q.FirstOrDefault();
        }

        /// <summary>
        /// Finds a row by the path it had before a move, as recorded by MoveMetaData.
        /// </summary>
        public MetaData GetMetaDataByOldPath(IDOWContext ctx, string path)
        {
            var q = ctx.MetaData.Where(md => md.OldPathString.Equals(path));
            
            return q.FirstOrDefault();
        }

        public MetaData GetMetaDataByPathAndDowId(IDOWContext ctx, string path, long dowId)
        {
            var q = ctx.MetaData.Where(md => md.PathString.Equals(path) && md.DowId == dowId);

            return q.FirstOrDefault();
        }

        public MetaData GetMetaDataByPathAndDowIsNotNull(IDOWContext ctx, string path)
        {
            var q = ctx.MetaData.Where(md => md.PathString.Equals(path) && md.DowId != null);

            return q.FirstOrDefault();
        }

        /// <summary>
        /// A trailing backslash is appended so "\A" matches "\A\b" and "\A\b\c" but not "\AB"; all
        /// descendants at any depth are returned, never the path's own row.
        /// </summary>
        public List<MetaData> GetChildrenFrom(IDOWContext ctx, string path)
        {
            if (!path.EndsWith(@"\"))
                path += @"\";

            var q = ctx.MetaData.Where(md => md.PathString.StartsWith(path) && !md.PathString.Equals(path));

            return q.ToList();
        }

        public List<MetaData> GetDirectChildrenFrom(IDOWContext ctx, string path)
        {
            if (!path.EndsWith(@"\"))
                path += @"\";

            // Level is counted on the path with its trailing backslash: "\A\" has two, so "\A\b"
            // (two) is kept while "\A\b\c" (three) is dropped.
            int level = GetPathLevel(path);

            List<MetaData> res = new List<MetaData>();

            foreach (MetaData child in GetChildrenFrom(ctx, path))
                if (GetPathLevel(child.PathString) == level)
                    res.Add(child);

            return res;
        }

        public int CountMappedChildrenFrom(IDOWContext ctx, string path)
        {
            if (!path.EndsWith(@"\"))
                path += @"\";

            // Counts descendants at any depth flagged as mapped, loading them into memory before
            // counting.
            var q = ctx.MetaData.Where(md => md.PathString.StartsWith(path) && !md.PathString.Equals(path) && md.IsMappedFolder);

            return q.ToList().Count;
        }

        /// <summary>
        /// The level is the number of backslashes; null, empty or whitespace gives 0.
        /// </summary>
        private int GetPathLevel(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return 0;

            return path.Count(p => p == '\\');
        }

        /// <summary>
        /// Filters an in-memory list rather than the database, and unlike GetChildrenFrom it keeps
        /// an entry whose PathString equals the path with its trailing backslash.
        /// </summary>
        public List<MetaData> GetChildrenFromInList(string path, List<MetaData> list)
        {
            if (!path.EndsWith(@"\"))
                path += @"\";

            return list.Where(md => md.PathString.StartsWith(path)).ToList();
        }

        /// <summary>
        /// Move a MetaData that as its OldPath 
        /// </summary>
        public void MoveMetaData(IDOWContext ctx, string oldPath, string newPath, bool resetOldPath = false)
        {
            // A path with no row is ignored silently.
            MetaData mdToMove = GetMetaDataByPath(ctx, oldPath);

            if (mdToMove == null)
                return; // je ne sais pas mettre une erreur ici

            MoveMetaData(ctx, mdToMove, oldPath, newPath, resetOldPath);
        }

        public void MoveMetaData(IDOWContext ctx, MetaData md, string oldPath, string newPath, bool resetOldPath = false)
        {
            // OldPathString rules: a reset clears it; a row with a DowId and no old path records
            // its current path; moving back onto the recorded old path clears it. So a synced "\A"
            // moved to "\B" gets OldPath "\A", and moving it back to "\A" clears it. Nothing is
            // saved here; the caller saves the context.
            if (resetOldPath)
                md.OldPathString = null;
            else if (md.DowId.HasValue && string.IsNullOrEmpty(md.OldPathString))
                md.OldPathString = md.PathString;
            else if (string.Equals(md.OldPathString, newPath))
                md.OldPathString = null;


            string old_base = md.PathString;
            md.PathString = newPath;

            // Il faut faire un replace dans le path des enfants
            if (md.IsFolder)
            {
                // Both bases get a trailing backslash so only whole segments are swapped: moving
                // "\A" to "\B" turns "\A\x\y" into "\B\x\y" and leaves "\AB" alone.
                old_base += @"\";
                newPath += @"\";

                foreach (MetaData child in GetChildrenFrom(ctx, old_base))
                {
                    // Only the leading folder part is rewritten, so a repeated segment deeper in a
                    // child path stays.
                    child.PathString = newPath + child.PathString.Substring(old_base.Length);

                    // A child's old path is rebased only when it also lay under the moved folder.
                    if (child.OldPathString != null && child.OldPathString.StartsWith(old_base))
                        child.OldPathString = newPath + child.OldPathString.Substring(old_base.Length);
                }
            }
        }

        /// <summary>
        /// Runs a string Replace over every row's PathString and saves in one go, so each
        /// occurrence of oldPath inside a path is replaced, not just the leading one.
        /// </summary>
        public void UpdateRootPath(string oldPath, string newPath)
        {
            using (IDOWContext ctx = GetNewContext())
            {
                foreach (MetaData mdChanged in ctx.MetaData)
                    mdChanged.PathString = mdChanged.PathString.Replace(oldPath, newPath);

                SaveChanges(ctx);
            }
        }

        /// <summary>
        /// Vérifie l'existance d'élements mappés dans la base de donnée
        /// </summary>
        /// <returns>True si des éléments mappés existent dans la base, false sinon</returns>
        public bool GetHasMappedElements()
        {
            // True as soon as any row, file or folder, carries IsMappedFolder.
            using (IDOWContext ctx = GetNewContext())
            {
                if (ctx.MetaData.FirstOrDefault(m => m.IsMappedFolder) == null)
                    return false;
            }

            return true;
        }

        public MetaData GetRoot(IDOWContext ctx)
        {
            return ctx.MetaData.FirstOrDefault();
        }

        public List<MetaData> GetMappedFolders()
        {
            using (IDOWContext ctx = GetNewContext())
            {
                return GetMappedFolders(ctx);
            }
        }

        public List<MetaData> GetMappedFolders(IDOWContext ctx)
        {
            // Folders flagged as mapped; GetMappedFiles below returns the mapped rows that are not
            // folders.
            var q = ctx.MetaData.Where(md => md.IsMappedFolder && md.IsFolder);
            return q.ToList();
        }

        public List<MetaData> GetMappedFiles(IDOWContext ctx)
        {
            return (from md in ctx.MetaData
                                where md.IsMappedFolder && !md.IsFolder
                                select md).ToList();
        }

        public List<MetaData> GetNotExistingFiles(IDOWContext ctx)
        {
            // Rows flagged NOT_EXISTING.
            return (from md in ctx.MetaData
                        where (md.Status & (long)FileStatus.NOT_EXISTING) == (long)FileStatus.NOT_EXISTING
                        select md).ToList();
        }

        public List<MetaData> GetFoldersMarkedToSynchronize(IDOWContext ctx)
        {
            // Rows flagged DOW_FORCE_SYNC_FOLDER.
            return (from md in ctx.MetaData
                    where (md.Status & (long)FileStatus.DOW_FORCE_SYNC_FOLDER) == (long)FileStatus.DOW_FORCE_SYNC_FOLDER
                    select md).ToList();
        }

        public List<MetaData> GetMappedFoldersWithDowId(IDOWContext ctx)
        {
            // false pour DOW_NOT_EXISTING , il faut quelle n'existe pas
            return (from md in ctx.MetaData
                                where md.IsFolder && md.IsMappedFolder && (md.Status & (long)FileStatus.NOT_EXISTING) == 0 && md.DowId != null
                                select md).ToList();
        }

        public IList<MetaData> GetChildrenFoldersWithDowIdFrom(IDOWContext ctx, string path)
        {
            // false pour DOW_NOT_EXISTING , il faut quelle n'existe pas
            if (!path.EndsWith(@"\"))
                path += @"\";

            // Folder descendants at any depth with a DowId that are not flagged NOT_EXISTING;
            // because of the trailing backslash the folder at path itself is not included.
            return (from md in ctx.MetaData
                    where md.PathString.StartsWith(path) && md.IsFolder && (md.Status & (long)FileStatus.NOT_EXISTING) == 0 && md.DowId != null
                    select md).ToList();
        }

        public bool IsMapped(string path, bool explicitOnly = false)
        {
            using (IDOWContext ctx = GetNewContext())
            {
                return IsMapped(ctx, path, explicitOnly);
            }
        }

        /// <summary>
        /// True when the row at path is itself mapped; unless explicitOnly is set, also when any
        /// existing ancestor folder is mapped, as found by GetParentMappedFolder.
        /// </summary>
        public bool IsMapped(IDOWContext ctx, string path, bool explicitOnly = false)
        {
            MetaData md = (from m in ctx.MetaData
                           where m.PathString.Equals(path)
                           select m).FirstOrDefault();

            if (md != null && md.IsMappedFolder)
                return true;

            if (explicitOnly)
                return false;

            if (GetParentMappedFolder(ctx, path) != null)
                return true;

            return false;
        }

        public bool IsChildMapped(string path)
        {
            using (IDOWContext ctx = GetNewContext())
            {
                return IsChildMapped(ctx, path);
            }
        }

        /// <summary>
        /// True when any descendant at any depth is flagged as mapped; the path's own row is not
        /// considered.
        /// </summary>
        public bool IsChildMapped(IDOWContext ctx, string path)
        {
            foreach (MetaData m in GetChildrenFrom(ctx, path))
                if (m.IsMappedFolder)
                    return true;

            return false;
        }

        public IList<MetaData> GetUploadingListDelayed(IDOWContext ctx, Int32 timeoutInMillis)
        {
            DateTime now = DateTime.Now;
            now = now.ToUniversalTime();
            // Cut-off is now minus the delay in UTC, in whole seconds since 1970 as LastModifiedLong
            // holds it: a 30000 ms delay keeps only files last modified more than 30 seconds ago,
            // oldest first.
            DateTime time = now.AddMilliseconds(-timeoutInMillis);

            long nowDelayed = (time.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;

            // Rows must have UPLOAD_PENDING set, PLACEHOLDER clear and a modification time before
            // the cut-off.
            return (from md in ctx.MetaData
                   where
                   (md.Status & (long)FileStatus.UPLOAD_PENDING) != 0    //status upload pending
                   && (md.Status & (long)FileStatus.PLACEHOLDER) ==0     //pas un placeholder
                   && (md.LastModifiedLong < nowDelayed)
                   orderby md.LastModifiedLong
                   select md)
                   .ToList<MetaData>();
        }

        /// <summary>
        /// Clears the flag on all descendants but not on the path's own row, and does not save.
        /// </summary>
        public void UnmapChildren(IDOWContext ctx, string path)
        {
            foreach (MetaData m in GetChildrenFrom(ctx, path))
                m.IsMappedFolder = false;
        }

        /// <summary>
        /// The path must contain a backslash and, as the note below says, no trailing one: "\A"
        /// gives parent "\" and "\A\b" gives "\A". Only a folder row not flagged NOT_EXISTING
        /// counts as the parent.
        /// </summary>
        public MetaData GetParent(IDOWContext ctx, string path)
        {
            if (string.IsNullOrEmpty(path) || path.Equals(@"\"))
                return null;

            // on suppose que path ne se termine pas par '\'
            string parent_path = path.Substring(0, path.LastIndexOf('\\'));

            if (string.IsNullOrEmpty(parent_path))
                parent_path = @"\";

            var q = ctx.MetaData.Where(md => md.IsFolder && (md.Status & (long)FileStatus.NOT_EXISTING) == 0 && md.PathString.Equals(parent_path));

            return q.FirstOrDefault();
        }

        public List<MetaData> GetParents(IDOWContext ctx, string path)
        {
            List<MetaData> parentsFolders = new List<MetaData>();

            if (string.IsNullOrEmpty(path) || path.Equals(@"\"))
                return parentsFolders;

            // Nearest parent first; the walk stops at the first ancestor with no matching row, and
            // after the root, since GetParent("\") returns null.
            for (MetaData p = GetParent(ctx, path); p != null; p = GetParent(ctx, p.PathString))
                parentsFolders.Add(p);

            return parentsFolders;

        }

        /// <summary>
        /// Walks up from the immediate parent, never testing path itself: for "\A\b\c" it checks
        /// "\A\b", then "\A", then "\", and returns the first existing mapped folder found.
        /// </summary>
        public MetaData GetParentMappedFolder(IDOWContext ctx, string path)
        {
            if (string.IsNullOrEmpty(path) || path.Equals(@"\"))
                return null;

            string parent_path = path;
            int index = parent_path.LastIndexOf('\\');
            MetaData tmpMD;
            while (index >= 0)
            {
                parent_path = parent_path.Substring(0, index);

                if (string.IsNullOrEmpty(parent_path))
                    parent_path = @"\";

                tmpMD = ctx.MetaData.Where(md => md.IsMappedFolder && md.IsFolder && (md.Status & (long)FileStatus.NOT_EXISTING) == 0 && md.PathString.Equals(parent_path)).ToList().FirstOrDefault();

                if (tmpMD != null)
                    return tmpMD;

                if (parent_path.Equals(@"\"))
                    return null;

                index = parent_path.LastIndexOf('\\');
            }

            return null;
        }

        public List<MetaData> GetOnlineTmpFiles(IDOWContext ctx)
        {
            // Rows without the MAPPED flag, at any depth, including the root row if it lacks the
            // flag.
            return (from md in ctx.MetaData
                    where (md.Status & (long)FileStatus.MAPPED) == 0
                    select md).ToList();
        }

        /// <summary>
        /// Cette fonction supprime la ligne correspondant au path passé en paramètre
        /// mais aussi toutes les lignes de la base de donnée si le path pointe vers un
        /// répertoire
        /// </summary>
        /// <param name="path"></param>
        public void RemovePathFromDatabase(string path)
        {
            // Uses its own context and saves before returning; for a folder, every descendant row
            // is deleted in the same save. A missing path does nothing.
            using (IDOWContext ctx = GetNewContext())
            {
                MetaData md = GetMetaDataByPath(ctx, path);

                if (md == null)
                    return;

                ctx.MetaData.DeleteObject(md);

                if (md.IsFolder)
                {
                    List<MetaData> mdRemoved = GetChildrenFrom(ctx, path);

                    foreach (MetaData mdRem in mdRemoved)
                        ctx.MetaData.DeleteObject(mdRem);
                }

                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes every MetaData row in one save; the Information table and its version stay.
        /// </summary>
        public void ClearDatabase()
        {
            using (IDOWContext ctx = GetNewContext())
            {
                foreach (MetaData md in ctx.MetaData)
                    ctx.MetaData.DeleteObject(md);
                ctx.SaveChanges();
            }
        }
        #endregion

        #region helper

        /// <summary>
        /// These helpers only queue the change in the given context; it reaches the database when
        /// the caller saves.
        /// </summary>
        public void AddMetaData(IDOWContext ctx, MetaData md)
        {
            ctx.MetaData.AddObject(md);
        }

        public void DeleteMetaData(IDOWContext ctx, MetaData md)
        {
            ctx.MetaData.DeleteObject(md);
        }

        public void Refresh(IDOWContext ctx, RefreshMode refreshMode, MetaData md)
        {
            ctx.Refresh(refreshMode, md);
        }

        /// <summary>
        /// After the rollback the row is reloaded with StoreWins, so its in-memory values match
        /// what is in the database again. The transaction belongs to the caller, which must have
        /// started it.
        /// </summary>
        public void Rollback(IDOWContext ctx, DbTransaction transaction, MetaData md)
        {
            transaction.Rollback();

            if (md != null)
            {
                Refresh(ctx, RefreshMode.StoreWins, md);
            }
        }

        #endregion
    }
}
