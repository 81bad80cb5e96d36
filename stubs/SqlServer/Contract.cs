// Stand-in for SQL Server: the contract between the TDS front end (Tds*.cs) and the T-SQL engine (Engine*.cs).
namespace SqlServerStub
{
    // The SQL Server types the stand-in sends and receives.
    public enum SqlType { Int, BigInt, Decimal, Float, DateTime, NVarChar, Bit }

    public sealed class Column
    {
        public string Name;
        public SqlType Type;
        /// <summary>
        /// An unset decimal column reports (38,10); SQL Server's decimal with no arguments is
        /// (18,0).
        /// </summary>
        public byte Precision = 38; // Decimal only
        public byte Scale = 10;     // Decimal only
    }

    // What one statement of a batch produced.
    public abstract class Output { }

    // A result set. Values: null (SQL NULL), int, long, decimal, double, DateTime, string, bool, matching Column.Type.
    public sealed class ResultSet : Output
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    // Rows affected by an INSERT/UPDATE/DELETE (sent as a DONE token with the count bit).
    public sealed class RowCount : Output
    {
        public int Count;
    }

    // An error; the batch stops after it. Sent as an ERROR token, so SqlClient throws SqlException.
    public sealed class ErrorOutput : Output
    {
        public int Number = 50000;
        public byte Class = 16;
        public string Message;
    }

    // A parameter as sp_executesql received it. Name with its '@'. Value null = SQL NULL.
    public sealed class Parameter
    {
        public string Name;
        public SqlType Type;
        public object Value;
    }
}

// The engine (Engine*.cs) exposes, thread-safe (one lock, one SQLite connection):
//   public sealed class Engine
//   {
//       public Engine(string databaseFile);                                  // SQLite file, created if missing
//       public void LoadScript(string tsql);                                 // runs a T-SQL script (GO-separated batches); throws on error
//       public List<Output> Execute(string sql, IList<Parameter> parameters); // one batch, all results buffered
//   }
// The front end (Tds*.cs) exposes:
//   public sealed class TdsServer
//   {
//       public TdsServer(Engine engine, int port);  // port 0 = any free loopback port
//       public int Port { get; }
//       public void Start(); public void Stop();
//   }
// Program.cs: dotnet run --project stubs/SqlServer -- <port> <database file> [<.sql files to load first>]
