/*
 * Contract for the helper that reads and writes MetaData records. It covers connection and
 * transaction handling for an IDOWContext, saving, and lookups by path, DowId, Id, parent,
 * children and mapped state, along with moves, deletes, rollback and whole-database operations.
 * Most members take the caller's IDOWContext as the first argument, so the caller decides which
 * context and transaction the work belongs to. Several lookups also have an overload without a
 * context. The four properties and the connection, transaction and save members have the same
 * signatures as the ones on DbTool.
 */
using GalneLor.Common.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Objects;

namespace GalneLor.Data.Database
{
    public interface IDatabaseHelper
    {
        string DBPath { get; }
        bool HasChanges { get; set; }
        DateTime LastChanged { get; set; }
        /// <summary>
        /// In DbTool, the property with this signature is the lock that guards the SQL helpers and
        /// locked saves.
        /// </summary>
        object Updating { get; }

        DbTransaction BeginTransaction(IDOWContext ctx);
        void CloseConnection(IDOWContext ctx);
        void OpenConnection(IDOWContext ctx);
        /// <summary>
        /// In DbTool, whose method has this signature, leaving ignoreLock at its default of false
        /// makes the save run under the Updating lock.
        /// </summary>
        void SaveChanges(IDOWContext ctx, bool ignoreLock = false);
        void Rollback(IDOWContext ctx, DbTransaction transaction, MetaData md);
        void AddMetaData(IDOWContext ctx, MetaData md);
        /// <summary>
        /// This is the only member here that takes an IFileSystemService.
        /// </summary>
        void CheckCreateDatabase(IFileSystemService fileSystemService);
        void CheckVersion();
        void DeleteMetaData(IDOWContext ctx, MetaData md);
        List<MetaData> GetChangedObjects(IDOWContext ctx);
        IList<MetaData> GetChildrenFoldersWithDowIdFrom(IDOWContext ctx, string path);
        List<MetaData> GetChildrenFrom(IDOWContext ctx, string path);
        int CountMappedChildrenFrom(IDOWContext ctx, string path);
        List<MetaData> GetChildrenFromInList(string path, List<MetaData> list);
        List<MetaData> GetDirectChildrenFrom(IDOWContext ctx, string path);
        bool GetHasMappedElements();
        List<MetaData> GetMappedFiles(IDOWContext ctx);
        List<MetaData> GetMappedFolders();
        List<MetaData> GetMappedFolders(IDOWContext ctx);
        List<MetaData> GetMappedFoldersWithDowId(IDOWContext ctx);
        MetaData GetMetaDataByDowId(IDOWContext ctx, long id);
        MetaData GetMetaDataById(IDOWContext ctx, long id);
        MetaData GetMetaDataByOldPath(IDOWContext ctx, string path);
        MetaData GetMetaDataByPath(string path);
        MetaData GetMetaDataByPath(IDOWContext ctx, string path);
        MetaData GetMetaDataByPathAndDowId(IDOWContext ctx, string path, long dowId);
        MetaData GetMetaDataByPathAndDowIsNotNull(IDOWContext ctx, string path);
        IDOWContext GetNewContext();
        List<MetaData> GetNotExistingFiles(IDOWContext ctx);
        List<MetaData> GetFoldersMarkedToSynchronize(IDOWContext ctx);
        List<MetaData> GetOnlineTmpFiles(IDOWContext ctx);
        MetaData GetParent(IDOWContext ctx, string path);
        MetaData GetParentMappedFolder(IDOWContext ctx, string path);
        List<MetaData> GetParents(IDOWContext ctx, string path);
        MetaData GetRoot(IDOWContext ctx);
        IList<MetaData> GetUploadingListDelayed(IDOWContext ctx, int timeoutInMillis);
        bool IsChildMapped(string path);
        bool IsChildMapped(IDOWContext ctx, string path);
        bool IsMapped(string path, bool explicitOnly = false);
        bool IsMapped(IDOWContext ctx, string path, bool explicitOnly = false);
        void MoveMetaData(IDOWContext ctx, string oldPath, string newPath, bool resetOldPath = false);
        void MoveMetaData(IDOWContext ctx, MetaData md, string oldPath, string newPath, bool resetOldPath = false);
        void Refresh(IDOWContext ctx, RefreshMode refreshMode, MetaData md);
        void RemovePathFromDatabase(string path);
        void ClearDatabase();
        void UnmapChildren(IDOWContext ctx, string path);
        void UpdateRootPath(string oldPath, string newPath);
    }
}
