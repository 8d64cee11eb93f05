/*
 * Entity Framework ObjectContext for the DOWModel container that exposes the MetaData and
 * Information entity sets and implements IDOWContext. Each constructor gets its connection a
 * different way and turns on lazy loading. The entity sets are created on first access and then
 * cached. The IDOWContext members that mirror ObjectContext forward straight to the base members.
 */
using System.Collections;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;

[assembly: EdmSchema]

namespace GalneLor.Data.Database
{
    public class DOWContext : ObjectContext, IDOWContext
    {
        #region Constructors

        /// <summary>
        /// The "name=" form makes Entity Framework look up the connection string named DOWContext
        /// in the application configuration. The second argument sets the default container, which
        /// is used to resolve entity set names.
        /// </summary>
        public DOWContext() : base("name=DOWContext", "DOWContext")
        {
            // All three constructors set this, so navigation properties load on first access
            // however the context was built.
            ContextOptions.LazyLoadingEnabled = true;
        }

        public DOWContext(string connectionString)
            : base(connectionString, "DOWContext")
        {
            ContextOptions.LazyLoadingEnabled = true;
        }

        public DOWContext(EntityConnection connection)
            : base(connection, "DOWContext")
        {
            ContextOptions.LazyLoadingEnabled = true;
        }

        #endregion

        #region ObjectSet Properties

        /// <summary>
        /// Created on first read and cached in the backing field, so repeated reads return the same
        /// ObjectSet. The string is the entity set name in the container.
        /// </summary>
        public ObjectSet<MetaData> MetaData => _MetaData ?? (_MetaData = CreateObjectSet<MetaData>("MetaData"));

        private ObjectSet<MetaData> _MetaData;

        public ObjectSet<Information> Information => _Information ?? (_Information = CreateObjectSet<Information>("Information"));

        private ObjectSet<Information> _Information;

        #endregion
        #region AddTo Methods

        /// <summary>
        /// Deprecated Method for adding a new object to the MetaData EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToMetaData(MetaData metaData)
        {
            // The first argument names the entity set, so it must match the name used by the
            // MetaData property.
            base.AddObject("MetaData", metaData);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the Information EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToInformation(Information information)
        {
            base.AddObject("Information", information);
        }

        #endregion

        /// <summary>
        /// Explicit implementations that forward to the inherited ObjectContext members of the same
        /// name, so calls through IDOWContext act on this context itself.
        /// </summary>
        int? IDOWContext.CommandTimeout { get { return CommandTimeout; } set { CommandTimeout = value; } }
        DbConnection IDOWContext.Connection => Connection;
        ObjectContextOptions IDOWContext.ContextOptions => ContextOptions;
        string IDOWContext.DefaultContainerName { get { return DefaultContainerName; } set { DefaultContainerName = value; } }
        ObjectStateManager IDOWContext.ObjectStateManager => ObjectStateManager;
        int IDOWContext.SaveChanges() { return SaveChanges(); }
        void IDOWContext.Refresh(RefreshMode refreshMode, object entity) { Refresh(refreshMode, entity); }
        void IDOWContext.Refresh(RefreshMode refreshMode, IEnumerable collection) { Refresh(refreshMode, collection); }
        void IDOWContext.Attach(IEntityWithKey entity) { Attach(entity); }
        void IDOWContext.Detach(object entity) { Detach(entity); }
        void IDOWContext.DeleteObject(object entity) { DeleteObject(entity); }
    }
}
