// Stand-in for SQL Server: T-SQL engine executing on SQLite (translation of expressions and queries into SQLite SQL).
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStub
{
    public sealed partial class Engine
    {
        // A FROM source: its exposed name (alias or table name), its table (null for derived tables and functions) and columns.
        sealed class Src { public string Name, Table; public List<(string Name, Ty T)> Cols; }
        sealed class Scope
        {
            public readonly Scope Up; public readonly List<Src> Srcs = new(); public List<(string Name, Ty T)> Aliases;
            public Scope(Scope up) { Up = up; }
        }
        sealed class Var { public Ty T; public object V; public TSqlFragment Decl; }

        Dictionary<string, Var> _vars;                                   // the batch's variables and parameters, and @@ROWCOUNT
        readonly HashSet<string> _used = new(StringComparer.OrdinalIgnoreCase); // variables the statement being translated reads

        static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
        static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static string P(string var) => "@" + (var.StartsWith("@@") ? "g_" : "v_") + Regex.Replace(var.TrimStart('@'), @"\W", "_").ToUpperInvariant();
        static string NameText(SchemaObjectName n) => string.Join(".", n.Identifiers.Select(i => i.Value));

        static SqlError NotSupported(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (int i = Math.Max(f.FirstTokenIndex, 0); i <= f.LastTokenIndex && sb.Length < 120; i++) sb.Append(f.ScriptTokenStream[i].Text);
            return new SqlError(50000, "The SQL Server stand-in does not support: " + Regex.Replace(sb.ToString(), @"\s+", " "));
        }

        // Catalog views, emulated from sqlite_master. SQL Server index names are per table: SQLite stores them as <table>__<index>.
        static readonly Dictionary<string, (string Sql, List<(string, Ty)> Cols)> Catalog = new()
        {
            ["SYS.INDEXES"] = ("SELECT substr(m.name, length(m.tbl_name) + 3) AS name, t.rowid AS object_id FROM sqlite_master m " +
                "JOIN sqlite_master t ON t.type = 'table' AND t.name = m.tbl_name WHERE m.type = 'index' AND substr(m.name, 1, length(m.tbl_name) + 2) = m.tbl_name || '__'",
                new() { ("name", new Ty(K.Str, 128)), ("object_id", Ty.Int) }),
            ["INFORMATION_SCHEMA.COLUMNS"] = ("SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION " +
                "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'",
                new() { ("TABLE_SCHEMA", new Ty(K.Str, 128)), ("TABLE_NAME", new Ty(K.Str, 128)), ("COLUMN_NAME", new Ty(K.Str, 128)), ("ORDINAL_POSITION", Ty.Int) }),
        };

        static Ty TypeOf(DataTypeReference dt, int defLen) => Ty.FromDecl(TypeText(dt), defLen);
        /// <summary>
        /// Only built-in type names are accepted here. Any other data type reference, such as xml,
        /// raises the not-supported error, although SQL Server accepts it.
        /// </summary>
        static string TypeText(DataTypeReference dt) => dt is SqlDataTypeReference s
            ? s.SqlDataTypeOption.ToString().ToUpperInvariant() + (s.Parameters.Count == 0 ? "" : "(" + string.Join(",", s.Parameters.Select(p => p is MaxLiteral ? "MAX" : p.Value)) + ")")
            : throw NotSupported(dt);

        Var Lookup(string name) => _vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
        (string S, Ty T) Variable(string name) { var v = Lookup(name); _used.Add(name); return (P(name), v.T); }

        // An implicit (or, with expl, explicit) conversion of x to type t, when the SQLite value needs one.
        static string Cv((string S, Ty T) x, Ty t, int style = 0, bool tryOnly = false, bool expl = false) =>
            Needs(x.T, t, expl) ? $"ss_cv({x.S},'{x.T.Code}','{t.Code}',{style},{(tryOnly ? 1 : 0)})" : x.S;
        static bool Needs(Ty f, Ty t, bool expl) => f.K != K.Null && t.K != K.Null &&
            (f.K != t.K ? !(f.IsInt && (t.IsInt || !expl && t.IsNum)) && !(f.K == K.Date && t.K == K.DateTime)
             : t.K == K.Dec ? t.S < f.S || expl && t.S != f.S
             : t.K == K.Str && expl && t.Len > 0 && (f.Len < 0 || f.Len > t.Len));

        // A column write: no silent truncation of strings.
        static Ty Store(Ty t) => t.IsStr ? Ty.Str : t;

        // A comparison with T-SQL's implicit conversions; strings compare case-insensitively.
        static string Cmp((string S, Ty T) a, string op, (string S, Ty T) b)
        {
            var t = Ty.Max(a.T, b.T);
            // Strings always compare case-insensitively here through COLLATE NOCASE, whatever the
            // column or database collation. SQL Server uses the collation of the operands. For
            // example, 'abc' = 'ABC' holds here even where a case-sensitive collation would make
            // it false in SQL Server.
            return $"{Cv(a, t)} {op} {Cv(b, t)}" + (t.IsStr ? " COLLATE NOCASE" : "");
        }

        (string S, Ty T) E(ScalarExpression e, Scope sc)
        {
            switch (e)
            {
                // An integer literal above int's range is typed bigint here. SQL Server types such
                // a constant as numeric, with precision equal to its digit count. Here only a
                // literal beyond long's range becomes numeric, and it always gets precision 38.
                case IntegerLiteral l: return (l.Value, !long.TryParse(l.Value, out var n) ? Ty.Dec(38, 0) : n <= int.MaxValue ? Ty.Int : Ty.BigInt);
                case NumericLiteral l:
                    {
                        int dot = l.Value.IndexOf('.');
                        return (l.Value, Ty.Dec(Math.Max(l.Value.Count(char.IsDigit), 1), dot < 0 ? 0 : l.Value.Length - dot - 1));
                    }
                case RealLiteral l: return (l.Value, Ty.Float);
                case StringLiteral l: return (Lit(l.Value), new Ty(K.Str, Math.Max(l.Value.Length, 1)));
                case NullLiteral: return ("NULL", Ty.Null);
                case VariableReference v: return Variable(v.Name);
                case GlobalVariableExpression g when Eq(g.Name, "@@ROWCOUNT"): return Variable("@@ROWCOUNT");
                case GlobalVariableExpression g when Eq(g.Name, "@@TRANCOUNT"): return (_tran.ToString(), Ty.Int);
                case ColumnReferenceExpression c when c.ColumnType == ColumnType.Regular:
                    {
                        var (src, col, t) = Resolve(c.MultiPartIdentifier.Identifiers, sc);
                        return (Q(src.Name) + "." + Q(col), t);
                    }
                case ParenthesisExpression p: { var x = E(p.Expression, sc); return ("(" + x.S + ")", x.T); }
                case UnaryExpression u:
                    {
                        var x = E(u.Expression, sc);
                        return (u.UnaryExpressionType == UnaryExpressionType.Positive ? x.S : $"({(u.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : "~")}({x.S}))", x.T);
                    }
                case BinaryExpression b: return Binary(b, sc);
                case ScalarSubquery q: { var (s, cols) = Query(q.QueryExpression, sc); return ("(" + s + ")", cols[0].T); }
                case ConvertCall c: return Convert(c.DataType, c.Parameter, c.Style, false, sc);
                case CastCall c: return Convert(c.DataType, c.Parameter, null, false, sc);
                case TryCastCall c: return Convert(c.DataType, c.Parameter, null, true, sc);
                case LeftFunctionCall f: return Func("LEFT", f.Parameters, f, sc);
                case RightFunctionCall f: return Func("RIGHT", f.Parameters, f, sc);
                case FunctionCall f when f.CallTarget == null: return Func(f.FunctionName.Value.ToUpperInvariant(), f.Parameters, f, sc);
                case SearchedCaseExpression c: return Case(c.WhenClauses.Select(w => (B(w.WhenExpression, sc), w.ThenExpression)).ToList(), c.ElseExpression, sc);
                case SimpleCaseExpression c:
                    return Case(c.WhenClauses.Select(w => (Cmp(E(c.InputExpression, sc), "=", E(w.WhenExpression, sc)), w.ThenExpression)).ToList(), c.ElseExpression, sc);
            }
            throw NotSupported(e);
        }

        (string S, Ty T) Case(List<(string When, ScalarExpression Then)> whens, ScalarExpression els, Scope sc)
        {
            var thens = whens.Select(w => E(w.Then, sc)).ToList();
            (string S, Ty T) el = els == null ? ("NULL", Ty.Null) : E(els, sc);
            var t = thens.Select(x => x.T).Aggregate(el.T, Ty.Max);
            return ("CASE" + string.Concat(whens.Select((w, i) => $" WHEN {w.When} THEN {Cv(thens[i], t)}")) + $" ELSE {Cv(el, t)} END", t);
        }

        (string S, Ty T) Convert(DataTypeReference dt, ScalarExpression x, ScalarExpression style, bool tryOnly, Scope sc)
        {
            var t = TypeOf(dt, 30);
            int st = style == null ? 0 : style is IntegerLiteral l ? int.Parse(l.Value) : throw NotSupported(style);
            return (Cv(E(x, sc), t, st, tryOnly, true), t);
        }

        (string S, Ty T) Binary(BinaryExpression b, Scope sc)
        {
            var x = E(b.FirstExpression, sc); var y = E(b.SecondExpression, sc);
            var op = b.BinaryExpressionType;
            bool strish(Ty t) => t.IsStr || t.K == K.Null;
            if (op == BinaryExpressionType.Add && strish(x.T) && strish(y.T) && (x.T.IsStr || y.T.IsStr))
                return ($"({x.S} || {y.S})", new Ty(K.Str, x.T.Len < 0 || y.T.Len < 0 ? -1 : x.T.Len + y.T.Len));
            if (op is BinaryExpressionType.Add or BinaryExpressionType.Subtract && x.T.IsDate && !y.T.IsDate)
                return ($"ss_dtadd({x.S},{(op == BinaryExpressionType.Subtract ? "-" : "")}({Cv(y, Ty.Float)}))", Ty.DateTime);
            if (op == BinaryExpressionType.Add && y.T.IsDate && !x.T.IsDate) return ($"ss_dtadd({y.S},{Cv(x, Ty.Float)})", Ty.DateTime);
            var t = Ty.Max(x.T, y.T);
            if (t.K == K.Null) return ("NULL", Ty.Int);
            if (!t.IsNum) throw new SqlError(402, $"The data types {x.T.K} and {y.T.K} are incompatible in the {op} operator.");
            int sx = x.T.K == K.Dec ? x.T.S : 0, sy = y.T.K == K.Dec ? y.T.S : 0;
            if (t.K == K.Dec)
                t = Ty.Dec(38, op switch { BinaryExpressionType.Multiply => Math.Min(sx + sy, 18), BinaryExpressionType.Divide => Math.Max(6, sx), _ => Math.Max(sx, sy) });
            string xs = Cv(x, t), ys = Cv(y, t);
            if (op == BinaryExpressionType.Divide && !t.IsInt) xs = $"CAST({xs} AS REAL)";
            var o = op switch
            {
                BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*",
                BinaryExpressionType.Divide => "/", BinaryExpressionType.Modulo => "%", _ => throw NotSupported(b),
            };
            return ($"({xs} {o} {ys})", t);
        }

        (string S, Ty T) Func(string name, IList<ScalarExpression> ps, TSqlFragment f, Scope sc)
        {
            List<(string S, Ty T)> a = ps.Select(p => p is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? ("*", Ty.Null) : E(p, sc)).ToList();
            string S(int i) => a[i].S;
            string Str(int i) => Cv(a[i], Ty.Str);
            Ty StrT(int i) => a[i].T.IsStr ? a[i].T : Ty.Str;
            string Dt(int i) => Cv(a[i], Ty.DateTime);
            var fc = f as FunctionCall;
            switch (name)
            {
                case "ISNULL" when a.Count == 2:
                    var t = a[0].T.K == K.Null ? a[1].T : a[0].T;
                    return ($"ifnull({S(0)},{Cv(a[1], t)})", t);
                case "GETDATE" when a.Count == 0: return ("ss_now()", Ty.DateTime);
                case "UPPER" when a.Count == 1: return ($"ss_upper({Str(0)})", StrT(0));
                case "LEN" when a.Count == 1: return ($"length(rtrim({Str(0)},' '))", Ty.Int);
                case "SUBSTRING" when a.Count == 3: return ($"ss_substr({Str(0)},{S(1)},{S(2)})", StrT(0));
                case "LEFT" when a.Count == 2: return ($"ss_substr({Str(0)},1,{S(1)})", StrT(0));
                case "RIGHT" when a.Count == 2: return ($"ss_right({Str(0)},{S(1)})", StrT(0));
                case "CHARINDEX" when a.Count == 2: return ($"ss_charindex({Str(0)},{Str(1)})", Ty.Int);
                case "REPLACE" when a.Count == 3: return ($"replace({Str(0)},{Str(1)},{Str(2)})", Ty.Str);
                case "YEAR" when a.Count == 1: return ($"CAST(substr({Dt(0)},1,4) AS INTEGER)", Ty.Int);
                case "MONTH" when a.Count == 1: return ($"CAST(substr({Dt(0)},6,2) AS INTEGER)", Ty.Int);
                case "MAX" or "MIN" when a.Count == 1 && fc.OverClause == null: return ($"{name.ToLowerInvariant()}({S(0)})", a[0].T);
                case "COUNT" when a.Count == 1 && fc.OverClause == null:
                    return ($"count({(fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{S(0)})", Ty.Int);
                case "ROW_NUMBER" when a.Count == 0 && fc.OverClause is { Partitions.Count: 0, OrderByClause: not null } over:
                    return ("row_number() OVER (ORDER BY " + OrderBy(over.OrderByClause, sc) + ")", Ty.BigInt);
                case "JSON_VALUE" when a.Count == 2: return ($"ss_json_value({Str(0)},{Str(1)})", new Ty(K.Str, 4000));
                // Only tables are found here, and the result is their SQLite rowid. SQL Server's
                // OBJECT_ID also resolves views, procedures and other objects. It also accepts a
                // second argument for the object type, which here falls through to the
                // not-supported error.
                case "OBJECT_ID" when a.Count == 1: return ($"(SELECT rowid FROM sqlite_master WHERE type = 'table' AND name = ss_objname({Str(0)}) COLLATE NOCASE)", Ty.Int);
            }
            // Only the function names and argument counts listed above translate. Any other
            // built-in function, or MAX, MIN or COUNT with an OVER clause, raises error 50000
            // here, whereas SQL Server runs it.
            throw NotSupported(f);
        }

        string B(BooleanExpression b, Scope sc)
        {
            switch (b)
            {
                case BooleanComparisonExpression c:
                    string op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        _ => throw NotSupported(c),
                    };
                    return "(" + Cmp(E(c.FirstExpression, sc), op, E(c.SecondExpression, sc)) + ")";
                case BooleanBinaryExpression c:
                    return $"({B(c.FirstExpression, sc)} {(c.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {B(c.SecondExpression, sc)})";
                case BooleanNotExpression n: return $"(NOT {B(n.Expression, sc)})";
                case BooleanParenthesisExpression p: return B(p.Expression, sc);
                case BooleanIsNullExpression n: return $"({E(n.Expression, sc).S} IS {(n.IsNot ? "NOT " : "")}NULL)";
                case ExistsPredicate ex: return $"EXISTS ({Query(ex.Subquery.QueryExpression, sc).Sql})";
                case LikePredicate l:
                    return $"({Cv(E(l.FirstExpression, sc), Ty.Str)} {(l.NotDefined ? "NOT " : "")}LIKE {Cv(E(l.SecondExpression, sc), Ty.Str)}" +
                        (l.EscapeExpression != null ? " ESCAPE " + E(l.EscapeExpression, sc).S : "") + ")";
                case InPredicate p:
                    {
                        var x = E(p.Expression, sc); var t = x.T; string list;
                        if (p.Subquery != null)
                            list = Query(p.Subquery.QueryExpression, sc, (i, s, ct) => { t = Ty.Max(x.T, ct); return Cv((s, ct), t); }).Sql;
                        else
                        {
                            var vs = p.Values.Select(v => E(v, sc)).ToList();
                            t = vs.Select(v => v.T).Aggregate(x.T, Ty.Max);
                            list = string.Join(", ", vs.Select(v => Cv(v, t)));
                        }
                        return $"({Cv(x, t)}{(t.IsStr ? " COLLATE NOCASE" : "")} {(p.NotDefined ? "NOT " : "")}IN ({list}))";
                    }
            }
            throw NotSupported(b);
        }

        // A query: its SQLite text and its columns. wrap (for INSERT ... SELECT and IN) rewrites each select-list item.
        (string Sql, List<(string Name, Ty T)> Cols) Query(QueryExpression qe, Scope outer, Func<int, string, Ty, string> wrap = null)
        {
            switch (qe)
            {
                case QueryParenthesisExpression p: return Query(p.QueryExpression, outer, wrap);
                // Only UNION and UNION ALL without an ORDER BY translate, and the case below takes
                // only a query without GROUP BY or HAVING. INTERSECT, EXCEPT, grouping, and TOP
                // with PERCENT or WITH TIES all raise error 50000 here, whereas SQL Server runs
                // them.
                case BinaryQueryExpression { BinaryQueryExpressionType: BinaryQueryExpressionType.Union, OrderByClause: null } b:
                    {
                        var l = Query(b.FirstQueryExpression, outer, wrap); var r = Query(b.SecondQueryExpression, outer, wrap);
                        if (l.Cols.Count != r.Cols.Count)
                            throw new SqlError(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                        return ($"SELECT * FROM ({l.Sql}) UNION{(b.All ? " ALL" : "")} SELECT * FROM ({r.Sql})", l.Cols.Zip(r.Cols, (x, y) => (x.Name, Ty.Max(x.T, y.T))).ToList());
                    }
                case QuerySpecification qs when qs.GroupByClause == null && qs.HavingClause == null:
                    {
                        var sc = new Scope(outer);
                        var from = qs.FromClause == null ? null : string.Join(", ", qs.FromClause.TableReferences.Select(t => From(t, sc)));
                        var cols = new List<(string Name, Ty T)>(); var items = new List<string>();
                        void Add(string name, (string S, Ty T) x)
                        {
                            items.Add((wrap == null ? x.S : wrap(items.Count, x.S, x.T)) + (x.T.IsStr ? " COLLATE NOCASE" : "") + " AS " + Q(name == "" ? "c" + items.Count : name));
                            cols.Add((name, x.T));
                        }
                        foreach (var el in qs.SelectElements)
                            switch (el)
                            {
                                case SelectScalarExpression se:
                                    Add(se.ColumnName?.Value ?? (se.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers[^1].Value ?? "", E(se.Expression, sc));
                                    break;
                                case SelectSetVariable sv when sv.AssignmentKind == AssignmentKind.Equals: Add("", E(sv.Expression, sc)); break;
                                case SelectStarExpression st:
                                    var q = st.Qualifier?.Identifiers[^1].Value;
                                    var srcs = sc.Srcs.Where(s => q == null || Eq(s.Name, q)).ToList();
                                    if (srcs.Count == 0) throw new SqlError(107, $"The column prefix '{q}' does not match with a table name or alias name used in the query.");
                                    foreach (var s in srcs) foreach (var c in s.Cols) Add(c.Name, (Q(s.Name) + "." + Q(c.Name), c.T));
                                    break;
                                default: throw NotSupported(el);
                            }
                        sc.Aliases = cols;
                        var sql = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", items);
                        if (from != null) sql += " FROM " + from;
                        if (qs.WhereClause != null) sql += " WHERE " + B(qs.WhereClause.SearchCondition, sc);
                        if (qs.OrderByClause != null) sql += " ORDER BY " + OrderBy(qs.OrderByClause, sc);
                        if (qs.TopRowFilter != null) sql += " LIMIT " + Top(qs.TopRowFilter, sc);
                        return (sql, cols);
                    }
            }
            throw NotSupported(qe);
        }

        string Top(TopRowFilter t, Scope sc) => t.Percent || t.WithTies ? throw NotSupported(t) : Cv(E(t.Expression, sc), Ty.BigInt);

        string OrderBy(OrderByClause ob, Scope sc) => string.Join(", ", ob.OrderByElements.Select(o =>
        {
            (string S, Ty T) x = default;
            if (o.Expression is ColumnReferenceExpression { ColumnType: ColumnType.Regular } c && c.MultiPartIdentifier.Count == 1 && sc.Aliases != null)
                foreach (var al in sc.Aliases) if (Eq(al.Name, c.MultiPartIdentifier.Identifiers[0].Value)) { x = (Q(al.Name), al.T); break; }
            if (x.S == null) x = E(o.Expression, sc);
            return x.S + (x.T.IsStr ? " COLLATE NOCASE" : "") + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
        }));

        string From(TableReference tr, Scope sc)
        {
            switch (tr)
            {
                case NamedTableReference nt:
                    {
                        var n = nt.SchemaObject; var alias = nt.Alias?.Value ?? n.BaseIdentifier.Value;
                        if (Catalog.TryGetValue((n.SchemaIdentifier?.Value + "." + n.BaseIdentifier.Value).ToUpperInvariant(), out var v))
                        {
                            sc.Srcs.Add(new Src { Name = alias, Cols = v.Cols });
                            return $"({v.Sql}) AS {Q(alias)}";
                        }
                        var m = Table(n);
                        sc.Srcs.Add(new Src { Name = alias, Table = m.Name, Cols = m.Cols });
                        return $"{Q(m.Name)} AS {Q(alias)}";
                    }
                case QueryDerivedTable dt when dt.Columns.Count == 0:
                    {
                        var (sql, cols) = Query(dt.QueryExpression, sc.Up);
                        sc.Srcs.Add(new Src { Name = dt.Alias.Value, Cols = cols });
                        return $"({sql}) AS {Q(dt.Alias.Value)}";
                    }
                case QualifiedJoin j:
                    {
                        var l = From(j.FirstTableReference, sc); var r = From(j.SecondTableReference, sc);
                        var kind = j.QualifiedJoinType switch
                        {
                            QualifiedJoinType.Inner => "INNER", QualifiedJoinType.LeftOuter => "LEFT", QualifiedJoinType.RightOuter => "RIGHT", _ => "FULL"
                        };
                        return $"{l} {kind} JOIN {r} ON {B(j.SearchCondition, sc)}";
                    }
                case UnqualifiedJoin j:
                    {
                        var l = From(j.FirstTableReference, sc); var r = From(j.SecondTableReference, sc);
                        return j.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply ? $"{l} LEFT JOIN {r} ON 1" : $"{l} CROSS JOIN {r}";
                    }
                case OpenJsonTableReference oj when oj.SchemaDeclarationItems.Count == 0:
                    {
                        // OPENJSON default schema -> json_each: key, value (the text of a scalar, or the JSON text of an object/array)
                        var alias = oj.Alias?.Value ?? "OPENJSON";
                        var args = Cv(E(oj.Variable, sc), Ty.Str);
                        if (oj.RowPattern != null) args += "," + (oj.RowPattern is StringLiteral rp ? Lit(Regex.Replace(rp.Value.Trim(), @"^(lax|strict)\s+", "", RegexOptions.IgnoreCase)) : Cv(E(oj.RowPattern, sc), Ty.Str));
                        // The default-schema OPENJSON source exposes only key and value here. SQL
                        // Server's also returns a type column, so a reference to type fails with
                        // the invalid column name error from Resolve.
                        sc.Srcs.Add(new Src { Name = alias, Cols = new() { ("key", new Ty(K.Str, 4000)), ("value", Ty.Str) } });
                        return $"json_each({args}) AS {Q(alias)}";
                    }
            }
            throw NotSupported(tr);
        }

        // A column reference: the innermost scope that has it, as SQL Server binds it.
        (Src, string, Ty) Resolve(IList<Identifier> ids, Scope sc)
        {
            string col = ids[^1].Value, q = ids.Count > 1 ? ids[^2].Value : null;
            bool qualFound = false;
            for (var s = sc; s != null && !qualFound; s = s.Up)
            {
                var hits = new List<(Src, string, Ty)>();
                foreach (var src in s.Srcs)
                    if (q == null || Eq(src.Name, q))
                    {
                        qualFound = q != null;
                        foreach (var c in src.Cols) if (Eq(c.Name, col)) { hits.Add((src, c.Name, c.T)); break; }
                    }
                if (hits.Count > 1) throw new SqlError(209, $"Ambiguous column name '{col}'.");
                if (hits.Count == 1) return hits[0];
            }
            if (q != null && !qualFound) throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
            throw new SqlError(207, $"Invalid column name '{col}'.");
        }
    }
}
