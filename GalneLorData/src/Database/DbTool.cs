/*
 * Base for the SQLite-backed database helpers. It holds the database file path, a change flag with
 * its timestamp and one lock object, and offers raw SQL helpers alongside thin wrappers over an
 * IDOWContext. ExecuteNonQuery and ExecuteQuery take the Updating lock, then use either the
 * caller's open SQLiteConnection or a short-lived one they open and close themselves. InitDatabase
 * creates the MetaData table and its indexes on one shared connection. Construction, saving a
 * context and closing a context's connection all set HasChanges, which also stamps LastChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace GalneLor.Data.Database
{
    public abstract class DbTool
    {
        private bool _hasChanges;
        public DateTime LastChanged { get; set; }
        public string DBPath { get; private set; }
        public bool HasChanges
        {
            get { return _hasChanges; }
            set
            {
                // Only assigning true updates LastChanged to local time. Setting false keeps the
                // old stamp, so LastChanged records the latest time changes were flagged.
                _hasChanges = value;
                if (value)
                    LastChanged = DateTime.Now;
            }
        }

        /// <summary>
        /// Lock object shared by SaveChanges and the SQL helpers. Because it is public, other code
        /// can also lock it so that its work does not interleave with these calls.
        /// </summary>
        public object Updating { get; } = new object();

        static DbTool()
        {
            // Sets up the SQLite provider's host support (stubs/sqlite) before the first database
            // is opened.
            SQLiteMono.SQLiteSupport.Install();
        }

        public DbTool(string dbPath)
        {
            HasChanges = true;
            DBPath = dbPath;
        }

        public void SaveChanges(IDOWContext ctx, bool ignoreLock = false)
        {
            // With ignoreLock true, the save does not take Updating, so it is not ordered against
            // the SQL helpers or against locked saves.
            if (ignoreLock)
                ctx.SaveChanges();
            else
                lock (Updating)
                    ctx.SaveChanges();
            // Set after the save whether or not the lock was taken. If SaveChanges throws, this
            // line is skipped.
            HasChanges = true;
        }

        public DbTransaction BeginTransaction(IDOWContext ctx)
        {
            return ctx.Connection.BeginTransaction();
        }

        public void OpenConnection(IDOWContext ctx)
        {
            ctx.Connection.Open();
        }

        public void CloseConnection(IDOWContext ctx)
        {
            ctx.Connection.Close();
            HasChanges = true;
        }

        protected SQLiteConnection OpenConnection()
        {
            // Each call opens a new connection, which the caller owns and must close.
            var conn = new SQLiteConnection("Data Source=" + DBPath);
            conn.Open();
            return conn;
        }

        protected void CloseConnection(SQLiteConnection con)
        {
            con.Close();
        }

        protected void ExecuteNonQuery(string command, SQLiteConnection connection = null)
        {
            lock (Updating)
            {
                // The lock is taken before the connection is opened, so opening, running and
                // closing all happen under Updating.
                var con = connection ?? OpenConnection();

                try
                {
                    using (DbCommand com = new SQLiteCommand(con))
                    {
                        com.CommandText = command;

                        com.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // A connection passed in is left open for the caller. One opened here is
                    // closed, also when the command throws.
                    if (connection == null)
                        CloseConnection(con);
                }
            }
        }

        protected List<object[]> ExecuteQuery(string command, SQLiteConnection connection = null)
        {
            var res = new List<object[]>();
            lock (Updating)
            {
                var cn = connection ?? OpenConnection();


                try
                {
                    using (var cmd = new SQLiteCommand(command, cn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            // A result with no columns adds no rows.
                            if (reader.FieldCount <= 0) continue;
                            var values = new object[reader.FieldCount];
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                // GetValue returns DBNull.Value for SQL NULL, so callers must test
                                // for DBNull rather than null.
                                values[i] = reader.GetValue(i);
                            }
                            res.Add(values);
                        }
                }
                finally
                {
                    if (connection == null)
                        CloseConnection(cn);
                }
            }
            // All rows are read into memory before the connection closes, so the list stays usable
            // afterwards. An empty result gives an empty list, never null.
            return res;
        }

        protected void InitDatabase()
        {
            // Disposed at the end of the method, so the connection is closed also when a statement
            // throws.
            using var connection = OpenConnection();
            // IF NOT EXISTS turns each statement into a no-op when the object already exists, so
            // the method can run on every start. It does not add columns to an existing table.
            var command =
                "CREATE TABLE IF NOT EXISTS [MetaData] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,[DowId] INTEGER NULL,[PathString] TEXT NOT NULL,[LastModified] INTEGER NOT NULL,[HashValue] TEXT NULL,[LastSynchronizationRemote] INTEGER NULL,[LastSynchronizationLocal] INTEGER NULL,[OldPathString] TEXT NULL,[FileSize] integer NULL,[IsFolder] BOOLEAN NOT NULL DEFAULT 0,[IsMappedFolder] BOOLEAN NOT NULL DEFAULT 0,[Status] integer NOT NULL DEFAULT 0,[WDPathString] TEXT NULL);";
            ExecuteNonQuery(command, connection);
            command = "CREATE UNIQUE INDEX IF NOT EXISTS MetaData_Id_idx ON MetaData(Id)";
            ExecuteNonQuery(command, connection);
            // SQLite allows many NULLs in a UNIQUE index, so rows without a DowId or OldPathString
            // do not collide. Two rows with the same non-null value are rejected.
            command = "CREATE UNIQUE INDEX IF NOT EXISTS MetaData_DowId_idx ON MetaData(DowId)";
            ExecuteNonQuery(command, connection);
            command = "CREATE UNIQUE INDEX IF NOT EXISTS MetaData_PathString_idx ON MetaData(PathString)";
            ExecuteNonQuery(command, connection);
            command = "CREATE UNIQUE INDEX IF NOT EXISTS MetaData_OldPathString_idx ON MetaData(OldPathString)";
            ExecuteNonQuery(command, connection);
            command = "CREATE INDEX IF NOT EXISTS MetaData_LastModified_idx ON MetaData(LastModified)";
            ExecuteNonQuery(command, connection);
            command = "CREATE INDEX IF NOT EXISTS MetaData_LastSynchronizationLocal_idx ON MetaData(LastSynchronizationLocal)";
            ExecuteNonQuery(command, connection);

            connection.Close();
        }
    }
}
