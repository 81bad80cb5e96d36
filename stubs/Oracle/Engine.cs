// Stand-in for Oracle.ManagedDataAccess (ODP.NET): runs one command - binds, plain SQL, anonymous PL/SQL blocks, transactions, errors.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed class Result { public List<OutCol> Cols; public List<object[]> Rows; public int Affected = -1; }

    // Which client parameter each placeholder gets. ODP.NET without BindByName binds by position: in SQL each placeholder
    // occurrence is a position; in PL/SQL each distinct name is one position (in order of first appearance).
    internal sealed class BindMap
    {
        public readonly Dictionary<EBind, OracleParameter> Map = new Dictionary<EBind, OracleParameter>();
        public OraErr Error;

        public BindMap(List<EBind> binds, List<OracleParameter> ps, bool byName, bool plsql)
        {
            if (byName)
            {
                var names = new HashSet<string>(binds.Select(b => b.Name));
                var byN = new Dictionary<string, OracleParameter>();
                foreach (var p in ps)
                {
                    string n = (p.ParameterName ?? "").TrimStart(':').ToUpperInvariant();
                    if (!names.Contains(n)) { Error ??= new OraErr(1036, "illegal variable name/number"); continue; }
                    byN.TryAdd(n, p);
                }
                foreach (var b in binds) if (byN.TryGetValue(b.Name, out var p)) Map[b] = p; else Error ??= new OraErr(1008, "not all variables bound");
                return;
            }
            if (plsql)
            {
                var uniq = binds.Select(b => b.Name).Distinct().ToList();
                for (int k = 0; k < uniq.Count && k < ps.Count; k++) foreach (var b in binds) if (b.Name == uniq[k]) Map[b] = ps[k];
                if (ps.Count > uniq.Count) Error = new OraErr(1036, "illegal variable name/number");
                else if (ps.Count < uniq.Count) Error = new OraErr(1008, "not all variables bound");
                return;
            }
            for (int k = 0; k < binds.Count && k < ps.Count; k++) Map[binds[k]] = ps[k];
            if (ps.Count > binds.Count) Error = new OraErr(1036, "illegal variable name/number");
            else if (ps.Count < binds.Count) Error = new OraErr(1008, "not all variables bound");
        }

        public Ty Type(EBind b)
        {
            if (!Map.TryGetValue(b, out var p)) return Ty.Unk;
            return p.OracleDbType switch
            {
                OracleDbType.Varchar2 or OracleDbType.Clob => Ty.Chr, OracleDbType.Date or OracleDbType.TimeStamp => Ty.Date, _ => Ty.Num
            };
        }

        // The value ODP.NET sends for a parameter, converted to its OracleDbType (as the client/server conversion would).
        public static object Value(OracleParameter p, bool plsql, bool allowLong)
        {
            object v = p.Value;
            if (OraConv.IsNull(v)) return null;
            switch (p.OracleDbType)
            {
                case OracleDbType.Varchar2:
                case OracleDbType.Clob:
                    {
                        string s = v is string str ? str : Convert.ToString(v, CultureInfo.InvariantCulture);
                        if (s.Length == 0) return null;
                        if (p.OracleDbType == OracleDbType.Varchar2)
                        {
                            int bytes = Encoding.UTF8.GetByteCount(s);
                            if (plsql && bytes > 32767) throw new OraErr(6502, "PL/SQL: numeric or value error: character string buffer too small");
                            if (!plsql && bytes > 4000 && !allowLong) throw new OraErr(1461, "can bind a LONG value only for insert into a LONG column");
                        }
                        return s;
                    }
                case OracleDbType.Date:
                case OracleDbType.TimeStamp:
                    // A TimeStamp value is cut to whole seconds, the same as a Date; ODP.NET keeps
                    // fractional seconds when it binds as TimeStamp.
                    if (v is DateTime d) return OraConv.Canon(d);
                    if (v is string ds) return ds.Length == 0 ? null : OraConv.Canon(OraConv.ParseDate(ds, OraConv.Nls));
                    throw new OraErr(932, "inconsistent datatypes: expected DATE got NUMBER");
                default:
                    {
                        if (v is string ns && ns.Trim().Length == 0) return null;
                        decimal d2 = OraConv.Num(v);
                        if (p.OracleDbType == OracleDbType.Int32 && (d2 < int.MinValue || d2 > int.MaxValue)) throw new OraErr(1438, "value larger than specified precision allowed for this column");
                        return OraConv.NumOut(p.OracleDbType == OracleDbType.Decimal ? d2 : decimal.Truncate(d2));
                    }
            }
        }
    }

    internal static class Engine
    {
        internal static OracleException Ex(OraErr e) => new OracleException(e.Full);

        internal static OracleException Pls(PlsErr e) =>
            new OracleException(string.Join("\n", e.Items.Select(x => $"ORA-06550: line {x.At?.Line ?? 1}, column {x.At?.Col ?? 1}:\n{x.Msg}")));

        public static Result Run(OracleConnection c, string text, List<OracleParameter> ps, bool byName)
        {
            if (c?.Sqlite == null) throw new InvalidOperationException("Connection must be open for this operation");
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("OracleCommand.CommandText is invalid");
            St st; bool pl; List<EBind> binds;
            try { st = Parser.Parse(text, out pl, out binds); }
            catch (OraErr e) { throw Ex(e); }
            catch (PlsErr e) { throw Pls(e); }
            var bm = new BindMap(binds, ps, byName, pl);
            var tr = new Translator(c.Sqlite) { BindType = bm.Type };
            if (pl) return new PlRun(c, tr, bm).Run((PBlock)st);

            W w; List<OutCol> cols;
            try { w = tr.Stmt(st, out cols); } catch (OraErr e) { throw Ex(e); }
            if (bm.Error != null) throw Ex(bm.Error);
            try
            {
                var vals = Values(w, bm, tr, false, null);
                if (st is SSelect) return Query(c, w, vals, cols);
                bool ddl = st is SCreateTable;
                // Each DML statement takes SQLite's write lock on the whole file until commit, so
                // other sessions writing unrelated rows wait on each other; Oracle locks only the
                // rows that change.
                Sql(c, "BEGIN IMMEDIATE");
                try
                {
                    int n;
                    using (var cmd = Cmd(c, w, vals)) n = cmd.ExecuteNonQuery();
                    Sql(c, "COMMIT");
                    return new Result { Affected = ddl ? -1 : n };
                }
                catch { TryRollback(c); throw; }
            }
            catch (OraErr e) { throw Ex(e); }
            catch (SqliteException e) { throw Ex(Map(e, c)); }
        }

        internal static List<object> Values(W w, BindMap bm, Translator tr, bool plsql, Dictionary<OracleParameter, object> pre)
        {
            var l = new List<object>();
            foreach (var p in w.P)
            {
                if (p.Var != null) { l.Add(p.Var.Value); continue; }
                var op = bm.Map[p.Bind];
                if (pre != null && pre.TryGetValue(op, out var v)) l.Add(v);
                else l.Add(BindMap.Value(op, plsql, tr.AllowLong.Contains(p.Bind)));
            }
            return l;
        }

        internal static SqliteCommand Cmd(OracleConnection c, W w, List<object> vals)
        {
            var cmd = c.Sqlite.CreateCommand();
            var sb = new StringBuilder(); int k = 0;
            foreach (char ch in w.S.ToString())
            {
                if (ch != W.Mark) { sb.Append(ch); continue; }
                string n = "$p" + k;
                sb.Append(n);
                cmd.Parameters.AddWithValue(n, vals[k] ?? DBNull.Value);
                k++;
            }
            cmd.CommandText = sb.ToString();
            return cmd;
        }

        internal static Result Query(OracleConnection c, W w, List<object> vals, List<OutCol> cols, int max = int.MaxValue)
        {
            var res = new Result { Rows = new List<object[]>() };
            using var cmd = Cmd(c, w, vals);
            using var r = cmd.ExecuteReader();
            res.Cols = cols != null && cols.Count == r.FieldCount ? cols
                     : Enumerable.Range(0, r.FieldCount).Select(i => new OutCol { Name = r.GetName(i), T = Ty.Unk }).ToList();
            while (res.Rows.Count < max && r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) { var v = r.GetValue(i); row[i] = v is DBNull ? null : v; }
                res.Rows.Add(row);
            }
            return res;
        }

        internal static void Sql(OracleConnection c, string sql)
        {
            using var cmd = c.Sqlite.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        internal static void TryRollback(OracleConnection c) { try { Sql(c, "ROLLBACK"); } catch (SqliteException) { } }

        // A SQLite error as the Oracle error the same failure gives.
        internal static OraErr Map(SqliteException e, OracleConnection c)
        {
            string m = e.Message;
            int o = m.IndexOf("ORA-", StringComparison.Ordinal);
            if (o >= 0 && int.TryParse(m.Substring(o + 4, 5), out int code))
            {
                string text = m.Substring(o + 11);
                if (text.EndsWith("'.")) text = text.Substring(0, text.Length - 2);
                return new OraErr(code, text);
            }
            var uq = System.Text.RegularExpressions.Regex.Match(m, @"UNIQUE constraint failed: (\w+)\.");
            // A unique violation names a constraint built from the table name plus _UK, whatever
            // constraint failed; Oracle names the constraint that was actually violated.
            if (uq.Success) return new OraErr(1, $"unique constraint ({c.User}.{uq.Groups[1].Value.ToUpperInvariant()}_UK) violated");
            // A file that is still locked after the busy timeout gives ORA-00054; Oracle DML
            // without NOWAIT waits for row locks instead of failing.
            if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6) return new OraErr(54, "resource busy and acquire with NOWAIT specified or timeout expired");
            // Any other SQLite failure becomes ORA-00600 with the SQLite message; Oracle uses that
            // code only for its own internal errors.
            return new OraErr(600, $"internal error code, arguments: [stand-in], [{m}]");
        }
    }

    // ---------------- PL/SQL ----------------
    internal abstract class CSt { public Tok At; }
    internal sealed class CSql : CSt { public W W; public List<PVar> Into; }
    internal sealed class CAssign : CSt { public PVar V; public W E; }
    internal sealed class CIf : CSt { public W Cond; public List<CSt> Then, Else; }
    internal sealed class CBlock : CSt { public List<PVar> Decls = new List<PVar>(); public List<CSt> Body; public List<(string Name, List<CSt> Body)> H = new List<(string, List<CSt>)>(); }
    internal sealed class CTrx : CSt { public bool Commit; }

    internal sealed class PlRun
    {
        /// <summary>
        /// Only these two handler names are known; other predefined PL/SQL exceptions, such as
        /// TOO_MANY_ROWS, ZERO_DIVIDE or DUP_VAL_ON_INDEX, fail compilation with PLS-00201 here,
        /// though Oracle defines them.
        /// </summary>
        static readonly Dictionary<string, int> Named = new Dictionary<string, int> { ["NO_DATA_FOUND"] = 1403, ["OTHERS"] = -1 };

        readonly OracleConnection c; readonly Translator tr; readonly BindMap bm;
        readonly List<Dictionary<string, PVar>> scopes = new List<Dictionary<string, PVar>>();
        readonly Dictionary<OracleParameter, object> pre = new Dictionary<OracleParameter, object>();

        public PlRun(OracleConnection conn, Translator t, BindMap b) { c = conn; tr = t; bm = b; tr.Var = Lookup; }

        PVar Lookup(string n)
        {
            for (int k = scopes.Count - 1; k >= 0; k--) if (scopes[k].TryGetValue(n, out var v)) return v;
            return null;
        }

        public Result Run(PBlock root)
        {
            CBlock cb;
            try { cb = Block(root); }
            catch (PlsErr e) { throw Engine.Pls(e); }
            if (bm.Error != null) throw Engine.Ex(bm.Error);
            try
            {
                foreach (var kv in bm.Map)
                    if (!pre.ContainsKey(kv.Value)) pre[kv.Value] = BindMap.Value(kv.Value, true, true);
            }
            catch (OraErr e) { throw Engine.Ex(e); }
            Engine.Sql(c, "BEGIN IMMEDIATE");
            try
            {
                Exec(cb);
                Engine.Sql(c, "COMMIT");
            }
            catch (OraErr e)
            {
                Engine.TryRollback(c);
                throw new OracleException(e.Full + $"\nORA-06512: at line {e.At?.Line ?? 1}");
            }
            catch { Engine.TryRollback(c); throw; }
            return new Result { Affected = -1 };
        }

        // ---- compile ----
        static PlsErr Err(OraErr e, Tok stmt, bool sql) =>
            new PlsErr(new List<(Tok, string)> { (e.At ?? stmt, (e.Prefix == "PLS" ? "" : "PL/SQL: ") + e.Full), (stmt, sql ? "PL/SQL: SQL Statement ignored" : "PL/SQL: Statement ignored") });

        /// <summary>
        /// Declarations accept only NUMBER, VARCHAR2 and DATE; other types Oracle supports, such as
        /// INTEGER or CLOB, give PLS-00201 here.
        /// </summary>
        static ColInfo VarType(VarDecl d)
        {
            var c = new ColInfo { Name = d.Name };
            switch (d.Type)
            {
                case "NUMBER": c.Kind = "N"; c.Prec = d.A; c.Scale = d.A >= 0 ? 0 : -1; break;
                case "VARCHAR2":
                    if (d.A < 0) throw new PlsErr(new List<(Tok, string)> { (d.At, "PLS-00215: String length constraints must be in range (1 .. 32767)") });
                    c.Kind = "C"; c.Len = d.A; c.CharSem = true; break;
                case "DATE": c.Kind = "D"; break;
                default: throw new PlsErr(new List<(Tok, string)> { (d.At, $"PLS-00201: identifier '{d.Type}' must be declared") });
            }
            return c;
        }

        CBlock Block(PBlock b)
        {
            var cb = new CBlock { At = b.At };
            scopes.Add(new Dictionary<string, PVar>());
            foreach (var d in b.Decls)
            {
                var v = new PVar { Name = d.Name, Type = VarType(d) };
                scopes[^1][d.Name] = v;
                cb.Decls.Add(v);
            }
            cb.Body = Stmts(b.Body);
            foreach (var (name, body) in b.Handlers)
            {
                if (!Named.ContainsKey(name)) throw new PlsErr(new List<(Tok, string)> { (b.At, $"PLS-00201: identifier '{name}' must be declared") });
                cb.H.Add((name, Stmts(body)));
            }
            scopes.RemoveAt(scopes.Count - 1);
            return cb;
        }

        List<CSt> Stmts(List<St> l) => l.Select(Stmt).ToList();

        CSt Stmt(St s)
        {
            switch (s)
            {
                case PBlock b: return Block(b);
                case STrx t: return new CTrx { At = s.At, Commit = t.Commit };
                case PAssign a:
                    {
                        var v = Lookup(a.Var) ?? throw Err(new OraErr(201, $"identifier '{a.Var}' must be declared", a.At) { Prefix = "PLS" }, a.At, false);
                        try { return new CAssign { At = s.At, V = v, E = tr.PlExpr(a.E) }; } catch (OraErr e) { throw Err(e, a.At, false); }
                    }
                case PIf f:
                    {
                        var ci = new CIf { At = s.At };
                        try { ci.Cond = tr.PlExpr(f.Cond); } catch (OraErr e) { throw Err(e, f.At, false); }
                        ci.Then = Stmts(f.Then);
                        if (f.Else != null) ci.Else = Stmts(f.Else);
                        return ci;
                    }
                default:
                    try
                    {
                        var w = tr.Stmt(s, out var cols);
                        var cs = new CSql { At = s.At, W = w };
                        if (s is SSelect sel)
                        {
                            var into = ((QBlock)sel.Q).Into;
                            cs.Into = into.Select(id => Lookup(id.Parts[0]) ?? throw new OraErr(201, $"identifier '{id.Parts[0]}' must be declared", id.At) { Prefix = "PLS" }).ToList();
                            if (cs.Into.Count < cols.Count) throw new OraErr(913, "too many values", sel.Q.At);
                            if (cs.Into.Count > cols.Count) throw new OraErr(947, "not enough values", sel.Q.At);
                        }
                        return cs;
                    }
                    catch (OraErr e) { throw Err(e, s.At, true); }
            }
        }

        // ---- run ----
        object Eval(W w)
        {
            var r = Engine.Query(c, W.Wrap("SELECT ", w, "", Ty.Unk), Engine.Values(w, bm, tr, true, pre), null, 1);
            return r.Rows[0][0];
        }

        void Exec(CSt s)
        {
            try { Exec0(s); }
            catch (OraErr e) { e.At ??= s.At; throw; }
            catch (SqliteException e) { var m = Engine.Map(e, c); throw new OraErr(m.Code, m.Text, s.At); }
        }

        void Exec0(CSt s)
        {
            switch (s)
            {
                case CTrx t: Engine.Sql(c, t.Commit ? "COMMIT" : "ROLLBACK"); Engine.Sql(c, "BEGIN IMMEDIATE"); return;
                case CAssign a: a.V.Value = OraConv.Assign(Eval(a.E), a.V.Type, c.User, true); return;
                case CIf f:
                    if (Eval(W.Wrap("CASE WHEN ", f.Cond, " THEN 1 ELSE 0 END", Ty.Num)) is long one && one == 1) { foreach (var x in f.Then) Exec(x); return; }
                    if (f.Else != null) foreach (var x in f.Else) Exec(x);
                    return;
                case CSql q:
                    {
                        var vals = Engine.Values(q.W, bm, tr, true, pre);
                        if (q.Into != null)
                        {
                            var r = Engine.Query(c, q.W, vals, null, 2);
                            if (r.Rows.Count == 0) throw new OraErr(1403, "no data found", q.At);
                            if (r.Rows.Count > 1) throw new OraErr(1422, "exact fetch returns more than requested number of rows", q.At);
                            for (int k = 0; k < q.Into.Count; k++) q.Into[k].Value = OraConv.Assign(r.Rows[0][k], q.Into[k].Type, c.User, true);
                            return;
                        }
                        using var cmd = Engine.Cmd(c, q.W, vals);
                        cmd.ExecuteNonQuery();
                        return;
                    }
                case CBlock b:
                    foreach (var v in b.Decls) v.Value = null;
                    try { foreach (var x in b.Body) Exec(x); }
                    catch (OraErr e)
                    {
                        // Handlers are tried in written order, and OTHERS may appear anywhere,
                        // taking precedence over the handlers after it; Oracle rejects a block
                        // whose OTHERS handler is not last.
                        foreach (var (name, body) in b.H)
                            if (name == "OTHERS" || Named[name] == e.Code)
                            {
                                foreach (var x in body) Exec(x);
                                return;
                            }
                        throw;
                    }
                    return;
            }
        }
    }
}
