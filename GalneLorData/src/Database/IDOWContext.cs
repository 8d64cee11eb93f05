/*
 * Abstraction of the Entity Framework context used by the database helpers. It covers the
 * ObjectContext members they call, the MetaData and Information sets with their add methods, and
 * disposal. DOWContext implements it by forwarding to its base class.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Data.Objects;
using System.Data.Objects.DataClasses;

namespace GalneLor.Data.Database
{
    public interface IDOWContext : IDisposable
    {
        System.Nullable<int> CommandTimeout { get; set; }
        DbConnection Connection { get; }
        ObjectContextOptions ContextOptions { get; }
        string DefaultContainerName { get; set; }
        ObjectStateManager ObjectStateManager { get; }
        int SaveChanges();
        void Refresh(RefreshMode refreshMode, object entity);
        void Refresh(RefreshMode refreshMode, IEnumerable collection);
        void Attach(IEntityWithKey entity);
        void Detach(object entity);
        void DeleteObject(object entity);

        ObjectSet<Information> Information { get; }
        ObjectSet<MetaData> MetaData { get; }
        void AddToInformation(Information information);
        void AddToMetaData(MetaData metaData);
    }
}
