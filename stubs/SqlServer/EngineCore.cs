// Stand-in for SQL Server: T-SQL engine executing on SQLite (public API, statements, DML/DDL, SQLite access).
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStub
{
    public sealed partial class Engine
    {
        readonly object _lock = new();
        readonly SqliteConnection _db;
        List<Output> _out;
        int _tran;                          // @@TRANCOUNT; one SQLite transaction for the outermost BEGIN TRAN
        sealed class Meta { public string Name; public List<(string Name, Ty T)> Cols; }
        Dictionary<string, Meta> _meta;     // table metadata from sqlite_master, reloaded after DDL
        sealed class Break : Exception { }

        public Engine(string databaseFile)
        {
            _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString());
            _db.Open();
            using (var c = _db.CreateCommand()) { c.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;"; c.ExecuteNonQuery(); }
            static bool N(object v) => v is null or DBNull;
            static string S(object v) => N(v) ? null : Conv.ToStr(v, Ty.Str);
            _db.CreateFunction<object, string, string, long, long, object>("ss_cv",
                (v, s, d, st, t) => Udf(() => Conv.To(v, Ty.FromCode(s), Ty.FromCode(d), (int)st, t != 0)), true);
            // GETDATE comes back whole to the second, because dates are stored in the yyyy/MM/dd
            // HH:mm:ss text form; SQL Server's datetime keeps fractions of a second.
            _db.CreateFunction("ss_now", () => Conv.Canon(DateTime.Now), false);
            _db.CreateFunction<object, object, object>("ss_dtadd",
                (d, n) => Udf(() => N(d) || N(n) ? null : Conv.Canon(Conv.ToDate(d, Ty.DateTime, 0).AddDays(System.Convert.ToDouble(n)))), true);
            _db.CreateFunction<object, object, object, object>("ss_substr",
                (s, a, n) => Udf(() => N(s) || N(a) || N(n) ? null : Conv.Substr(S(s), System.Convert.ToInt64(a), System.Convert.ToInt64(n))), true);
            _db.CreateFunction<object, object, object>("ss_right", (s, n) => Udf(() =>
            {
                if (N(s) || N(n)) return null;
                var str = S(s); var k = System.Convert.ToInt64(n);
                return k < 0 ? throw new SqlError(536, "Invalid length parameter passed to the RIGHT function.") : str[(int)Math.Max(str.Length - k, 0)..];
            }), true);
            _db.CreateFunction<object, object>("ss_upper", s => S(s)?.ToUpperInvariant(), true);
            _db.CreateFunction<object, object, object>("ss_json_value", (j, p) => Udf(() => Conv.JsonValue(S(j), S(p))), true);
            _db.CreateFunction<object, object, object>("ss_charindex",
                (x, s) => N(x) || N(s) ? null : S(x) == "" ? 0L : S(s).IndexOf(S(x), StringComparison.OrdinalIgnoreCase) + 1L, true);
            _db.CreateFunction<object, object>("ss_objname", s => N(s) ? null : S(s).Split('.')[^1].Trim('[', ']', '"'), true);
        }

        // Errors raised inside SQLite functions travel in the SQLite error message.
        static object Udf(Func<object> f)
        {
            try { return f(); }
            catch (SqlError e) { throw new Exception($"\u0001{e.Number}\u0001{e.Message}\u0001"); }
        }

        public void LoadScript(string tsql)
        {
            foreach (var batch in Regex.Split(tsql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                if (Execute(batch, Array.Empty<Parameter>()).OfType<ErrorOutput>().FirstOrDefault() is { } e)
                    throw new InvalidOperationException($"Msg {e.Number}: {e.Message}");
            }
        }

        public List<Output> Execute(string sql, IList<Parameter> parameters)
        {
            lock (_lock)
            {
                _out = new List<Output>();
                _used.Clear();
                _vars = new(StringComparer.OrdinalIgnoreCase) { ["@@ROWCOUNT"] = new Var { T = Ty.Int, V = 0L } };
                try
                {
                    foreach (var p in parameters ?? Array.Empty<Parameter>())
                        if (!_vars.TryAdd(p.Name.StartsWith('@') ? p.Name : "@" + p.Name, new Var { T = Conv.TyOf(p), V = Conv.FromClr(p.Value) }))
                            throw new SqlError(134, $"The variable name '{p.Name}' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
                    var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
                    if (errors.Count > 0) throw new SqlError(102, errors[0].Message, 15);
                    // Any error ends the whole batch here, and later statements do not run. In SQL
                    // Server, many statement-level errors such as a key violation end only that
                    // statement, and the batch goes on.
                    foreach (var b in script.Batches) foreach (var st in b.Statements) Run(st);
                }
                catch (SqlError e) { _out.Add(new ErrorOutput { Number = e.Number, Class = e.Class, Message = e.Message }); }
                catch (Exception e) { _out.Add(new ErrorOutput { Message = "SQL Server stand-in internal error: " + e.Message }); }
                finally
                {
                    // The connection is shared by every session: a transaction left open ends with the batch, as a pooled connection's reset would end it.
                    if (_tran > 0) { _tran = 0; try { Exec("ROLLBACK"); } catch (SqlError) { } }
                }
                return _out;
            }
        }

        void Run(TSqlStatement st)
        {
            switch (st)
            {
                case BeginEndBlockStatement b: foreach (var s in b.StatementList.Statements) Run(s); break;
                case IfStatement i:
                    if (Cond(i.Predicate)) Run(i.ThenStatement); else if (i.ElseStatement != null) Run(i.ElseStatement);
                    break;
                case WhileStatement w:
                    while (Cond(w.Predicate))
                        try { Run(w.Statement); } catch (Break) { break; }
                    break;
                case BreakStatement: throw new Break();
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                    {
                        var n = e.VariableName.Value;
                        if (_vars.TryGetValue(n, out var old) && old.Decl != e)
                            throw new SqlError(134, $"The variable name '{n}' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
                        if (old == null) _vars[n] = new Var { T = TypeOf(e.DataType, 1), Decl = e };
                        if (e.Value != null) Assign(n, e.Value);
                    }
                    break;
                case SetVariableStatement s when s.AssignmentKind == AssignmentKind.Equals && s.Expression != null:
                    Assign(s.Variable.Name, s.Expression); RowCount(1);
                    break;
                case SelectStatement s when s.Into == null: Select(s); break;
                case InsertStatement i: Dml(Insert(i.InsertSpecification)); break;
                case UpdateStatement u: Dml(Update(u.UpdateSpecification)); break;
                case DeleteStatement d: Dml(Delete(d.DeleteSpecification)); break;
                case BeginTransactionStatement: if (_tran++ == 0) Exec("BEGIN"); RowCount(0); break;
                case CommitTransactionStatement:
                    if (_tran == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    if (--_tran == 0) Exec("COMMIT");
                    RowCount(0);
                    break;
                case RollbackTransactionStatement:
                    if (_tran == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    _tran = 0; Exec("ROLLBACK"); RowCount(0);
                    break;
                case CreateTableStatement c: CreateTable(c); break;
                case CreateIndexStatement c: CreateIndex(c); break;
                case AlterTableAlterColumnStatement a:
                    // Declared types only steer this engine's conversions, and SQLite stores any type in any column: checked, then a no-op.
                    var at = TableOrNull(a.SchemaObjectName.BaseIdentifier.Value)
                        ?? throw new SqlError(4902, $"Cannot find the object \"{NameText(a.SchemaObjectName)}\" because it does not exist or you do not have permissions.");
                    if (!at.Cols.Any(c => Eq(c.Name, a.ColumnIdentifier.Value)))
                        throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{a.ColumnIdentifier.Value}' does not exist in table '{at.Name}'.");
                    break;
                // SET options such as NOCOUNT or ANSI_NULLS are accepted and then ignored, and so
                // are statistics statements. Unlike SQL Server, SET NOCOUNT ON does not stop the
                // row-count outputs that Dml adds.
                case UpdateStatisticsStatement or CreateStatisticsStatement or DropStatisticsStatement or PredicateSetStatement: break;
                default: throw NotSupported(st);
            }
        }

        void RowCount(long n) => _vars["@@ROWCOUNT"].V = n;
        void Dml(string sql) { var n = NonQuery(sql); _out.Add(new RowCount { Count = n }); RowCount(n); }
        bool Cond(BooleanExpression b) => (long)Scalar($"SELECT CASE WHEN {B(b, new Scope(null))} THEN 1 ELSE 0 END") == 1;

        void Assign(string name, ScalarExpression e)
        {
            var v = Lookup(name);
            var x = E(e, new Scope(null));
            v.V = Conv.To(Scalar("SELECT " + x.S), x.T, v.T);
        }

        void Select(SelectStatement s)
        {
            var qs = s.QueryExpression as QuerySpecification;
            var sets = qs?.SelectElements.OfType<SelectSetVariable>().ToList();
            if (sets is { Count: > 0 } && sets.Count != qs.SelectElements.Count)
                throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
            if (sets is { Count: > 0 } && qs.FromClause == null && qs.WhereClause == null)
            {
                foreach (var a in sets) Assign(a.Variable.Name, a.Expression);   // in order: a later one sees the earlier ones
                RowCount(1);
                return;
            }
            var (sql, cols) = Query(s.QueryExpression, null);
            var rows = Rows(sql);
            if (sets is { Count: > 0 })
                foreach (var r in rows)
                    for (int i = 0; i < sets.Count; i++) { var v = Lookup(sets[i].Variable.Name); v.V = Conv.To(r[i], cols[i].T, v.T); }
            else
            {
                var rs = new ResultSet { Columns = cols.Select(c => c.T.Column(c.Name)).ToList() };
                foreach (var r in rows) rs.Rows.Add(r.Select((v, i) => Conv.ToClr(v, cols[i].T)).ToArray());
                _out.Add(rs);
            }
            RowCount(rows.Count);
        }

        string Insert(InsertSpecification ins)
        {
            // INSERT TOP and targets other than a named table are rejected, though SQL Server
            // accepts them.
            if (ins.Target is not NamedTableReference nt || ins.TopRowFilter != null) throw NotSupported(ins);
            var m = Table(nt.SchemaObject);
            var cols = ins.Columns.Count == 0 ? m.Cols : ins.Columns.Select(c => Column(m, c.MultiPartIdentifier.Identifiers[^1].Value)).ToList();
            string src;
            switch (ins.InsertSource)
            {
                case ValuesInsertSource v:
                    src = "VALUES " + string.Join(", ", v.RowValues.Select(r => r.ColumnValues.Count == cols.Count
                        ? "(" + string.Join(", ", r.ColumnValues.Select((x, i) => Cv(E(x, new Scope(null)), Store(cols[i].T)))) + ")"
                        : throw new SqlError(r.ColumnValues.Count > cols.Count ? 110 : 109, $"There are {(r.ColumnValues.Count > cols.Count ? "fewer" : "more")} columns in the INSERT statement " +
                            "than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15)));
                    break;
                case SelectInsertSource s:
                    var q = Query(s.Select, null, (i, x, t) => i < cols.Count ? Cv((x, t), Store(cols[i].T)) : x);
                    if (q.Cols.Count != cols.Count)
                        throw new SqlError(q.Cols.Count > cols.Count ? 121 : 120, $"The select list for the INSERT statement contains {(q.Cols.Count > cols.Count ? "more" : "fewer")} items " +
                            "than the insert list. The number of SELECT values must match the number of INSERT columns.", 15);
                    src = q.Sql;
                    break;
                default: throw NotSupported(ins.InsertSource);
            }
            return $"INSERT INTO {Q(m.Name)} ({string.Join(", ", cols.Select(c => Q(c.Name)))}) {src}";
        }

        static (string Name, Ty T) Column(Meta m, string name) =>
            m.Cols.FirstOrDefault(c => Eq(c.Name, name)) is { Name: not null } c ? c : throw new SqlError(207, $"Invalid column name '{name}'.");

        string Update(UpdateSpecification u)
        {
            var (sc, m, src, from) = Target(u.Target, u.FromClause);
            var sets = string.Join(", ", u.SetClauses.Select(c =>
            {
                if (c is not AssignmentSetClause { Column: not null, Variable: null, AssignmentKind: AssignmentKind.Equals } a) throw NotSupported(c);
                var col = Column(m, a.Column.MultiPartIdentifier.Identifiers[^1].Value);
                return Q(col.Name) + " = " + Cv(E(a.NewValue, sc), Store(col.T));
            }));
            return DmlSql($"UPDATE {Q(m.Name)}{(src != null ? " AS \"__t\"" : "")} SET {sets}", m, sc, src, from, u.WhereClause, u.TopRowFilter);
        }

        string Delete(DeleteSpecification d)
        {
            var (sc, m, src, from) = Target(d.Target, d.FromClause);
            return DmlSql($"DELETE FROM {Q(m.Name)}", m, sc, src, from, d.WhereClause, d.TopRowFilter);
        }

        // The UPDATE/DELETE target and the FROM source it binds to: an alias, or the one reference to the table in FROM
        // (null when there is no FROM, or when the target is not in it).
        (Scope, Meta, Src, string) Target(TableReference target, FromClause fc)
        {
            if (target is not NamedTableReference nt) throw NotSupported(target);
            var sc = new Scope(null);
            var name = nt.SchemaObject.BaseIdentifier.Value;
            string from = fc == null ? null : string.Join(", ", fc.TableReferences.Select(t => From(t, sc)));
            var src = sc.Srcs.FirstOrDefault(s => Eq(s.Name, name));
            if (src != null && src.Table == null) throw NotSupported(target);
            var m = src != null ? TableOrNull(src.Table) : Table(nt.SchemaObject);
            if (src == null && sc.Srcs.Count(s => Eq(s.Table, m.Name)) == 1) src = sc.Srcs.First(s => Eq(s.Table, m.Name));
            if (src == null) sc.Srcs.Add(new Src { Name = name, Table = m.Name, Cols = m.Cols });
            return (sc, m, src, from);
        }

        // UPDATE/DELETE in SQLite: a target bound to a FROM source is joined to it by rowid; TOP (n) limits a rowid subquery.
        string DmlSql(string head, Meta m, Scope sc, Src src, string from, WhereClause wc, TopRowFilter top)
        {
            var where = wc == null ? null : B(wc.SearchCondition, sc);
            string W(string pre) => where == null ? "" : pre + where;
            bool update = head.StartsWith("UPDATE");
            if (src != null)
            {
                if (top != null) throw NotSupported(top);
                return update ? $"{head} FROM {from} WHERE {Q(src.Name)}.rowid = \"__t\".rowid{W(" AND ")}"
                              : $"{head} WHERE rowid IN (SELECT {Q(src.Name)}.rowid FROM {from}{W(" WHERE ")})";
            }
            if (from != null)
            {
                // Here a DELETE whose target does not appear in its FROM clause is refused. SQL
                // Server runs it as a join against the FROM sources.
                if (top != null || !update) throw new SqlError(50000, "The SQL Server stand-in does not support a DELETE or UPDATE TOP whose target is not in its FROM clause.");
                return $"{head} FROM {from}{W(" WHERE ")}";
            }
            if (top != null) return $"{head} WHERE rowid IN (SELECT rowid FROM {Q(m.Name)} AS {Q(sc.Srcs[0].Name)}{W(" WHERE ")} LIMIT {Top(top, sc)})";
            return head + W(" WHERE ");
        }

        void CreateTable(CreateTableStatement c)
        {
            var name = c.SchemaObjectName.BaseIdentifier.Value;
            if (TableOrNull(name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
            var pk = c.Definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey)
                .SelectMany(u => u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var defs = new List<string>();
            foreach (var col in c.Definition.ColumnDefinitions)
            {
                // IDENTITY, computed columns and DEFAULT constraints are refused, though SQL
                // Server supports all three.
                if (col.IdentityOptions != null || col.ComputedColumnExpression != null || col.DefaultConstraint != null) throw NotSupported(col);
                var type = TypeText(col.DataType).Replace("(MAX)", "");
                var s = Q(col.ColumnIdentifier.Value) + " " + type + (Ty.FromDecl(type).IsStr ? " COLLATE NOCASE" : "");
                bool notNull = pk.Contains(col.ColumnIdentifier.Value);
                foreach (var k in col.Constraints)
                    switch (k)
                    {
                        case NullableConstraintDefinition n: notNull |= !n.Nullable; break;
                        case UniqueConstraintDefinition u: s += u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE"; notNull |= u.IsPrimaryKey; break;
                        // Here column constraints other than NULL, NOT NULL, PRIMARY KEY and
                        // UNIQUE are refused, such as CHECK, FOREIGN KEY or DEFAULT. Table
                        // constraints other than PRIMARY KEY and UNIQUE are refused below for the
                        // same reason.
                        default: throw NotSupported(k);
                    }
                defs.Add(s + (notNull ? " NOT NULL" : ""));
            }
            foreach (var k in c.Definition.TableConstraints)
                defs.Add(k is UniqueConstraintDefinition u
                    ? (u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", u.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value))) + ")"
                    : throw NotSupported(k));
            _meta = null;
            Exec($"CREATE TABLE {Q(name)} ({string.Join(", ", defs)})");
        }

        bool IndexExists(string sqliteName) => (long)Scalar($"SELECT count(*) FROM sqlite_master WHERE type = 'index' AND name = {Lit(sqliteName)} COLLATE NOCASE", false) > 0;

        void CreateIndex(CreateIndexStatement c)
        {
            var m = TableOrNull(c.OnName.BaseIdentifier.Value)
                ?? throw new SqlError(1088, $"Cannot find the object \"{NameText(c.OnName)}\" because it does not exist or you do not have permissions.");
            string ix = c.Name.Value, sn = m.Name + "__" + ix;
            bool exists = IndexExists(sn), drop = c.IndexOptions.Any(o => o is IndexStateOption { OptionKind: IndexOptionKind.DropExisting, OptionState: OptionState.On });
            if (exists && !drop) throw new SqlError(1913, $"The operation failed because an index or statistics with name '{ix}' already exists on table '{NameText(c.OnName)}'.");
            if (!exists && drop) throw new SqlError(7999, $"Could not find any index named '{ix}' for table '{NameText(c.OnName)}'.");
            foreach (var col in c.Columns) Column(m, col.Column.MultiPartIdentifier.Identifiers[^1].Value);
            if (exists) Exec($"DROP INDEX {Q(sn)}");
            Exec($"CREATE {(c.Unique ? "UNIQUE " : "")}INDEX {Q(sn)} ON {Q(m.Name)} (" +
                 string.Join(", ", c.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value) + (x.SortOrder == SortOrder.Descending ? " DESC" : ""))) + ")");
        }

        Meta Table(SchemaObjectName n) => TableOrNull(n.BaseIdentifier.Value) ?? throw new SqlError(208, $"Invalid object name '{NameText(n)}'.");

        Meta TableOrNull(string name)
        {
            if (_meta == null)
            {
                var meta = new Dictionary<string, Meta>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in Rows("SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' ORDER BY m.name, p.cid", false))
                {
                    var t = (string)r[0];
                    if (!meta.TryGetValue(t, out var mt)) meta[t] = mt = new Meta { Name = t, Cols = new() };
                    mt.Cols.Add(((string)r[1], Ty.FromDecl((string)r[2])));
                }
                _meta = meta;
            }
            return name != null && _meta.TryGetValue(name, out var m) ? m : null;
        }

        // SQLite access: the statement's variables are bound as SQLite parameters.
        T Db<T>(string sql, Func<SqliteCommand, T> f, bool bind = true)
        {
            using var c = _db.CreateCommand();
            c.CommandText = sql;
            if (bind)
            {
                foreach (var n in _used) c.Parameters.AddWithValue(P(n), _vars[n].V ?? DBNull.Value);
                _used.Clear();
            }
            try { return f(c); }
            catch (SqliteException e) { throw Map(e); }
        }
        int NonQuery(string sql) => Db(sql, c => c.ExecuteNonQuery());
        void Exec(string sql) => NonQuery(sql);
        object Scalar(string sql, bool bind = true) => Db(sql, c => c.ExecuteScalar() is var v && v is DBNull ? null : v, bind);
        List<object[]> Rows(string sql, bool bind = true) => Db(sql, c =>
        {
            var l = new List<object[]>();
            using var r = c.ExecuteReader();
            while (r.Read()) { var o = new object[r.FieldCount]; r.GetValues(o); l.Add(o); }
            return l;
        }, bind);

        static SqlError Map(SqliteException e)
        {
            var m = Regex.Match(e.Message, "\u0001(\\d+)\u0001(.*?)\u0001", RegexOptions.Singleline);
            if (m.Success) return new SqlError(int.Parse(m.Groups[1].Value), m.Groups[2].Value);
            var c = Regex.Match(e.Message, @"constraint failed: (\w+)\.(\w+)");
            string t = c.Groups[1].Value, col = c.Groups[2].Value;
            switch (e.SqliteExtendedErrorCode)
            {
                // The constraint name is built as PK_ plus the table name and the schema is always
                // dbo. SQL Server names the real constraint and adds the duplicate key value to
                // the message.
                case 1555: return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{t}'. Cannot insert duplicate key in object 'dbo.{t}'.", 14);
                // Every SQLite uniqueness failure becomes 2601 without the index name or key
                // value. SQL Server raises 2627 for a UNIQUE constraint, keeping 2601 for a unique
                // index.
                case 2067: return new SqlError(2601, $"Cannot insert duplicate key row in object 'dbo.{t}' with unique index.", 14);
                // The table is named only as dbo plus the table name. SQL Server also names the
                // database and ends the message with the statement that fails.
                case 1299: return new SqlError(515, $"Cannot insert the value NULL into column '{col}', table 'dbo.{t}'; column does not allow nulls.");
            }
            m = Regex.Match(e.Message, @"no such table: (\S+?)'?\.?$");
            // Any other SQLite failure comes back as error 50000 carrying SQLite's own message
            // text.
            return m.Success ? new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'.") : new SqlError(50000, e.Message);
        }
    }
}
