// Stand-in for Oracle.ManagedDataAccess (ODP.NET): the client classes src uses, executing on a SQLite file named by "Data Source".
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    // Only the values src uses (TimeStamp: what ODP.NET infers for a DateTime value). Numbers as in ODP.NET.
    public enum OracleDbType { Clob = 105, Date = 106, Decimal = 107, Int32 = 112, Int64 = 113, TimeStamp = 123, Varchar2 = 126 }

    public sealed class OracleException : DbException
    {
        internal OracleException(string message) : base(message) { }
    }

    public sealed class OracleParameter
    {
        OracleDbType type; bool typeSet;
        public OracleParameter(string parameterName, object obj) { ParameterName = parameterName; Value = obj; }
        internal OracleParameter(string parameterName, OracleDbType dbType) { ParameterName = parameterName; OracleDbType = dbType; }
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public OracleDbType OracleDbType
        {
            // A decimal, double or any other value not listed here gets Varchar2 and is sent as
            // text; ODP.NET infers Decimal for a decimal value and Double for a double.
            get => typeSet ? type : Value switch
            {
                DateTime => OracleDbType.TimeStamp, int => OracleDbType.Int32, long => OracleDbType.Int64, _ => OracleDbType.Varchar2
            };
            set { type = value; typeSet = true; }
        }
    }

    public sealed class OracleParameterCollection
    {
        internal readonly List<OracleParameter> List = new List<OracleParameter>();
        public int Count => List.Count;
        public OracleParameter Add(string name, OracleDbType dbType) { var p = new OracleParameter(name, dbType); List.Add(p); return p; }
        public OracleParameter Add(OracleParameter param) { List.Add(param); return param; }
    }

    public sealed class OracleConnection : IDisposable
    {
        readonly string cs;
        internal SqliteConnection Sqlite;
        /// <summary>
        /// Error messages always name the schema APP, whatever user the connection string gives;
        /// with Oracle they name the schema that owns the table or constraint.
        /// </summary>
        internal string User = "APP";

        public OracleConnection(string connectionString) { cs = connectionString; }

        public void Open()
        {
            if (Sqlite != null) throw new InvalidOperationException("Connection is already open");
            var b = new DbConnectionStringBuilder { ConnectionString = cs ?? "" };
            string file = null;
            foreach (string k in b.Keys)
            {
                string key = k.Replace(" ", "").ToUpperInvariant();
                if (key == "DATASOURCE") file = Convert.ToString(b[k], CultureInfo.InvariantCulture);
            }
            if (string.IsNullOrWhiteSpace(file)) throw new OracleException("ORA-12154: TNS:could not resolve the connect identifier specified");
            var sb = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 };
            var c = new SqliteConnection(sb.ToString());
            c.Open();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA case_sensitive_like = ON;";
                cmd.ExecuteNonQuery();
            }
            OraConv.Register(c, User);
            Sqlite = c;
        }

        /// <summary>
        /// Pooling is off, so Close always disposes the SQLite connection; ODP.NET pools
        /// connections by default, and Close returns the connection to the pool.
        /// </summary>
        public void Close() { Sqlite?.Dispose(); Sqlite = null; }
        public void Dispose() => Close();
    }

    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand(string cmdText, OracleConnection conn) { CommandText = cmdText; Connection = conn; }
        public string CommandText { get; set; }
        internal OracleConnection Connection;
        public bool BindByName { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        Result Run() => Engine.Run(Connection, CommandText, Parameters.List, BindByName);
        public int ExecuteNonQuery() => Run().Affected;
        public OracleDataReader ExecuteReader() => new OracleDataReader(Run(), Connection);
        /// <summary>
        /// Frees nothing in this stub; ODP.NET's OracleCommand releases its resources on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    // The rows are fetched when the command runs (Oracle's read consistency: the cursor sees the data as of its opening).
    public sealed class OracleDataReader : IDisposable
    {
        readonly Result r; readonly OracleConnection conn; int pos = -1; bool closed;
        internal OracleDataReader(Result res, OracleConnection c) { r = res; conn = c; if (r.Cols == null) { r.Cols = new List<OutCol>(); r.Rows = new List<object[]>(); } }

        public int FieldCount => r.Cols.Count;

        public bool Read()
        {
            Live();
            if (pos < r.Rows.Count) pos++;
            return pos < r.Rows.Count;
        }

        void Live()
        {
            if (closed) throw new InvalidOperationException("Invalid attempt to read when the reader is closed");
            if (conn.Sqlite == null) throw new InvalidOperationException("Invalid operation. The connection is closed.");
        }

        object Raw(int i)
        {
            Live();
            if (pos < 0 || pos >= r.Rows.Count) throw new InvalidOperationException("Operation is not valid due to the current state of the object.");
            if (i < 0 || i >= r.Cols.Count) throw new IndexOutOfRangeException("Index was outside the bounds of the array.");
            return r.Rows[pos][i];
        }

        object NotNull(int i) { var v = Raw(i); if (v == null) throw new InvalidCastException("Column contains NULL data"); return v; }
        static InvalidCastException Cast() => new InvalidCastException("Specified cast is not valid.");
        bool IsNum(int i, object v) => v is long || v is double;
        bool IsDate(int i, object v) => v is string && (r.Cols[i].T == Ty.Date || (r.Cols[i].T == Ty.Unk && OraConv.IsCanon(v)));

        // ODP.NET: GetString only on character columns; GetInt32/Int64 only on NUMBER; GetDateTime only on DATE/TIMESTAMP.
        public string GetString(int i) { var v = NotNull(i); if (IsNum(i, v) || r.Cols[i].T == Ty.Date) throw Cast(); return (string)v; }
        decimal GetDecimal(int i) { var v = NotNull(i); if (!IsNum(i, v)) throw Cast(); return OraConv.Num(v); }
        public int GetInt32(int i) { var d = decimal.Truncate(GetDecimal(i)); if (d < int.MinValue || d > int.MaxValue) throw new OverflowException("Value was either too large or too small for an Int32."); return (int)d; }
        public long GetInt64(int i) { var d = decimal.Truncate(GetDecimal(i)); if (d < long.MinValue || d > long.MaxValue) throw new OverflowException("Value was either too large or too small for an Int64."); return (long)d; }
        public DateTime GetDateTime(int i) { var v = NotNull(i); if (!IsDate(i, v)) throw Cast(); return OraConv.FromCanon((string)v); }
        public bool IsDBNull(int i) => Raw(i) == null;
        public object GetValue(int i) => Net(Raw(i), r.Cols[i].T);

        static object Net(object v, Ty t)
        {
            if (v == null) return DBNull.Value;
            if (v is long || v is double) return OraConv.Num(v);
            if (v is string s && (t == Ty.Date || (t == Ty.Unk && OraConv.IsCanon(s)))) return OraConv.FromCanon(s);
            return v;
        }

        public void Close() { closed = true; }
        public void Dispose() => Close();
    }
}
