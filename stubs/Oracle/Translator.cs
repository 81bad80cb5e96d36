// Stand-in for Oracle.ManagedDataAccess (ODP.NET): turns the parsed Oracle statement into SQLite SQL, checking names and types as Oracle would.
using System.Text;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    internal enum Ty { Unk, Num, Chr, Date }

    // A column (or PL/SQL variable) type. Kind: N number, C varchar2, L clob, D date, "" unknown.
    internal sealed class ColInfo
    {
        public string Name, Table, Kind = ""; public int Len = -1, Prec = -1, Scale = -1; public bool CharSem;
        public Ty T => Kind switch { "N" => Ty.Num, "C" => Ty.Chr, "L" => Ty.Chr, "D" => Ty.Date, _ => Ty.Unk };
        public string Desc => $"{Kind};{Len};{Prec};{Scale};{(CharSem ? 1 : 0)};{Table};{Name}";

        public static ColInfo FromDecl(string name, string table, string decl)
        {
            var c = new ColInfo { Name = name, Table = table };
            string d = (decl ?? "").Trim().ToUpperInvariant();
            int p = d.IndexOf('(');
            string bas = (p < 0 ? d : d.Substring(0, p)).Trim();
            int a = -1, b = -1;
            if (p >= 0)
            {
                var args = d.Substring(p + 1).TrimEnd(')', ' ').Split(',');
                int.TryParse(args[0].Trim(), out a); if (args.Length > 1 && int.TryParse(args[1].Trim(), out var bb)) b = bb;
            }
            if (bas == "CLOB") c.Kind = "L";
            else if (bas == "VARCHAR2") { c.Kind = "C"; c.Len = a; }
            else if (bas == "DATE") c.Kind = "D";
            else if (bas == "NUMBER") { c.Kind = "N"; c.Prec = a; c.Scale = a >= 0 && b < 0 ? 0 : b; }
            return c;
        }
    }

    internal sealed class TableInfo { public string Name; public List<ColInfo> Cols = new List<ColInfo>(); public Dictionary<string, ColInfo> By = new Dictionary<string, ColInfo>(StringComparer.OrdinalIgnoreCase); }

    // A PL/SQL variable.
    internal sealed class PVar { public string Name; public ColInfo Type; public object Value; }

    // Where the value of one SQLite parameter comes from.
    internal sealed class PSrc { public EBind Bind; public PVar Var; }

    // A piece of SQLite SQL with its parameters (in text order) and its Oracle type.
    internal sealed class W
    {
        public const char Mark = '\u0001';
        public readonly StringBuilder S = new StringBuilder(); public readonly List<PSrc> P = new List<PSrc>(); public Ty T;
        public W A(string s) { S.Append(s); return this; }
        public W A(W w) { S.Append(w.S); P.AddRange(w.P); return this; }
        public W Param(PSrc p) { S.Append(Mark); P.Add(p); return this; }
        public static W Of(string s, Ty t = Ty.Unk) { var w = new W { T = t }; w.S.Append(s); return w; }
        public static W Wrap(string pre, W inner, string post, Ty t) { var w = new W { T = t }; return w.A(pre).A(inner).A(post); }
    }

    internal sealed class OutCol { public string Name; public Ty T; }

    internal sealed class Translator
    {
        sealed class Src { public string Qual; public List<ColInfo> Cols; public Dictionary<string, ColInfo> By; }
        sealed class Scope { public Scope Up; public List<Src> Srcs = new List<Src>(); }

        readonly SqliteConnection cn;
        readonly Dictionary<string, TableInfo> cache = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        public Func<EBind, Ty> BindType = b => Ty.Unk;
        public Func<string, PVar> Var;          // PL/SQL variables in scope (null outside PL/SQL)
        public bool PlExprMode;                 // translating a PL/SQL expression (no tables): unknown names are PLS-00201
        public readonly HashSet<EBind> AllowLong = new HashSet<EBind>();

        public Translator(SqliteConnection c) { cn = c; }

        static OraErr E(int code, string text, Tok at) => new OraErr(code, text, at);
        static string Q(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

        public TableInfo Table(string name)
        {
            if (cache.TryGetValue(name, out var ti)) return ti;
            string real = null;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name = $n COLLATE NOCASE";
                cmd.Parameters.AddWithValue("$n", name);
                real = cmd.ExecuteScalar() as string;
            }
            if (real == null) { cache[name] = null; return null; }
            ti = new TableInfo { Name = real };
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + Q(real) + ")";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var c = ColInfo.FromDecl(r.GetString(1), real, r.IsDBNull(2) ? "" : r.GetString(2));
                    ti.Cols.Add(c); ti.By[c.Name] = c;
                }
            }
            cache[name] = ti;
            return ti;
        }

        // ---------------- statements ----------------
        // Returns the SQLite text of one statement; cols is set for queries.
        public W Stmt(St s, out List<OutCol> cols)
        {
            cols = null;
            switch (s)
            {
                case SSelect q: return Query(q.Q, null, out cols);
                case SInsert ins: return Insert(ins);
                case SUpdate up: return Update(up);
                case SDelete del: return Delete(del);
                case SCreateTable ct: return CreateTable(ct);
            }
            // Any statement kind not switched on above throws InvalidOperationException in this
            // stub. ODP.NET sends any statement text, such as MERGE or DROP TABLE, to the server
            // and reports the server's ORA error if the statement fails.
            throw new InvalidOperationException("stand-in: statement kind not translatable: " + s.GetType().Name);
        }

        TableInfo NeedTable(string name, Tok at) => Table(name) ?? throw E(942, "table or view does not exist", at);

        W Insert(SInsert s)
        {
            var ti = NeedTable(s.Table, s.TableTok);
            var targets = new List<ColInfo>();
            foreach (var (n, at) in s.Cols)
            {
                if (!ti.By.TryGetValue(n, out var c)) throw E(904, $"\"{n}\": invalid identifier", at);
                if (targets.Contains(c)) throw E(957, "duplicate column name", at);
                targets.Add(c);
            }
            var w = new W().A("INSERT INTO " + Q(ti.Name) + " (" + string.Join(", ", targets.Select(c => Q(c.Name))) + ") ");
            if (s.Values != null)
            {
                if (s.Values.Count > targets.Count) throw E(913, "too many values", s.Values[targets.Count].At);
                if (s.Values.Count < targets.Count) throw E(947, "not enough values", s.At);
                w.A("VALUES (");
                for (int k = 0; k < targets.Count; k++)
                {
                    if (s.Values[k] is EBind b && targets[k].Kind == "L") AllowLong.Add(b);
                    if (k > 0) w.A(", ");
                    w.A(Assign(X(s.Values[k], new Scope()), targets[k]));
                }
                return w.A(")");
            }
            var q = Query(s.Q, null, out var qc, force: true);
            if (qc.Count > targets.Count) throw E(913, "too many values", s.Q.At);
            if (qc.Count < targets.Count) throw E(947, "not enough values", s.Q.At);
            w.A("SELECT ");
            for (int k = 0; k < targets.Count; k++)
            {
                if (k > 0) w.A(", ");
                w.A(Assign(W.Of(Q("_C" + k), qc[k].T), targets[k]));
            }
            return w.A(" FROM (").A(q).A(")");
        }

        static W Assign(W v, ColInfo c) => c.Kind == "" ? v : W.Wrap("ORA_ASSIGN(", v, ", '" + c.Desc.Replace("'", "''") + "')", c.T);

        Src TargetSrc(TableInfo ti, string alias) => new Src { Qual = alias ?? ti.Name, Cols = ti.Cols, By = ti.By };

        W Update(SUpdate s)
        {
            var ti = NeedTable(s.Table, s.TableTok);
            var sc = new Scope(); var src = TargetSrc(ti, s.Alias); sc.Srcs.Add(src);
            var w = new W().A("UPDATE " + Q(ti.Name) + " AS " + Q(src.Qual) + " SET ");
            var seen = new HashSet<string>();
            for (int k = 0; k < s.Sets.Count; k++)
            {
                var (tg, val) = s.Sets[k];
                string cn = tg.Parts[tg.Parts.Count - 1];
                bool qualOk = tg.Parts.Count == 1 || (tg.Parts.Count == 2 && string.Equals(tg.Parts[0], src.Qual, StringComparison.OrdinalIgnoreCase));
                if (!qualOk || !ti.By.TryGetValue(cn, out var c)) throw E(904, "\"" + string.Join("\".\"", tg.Parts) + "\": invalid identifier", tg.At);
                if (!seen.Add(c.Name)) throw E(957, "duplicate column name", tg.At);
                if (k > 0) w.A(", ");
                w.A(Q(c.Name) + " = ").A(Assign(X(val, sc), c));
            }
            if (s.Where != null) w.A(" WHERE ").A(Cond(s.Where, sc));
            return w;
        }

        W Delete(SDelete s)
        {
            var ti = NeedTable(s.Table, s.TableTok);
            var sc = new Scope(); var src = TargetSrc(ti, s.Alias); sc.Srcs.Add(src);
            var w = new W().A("DELETE FROM " + Q(ti.Name) + " AS " + Q(src.Qual));
            if (s.Where != null) w.A(" WHERE ").A(Cond(s.Where, sc));
            return w;
        }

        static string Decl(ColDef c, Tok at)
        {
            string a = c.A >= 0 ? c.A.ToString() : null;
            switch (c.Type)
            {
                case "NUMBER": return c.A < 0 ? "NUMBER" : c.B < 0 ? $"NUMBER({a})" : $"NUMBER({a},{c.B})";
                case "VARCHAR2":
                    if (a == null) throw E(906, "missing left parenthesis", at);
                    return "VARCHAR2(" + a + ")";
                case "CLOB": return "CLOB";
                case "DATE": return "DATE";
            }
            // Only NUMBER, VARCHAR2, CLOB and DATE are accepted here. Other Oracle datatypes such
            // as CHAR, INTEGER, TIMESTAMP or BLOB give ORA-00902 in this stub, although Oracle
            // accepts them. Lengths and precisions are not range-checked either. Oracle rejects
            // NUMBER(39), and it rejects VARCHAR2(5000) under the standard string size limit.
            throw E(902, "invalid datatype", at);
        }

        string ColSql(ColDef c, Tok at)
        {
            string d = Decl(c, at);
            var sb = new StringBuilder(Q(c.Name) + " " + d);
            if (d.Contains("CHAR")) sb.Append(" COLLATE BINARY");
            if (c.Pk) sb.Append(" PRIMARY KEY");
            return sb.ToString();
        }

        W CreateTable(SCreateTable s)
        {
            if (Table(s.Name) != null) throw E(955, "name is already used by an existing object", s.At);
            var parts = s.Cols.Select(c => ColSql(c, s.At)).ToList();
            if (s.Cols.Count(c => c.Pk) > 1) throw E(2260, "table can have only one primary key", s.At);
            return W.Of("CREATE TABLE " + Q(s.Name) + " (" + string.Join(", ", parts) + ")");
        }

        // ---------------- queries ----------------
        // force: name the select items _C0.._Cn (for INSERT ... SELECT). check: emit the "more than one row" probe for a scalar subquery.
        W Query(Query q, Scope up, out List<OutCol> cols, bool force = false, bool check = false)
        {
            if (q is QSet set)
            {
                var l = Query(set.L, up, out cols, force);
                var r = Query(set.R, up, out var rc, force);
                if (rc.Count != cols.Count) throw E(1789, "query block has incorrect number of result columns", set.R.At);
                return new W().A(l).A(" " + set.Op + " ").A(r);
            }
            var b = (QBlock)q;
            var sc = new Scope { Up = up };
            var from = new W();
            // sources first: the select list refers to them
            foreach (var f in b.From)
            {
                if (string.Equals(f.Table, "DUAL", StringComparison.OrdinalIgnoreCase) && Table("DUAL") == null)
                {
                    var ci = new ColInfo { Name = "DUMMY", Kind = "C", Len = 1 };
                    sc.Srcs.Add(new Src { Qual = f.Alias ?? "DUAL", Cols = new List<ColInfo> { ci }, By = new Dictionary<string, ColInfo>(StringComparer.OrdinalIgnoreCase) { ["DUMMY"] = ci } });
                }
                else sc.Srcs.Add(TargetSrc(NeedTable(f.Table, f.At), f.Alias));
            }
            // select list
            cols = new List<OutCol>();
            var items = new W();
            int k = 0;
            foreach (var it in b.Items)
            {
                if (items.S.Length > 0) items.A(", ");
                var w = X(it.E, sc);
                string name = it.Alias ?? (it.E is EId id ? id.Parts[id.Parts.Count - 1] : "EXPR" + k);
                items.A(w).A(" AS " + Q(force ? "_C" + k : name));
                cols.Add(new OutCol { Name = name, T = w.T }); k++;
            }
            for (int n = 0; n < b.From.Count; n++)
            {
                var f = b.From[n]; var src = sc.Srcs[n];
                if (n > 0) from.A(" JOIN ");
                if (src.Cols.Count == 1 && src.Cols[0].Name == "DUMMY" && string.Equals(f.Table, "DUAL", StringComparison.OrdinalIgnoreCase) && Table("DUAL") == null)
                    from.A("(SELECT 'X' AS \"DUMMY\") AS " + Q(src.Qual));
                else from.A(Q(Table(f.Table).Name) + " AS " + Q(src.Qual));
                if (f.On != null) from.A(" ON ").A(Cond(f.On, sc));
            }
            var res = new W().A("SELECT " + (b.Distinct && !check ? "DISTINCT " : ""));
            if (check) res.A("1"); else res.A(items);
            res.A(" FROM ").A(from);
            if (b.Where != null) res.A(" WHERE ").A(Cond(b.Where, sc));
            if (b.OrderBy != null && !check) res.A(OrderBy(b.OrderBy, sc));
            if (check) res.A(" LIMIT 1 OFFSET 1");
            return res;
        }

        /// <summary>
        /// Order items carry no direction here, so every key sorts ascending with NULLs last.
        /// Oracle also accepts DESC and NULLS FIRST on each key.
        /// </summary>
        W OrderBy(List<Ex> items, Scope sc)
        {
            var w = new W().A(" ORDER BY ");
            for (int n = 0; n < items.Count; n++)
            {
                if (n > 0) w.A(", ");
                w.A(X(items[n], sc)).A(" ASC NULLS LAST");   // Oracle: NULLs sort as the largest value
            }
            return w;
        }

        static bool HasAgg(Ex e)
        {
            switch (e)
            {
                case EFn f: return f.Name == "MAX" || f.Args.Any(HasAgg);
                case EBin b: return HasAgg(b.L) || HasAgg(b.R);
                default: return false;
            }
        }

        // ---------------- expressions ----------------
        W Cond(Ex e, Scope sc) => X(e, sc);

        public W PlExpr(Ex e) { PlExprMode = true; try { return X(e, new Scope()); } finally { PlExprMode = false; } }

        W X(Ex e, Scope sc)
        {
            switch (e)
            {
                case ELit l:
                    if (l.IsNull) return W.Of("NULL");
                    if (l.Num != null) return W.Of(l.Num, Ty.Num);
                    return W.Of("'" + l.Str.Replace("'", "''") + "'", Ty.Chr);
                case EBind b: { var w = new W { T = BindType(b) }; return w.Param(new PSrc { Bind = b }); }
                case EId id: return Ident(id, sc);
                case ESysdate: return W.Of("ORA_SYSDATE()", Ty.Date);
                case EFn f: return Fn(f, sc);
                case ENot u: return W.Wrap("(NOT ", X(u.A, sc), ")", Ty.Unk);
                case EBin b:
                    {
                        if (b.Op == "AND" || b.Op == "OR") return new W().A("(").A(X(b.L, sc)).A(" " + b.Op + " ").A(X(b.R, sc)).A(")");
                        var l = X(b.L, sc); var r = X(b.R, sc);
                        if (b.Op == "||") return new W { T = Ty.Chr }.A("ORA_CONCAT(").A(l).A(", ").A(r).A(")");
                        if (b.Op is "+" or "-" or "*" or "/")
                        {
                            if ((b.Op is "*" or "/") && (l.T == Ty.Date || r.T == Ty.Date)) throw E(932, "inconsistent datatypes: expected NUMBER got DATE", b.At);
                            if (b.Op == "+" && l.T == Ty.Date && r.T == Ty.Date) throw E(975, "date + date not allowed", b.At);
                            Ty t = b.Op == "+" && (l.T == Ty.Date || r.T == Ty.Date) ? Ty.Date : b.Op == "-" && l.T == Ty.Date && r.T != Ty.Date && r.T != Ty.Unk ? Ty.Date : b.Op == "-" && l.T == Ty.Date && r.T == Ty.Unk ? Ty.Unk : Ty.Num;
                            return new W { T = t }.A("ORA_ARITH('" + b.Op + "', ").A(l).A(", ").A(r).A(", '" + H(l.T) + H(r.T) + "')");
                        }
                        Coerce(ref l, ref r, b.At);
                        return new W().A("(").A(l).A(" " + b.Op + " ").A(r).A(")");
                    }
                case ELike lk: return new W().A("(").A(X(lk.A, sc)).A(" LIKE ").A(X(lk.P, sc)).A(")");
                case EIsNull n: return new W().A("(").A(X(n.A, sc)).A(n.Not ? " IS NOT NULL)" : " IS NULL)");
                case EIn i:
                    {
                        var a = X(i.A, sc);
                        if (i.Q != null)
                        {
                            var qw = Query(i.Q, sc, out var qc, force: true);
                            if (qc.Count > 1) throw E(913, "too many values", i.Q.At);
                            var r = W.Of("\"_C0\"", qc[0].T); Coerce(ref a, ref r, i.At);
                            var sub = r.S.ToString() == "\"_C0\"" ? qw : new W().A("SELECT ").A(r).A(" FROM (").A(qw).A(")");
                            return new W().A("(").A(a).A(i.Not ? " NOT IN (" : " IN (").A(sub).A("))");
                        }
                        var items = i.List.Select(x => X(x, sc)).ToList();
                        for (int k = 0; k < items.Count; k++) { var it = items[k]; Coerce(ref a, ref it, i.At); items[k] = it; }
                        var w = new W().A("(").A(a).A(i.Not ? " NOT IN (" : " IN (");
                        for (int k = 0; k < items.Count; k++) { if (k > 0) w.A(", "); w.A(items[k]); }
                        return w.A("))");
                    }
                case EExists ex: return new W().A("EXISTS (").A(Query(ex.Q, sc, out _)).A(")");
                case ESub sq:
                    {
                        var body = Query(sq.Q, sc, out var qc);
                        if (qc.Count > 1) throw E(913, "too many values", sq.Q.At);
                        bool oneRow = sq.Q is QBlock qb && qb.Items.Count == 1 && HasAgg(qb.Items[0].E);
                        if (oneRow || sq.Q is not QBlock) return W.Wrap("(", body, ")", qc[0].T);
                        var chk = Query(sq.Q, sc, out _, check: true);
                        return new W { T = qc[0].T }.A("ORA_SCALAR((").A(chk).A("), (").A(body).A("))");
                    }
            }
            // Expression kinds not handled above throw InvalidOperationException here instead of
            // an ORA error as Oracle would give.
            throw new InvalidOperationException("stand-in: expression kind not translatable: " + e.GetType().Name);
        }

        static string H(Ty t) => t switch { Ty.Num => "N", Ty.Chr => "C", Ty.Date => "D", _ => "U" };

        // Oracle's implicit conversions in a comparison: character against number converts the character side to NUMBER,
        // character against date converts it to DATE with the session format.
        static void Coerce(ref W l, ref W r, Tok at)
        {
            if (l.T == Ty.Num && r.T == Ty.Chr) r = W.Wrap("ORA_TO_NUMBER(", r, ")", Ty.Num);
            else if (l.T == Ty.Chr && r.T == Ty.Num) l = W.Wrap("ORA_TO_NUMBER(", l, ")", Ty.Num);
            else if (l.T == Ty.Date && r.T == Ty.Chr) r = W.Wrap("ORA_TO_DATE(", r, ", NULL)", Ty.Date);
            else if (l.T == Ty.Chr && r.T == Ty.Date) l = W.Wrap("ORA_TO_DATE(", l, ", NULL)", Ty.Date);
            else if ((l.T == Ty.Date && r.T == Ty.Num) || (l.T == Ty.Num && r.T == Ty.Date))
                throw E(932, $"inconsistent datatypes: expected {(l.T == Ty.Date ? "DATE" : "NUMBER")} got {(l.T == Ty.Date ? "NUMBER" : "DATE")}", at);
        }

        W Ident(EId id, Scope sc)
        {
            var p = id.Parts;
            if (p.Count == 1)
            {
                for (var s = sc; s != null; s = s.Up)
                {
                    Src hit = null; ColInfo col = null;
                    foreach (var src in s.Srcs)
                        if (src.By.TryGetValue(p[0], out var c))
                        {
                            if (hit != null) throw E(918, "column ambiguously defined", id.At);
                            hit = src; col = c;
                        }
                    if (hit != null) return W.Of(Q(hit.Qual) + "." + Q(col.Name), col.T);
                }
                var v = Var?.Invoke(p[0]);
                if (v != null) { var w = new W { T = v.Type.T }; return w.Param(new PSrc { Var = v }); }
                if (PlExprMode) throw new OraErr(201, $"identifier '{p[0]}' must be declared", id.At) { Prefix = "PLS" };
                throw E(904, $"\"{p[0]}\": invalid identifier", id.At);
            }
            // With three or more parts only the last two are looked at, so a schema prefix in
            // front of the table alias is never checked, unlike in Oracle.
            string qual = p[p.Count - 2], name = p[p.Count - 1];
            for (var s = sc; s != null; s = s.Up)
                foreach (var src in s.Srcs)
                    if (string.Equals(src.Qual, qual, StringComparison.OrdinalIgnoreCase))
                    {
                        if (src.By.TryGetValue(name, out var c)) return W.Of(Q(src.Qual) + "." + Q(c.Name), c.T);
                        throw E(904, $"\"{qual}\".\"{name}\": invalid identifier", id.At);
                    }
            if (PlExprMode) throw new OraErr(201, $"identifier '{string.Join(".", p)}' must be declared", id.At) { Prefix = "PLS" };
            throw E(904, $"\"{qual}\".\"{name}\": invalid identifier", id.At);
        }

        /// <summary>
        /// Only these names and the cases switched on in Fn are known. Other Oracle built-ins, such
        /// as LOWER, TRIM, COUNT or SUM, fall through to ORA-00904 in this stub. The argument
        /// counts are also narrower than Oracle's. TO_NUMBER with a format model and TO_DATE with
        /// an NLS parameter give ORA-00909 here. Oracle accepts both.
        /// </summary>
        static readonly Dictionary<string, (int Min, int Max, string Fn, Ty T)> Fns = new Dictionary<string, (int, int, string, Ty)>
        {
            ["SUBSTR"] = (2, 3, "ORA_SUBSTR", Ty.Chr), ["REPLACE"] = (2, 3, "ORA_REPLACE", Ty.Chr), ["UPPER"] = (1, 1, "ORA_UPPER", Ty.Chr),
            ["TO_NUMBER"] = (1, 1, "ORA_TO_NUMBER", Ty.Num), ["TO_DATE"] = (1, 2, "ORA_TO_DATE", Ty.Date),
            ["UTL_I18N.STRING_TO_RAW"] = (1, 2, "ORA_STRING_TO_RAW", Ty.Chr),
        };

        W Fn(EFn f, Scope sc)
        {
            string n = f.Name;
            void Argc(int min, int max) { if (f.Args.Count < min || f.Args.Count > max) throw E(909, "invalid number of arguments", f.At); }
            List<W> A() => f.Args.Select(a => X(a, sc)).ToList();
            switch (n)
            {
                case "MAX": { Argc(1, 1); var a = X(f.Args[0], sc); return W.Wrap("MAX(", a, ")", a.T); }
                case "NVL":
                    {
                        Argc(2, 2); var a = A(); var l = a[0]; var r = a[1];
                        if (l.T == Ty.Num && r.T == Ty.Chr) r = W.Wrap("ORA_TO_NUMBER(", r, ")", Ty.Num);
                        else if (l.T == Ty.Date && r.T == Ty.Chr) r = W.Wrap("ORA_TO_DATE(", r, ", NULL)", Ty.Date);
                        return new W { T = l.T != Ty.Unk ? l.T : r.T }.A("IFNULL(").A(l).A(", ").A(r).A(")");
                    }
                case "NULLIF": { Argc(2, 2); var a = A(); return new W { T = a[0].T }.A("NULLIF(").A(a[0]).A(", ").A(a[1]).A(")"); }
                // ROUND is always typed as a number here. In Oracle, ROUND of a DATE returns a
                // DATE.
                case "ROUND":
                    {
                        Argc(1, 2); var a = A();
                        var w = new W { T = Ty.Num }.A("ORA_ROUND(").A(a[0]).A(", ");
                        if (a.Count > 1) w.A(a[1]); else w.A("NULL");
                        return w.A(")");
                    }
            }
            if (Fns.TryGetValue(n, out var d))
            {
                Argc(d.Min, d.Max);
                var a = A();
                var w = new W { T = d.T }.A(d.Fn + "(");
                for (int k = 0; k < d.Max; k++) { if (k > 0) w.A(", "); if (k < a.Count) w.A(a[k]); else w.A("NULL"); }
                return w.A(")");
            }
            if (f.Name.Contains('.')) throw E(904, "\"" + f.Name.Replace(".", "\".\"") + "\": invalid identifier", f.At);
            throw E(904, $"\"{f.Name}\": invalid identifier", f.At);
        }
    }
}
