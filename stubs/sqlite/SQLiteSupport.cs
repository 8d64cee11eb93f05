// Stand-in entry for the Windows host's part of Entity Framework over SQLite (see the README's
// stubs list): called once, before the data layer opens its first database.
using System;
using System.Data.SQLite;

namespace SQLiteMono
{
    public static class SQLiteSupport
    {
        public static void Install()
        {
            if (Type.GetType("Mono.Runtime") != null)
                EfSchemaFix.Install();
            SQLiteFunction.RegisterFunction(typeof(SqlCharIndex));
            SQLiteFunction.RegisterFunction(typeof(SqlReverse));
        }
    }
}
