// Stand-in for the SQL functions that SQLite.Interop (the native library of System.Data.SQLite 1.0.x
// on Windows) defines and plain SQLite lacks; System.Data.SQLite.Linq emits them:
// String.Contains/StartsWith/IndexOf -> CHARINDEX, EndsWith -> REVERSE.
using System;
using System.Data.SQLite;

namespace SQLiteMono
{
    [SQLiteFunction(Name = "CHARINDEX", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class SqlCharIndex : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args.Length < 2 || args[0] is DBNull || args[1] is DBNull) return DBNull.Value;
            string needle = Convert.ToString(args[0]), hay = Convert.ToString(args[1]);
            int start = args.Length > 2 && !(args[2] is DBNull) ? Convert.ToInt32(args[2]) : 1;
            if (start < 1) start = 1;
            if (start - 1 > hay.Length) return 0L;
            return (long)(hay.IndexOf(needle, start - 1, StringComparison.Ordinal) + 1);
        }
    }

    [SQLiteFunction(Name = "REVERSE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SqlReverse : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] is DBNull) return DBNull.Value;
            char[] c = Convert.ToString(args[0]).ToCharArray();
            Array.Reverse(c);
            return new string(c);
        }
    }
}
