// Stand-in for Oracle.ManagedDataAccess (ODP.NET): syntax tree and parser for the Oracle SQL and PL/SQL subset src sends.
namespace Oracle.ManagedDataAccess.Client
{
    // ---- expressions ----
    internal abstract class Ex { public Tok At; }
    internal sealed class ELit : Ex { public string Num; public string Str; public bool IsNull; }
    internal sealed class EBind : Ex { public string Name; }
    internal sealed class EId : Ex { public List<string> Parts = new List<string>(); }
    internal sealed class EFn : Ex { public string Name; public List<Ex> Args = new List<Ex>(); }
    internal sealed class ENot : Ex { public Ex A; }
    internal sealed class EBin : Ex { public string Op; public Ex L, R; }
    internal sealed class ELike : Ex { public Ex A, P; }
    internal sealed class EIsNull : Ex { public Ex A; public bool Not; }
    internal sealed class EIn : Ex { public Ex A; public List<Ex> List; public Query Q; public bool Not; }
    internal sealed class EExists : Ex { public Query Q; }
    internal sealed class ESub : Ex { public Query Q; }
    internal sealed class ESysdate : Ex { }

    // ---- queries ----
    internal abstract class Query { public List<Ex> OrderBy; public Tok At; }
    internal sealed class QBlock : Query
    {
        public bool Distinct; public List<SelItem> Items = new List<SelItem>(); public List<EId> Into;
        public List<FromItem> From = new List<FromItem>(); public Ex Where;
    }
    internal sealed class QSet : Query { public Query L, R; public string Op; }
    internal sealed class SelItem { public Ex E; public string Alias; }
    internal sealed class FromItem { public string Table; public string Alias; public Ex On; public Tok At; }

    // ---- statements ----
    internal abstract class St { public Tok At; }
    internal sealed class SSelect : St { public Query Q; }
    internal sealed class SInsert : St { public string Table; public Tok TableTok; public List<(string Name, Tok At)> Cols; public List<Ex> Values; public Query Q; }
    internal sealed class SUpdate : St { public string Table; public Tok TableTok; public string Alias; public List<(EId Target, Ex Value)> Sets = new List<(EId, Ex)>(); public Ex Where; }
    internal sealed class SDelete : St { public string Table; public Tok TableTok; public string Alias; public Ex Where; }
    internal sealed class ColDef { public string Name; public string Type; public int A = -1, B = -1; public bool Pk; }
    internal sealed class SCreateTable : St { public string Name; public List<ColDef> Cols = new List<ColDef>(); }
    internal sealed class STrx : St { public bool Commit; }

    // ---- PL/SQL ----
    internal sealed class VarDecl { public string Name; public string Type; public int A = -1; public Tok At; }
    internal sealed class PBlock : St { public List<VarDecl> Decls = new List<VarDecl>(); public List<St> Body = new List<St>(); public List<(string Name, List<St> Body)> Handlers = new List<(string, List<St>)>(); }
    internal sealed class PIf : St { public Ex Cond; public List<St> Then, Else; }
    internal sealed class PAssign : St { public string Var; public Ex E; }

    // A PL/SQL compile error list (reported as ORA-06550 lines).
    internal sealed class PlsErr : Exception
    {
        public readonly List<(Tok At, string Msg)> Items;
        public PlsErr(List<(Tok, string)> items) : base(items[0].Item2) { Items = items; }
    }

    internal sealed class Parser
    {
        static readonly HashSet<string> Reserved = new HashSet<string>((
            "ACCESS ADD ALL ALTER AND ANY AS ASC AUDIT BETWEEN BY CHAR CHECK CLUSTER COLUMN COMMENT COMPRESS CONNECT CREATE CURRENT " +
            "DATE DECIMAL DEFAULT DELETE DESC DISTINCT DROP ELSE EXCLUSIVE EXISTS FILE FLOAT FOR FROM GRANT GROUP HAVING IDENTIFIED " +
            "IMMEDIATE IN INCREMENT INDEX INITIAL INSERT INTEGER INTERSECT INTO IS LEVEL LIKE LOCK LONG MAXEXTENTS MINUS MLSLABEL MODE " +
            "MODIFY NOAUDIT NOCOMPRESS NOT NOWAIT NULL NUMBER OF OFFLINE ON ONLINE OPTION OR ORDER PCTFREE PRIOR PUBLIC RAW RENAME " +
            "RESOURCE REVOKE ROW ROWID ROWNUM ROWS SELECT SESSION SET SHARE SIZE SMALLINT START SUCCESSFUL SYNONYM SYSDATE TABLE THEN " +
            "TO TRIGGER UID UNION UNIQUE UPDATE USER VALIDATE VALUES VARCHAR VARCHAR2 VIEW WHENEVER WHERE WITH").Split(' '));
        static readonly HashSet<string> NotAlias = new HashSet<string> { "INNER" };

        readonly List<Tok> t; int i; readonly bool pl;
        public readonly List<EBind> Binds = new List<EBind>();

        Parser(List<Tok> toks, bool plsql) { t = toks; pl = plsql; }

        // Parses a whole command text: one SQL statement, or one anonymous PL/SQL block.
        public static St Parse(string text, out bool plsql, out List<EBind> binds)
        {
            var toks = Lexer.Lex(text);
            // Only a leading BEGIN selects PL/SQL in this stub; Oracle also runs an anonymous
            // block that starts with DECLARE, which goes to Statement here and fails with
            // ORA-00900.
            plsql = toks[0].Is("BEGIN");
            var p = new Parser(toks, plsql);
            binds = p.Binds;
            if (plsql)
            {
                var b = p.Block();
                if (p.Cur.K != TK.End) p.Pls(p.Cur, "end-of-file");
                return b;
            }
            var st = p.Statement();
            var c = p.Peek();
            if (c.K != TK.End) throw new OraErr(933, "SQL command not properly ended", c);
            return st;
        }

        Tok Cur => t[i];
        Tok Peek()
        {
            var c = t[i];
            if (c.K == TK.Bad || (!pl && c.IsOp(";"))) throw new OraErr(911, "invalid character", c);
            return c;
        }
        Tok Next() { var c = Peek(); if (c.K != TK.End) i++; return c; }
        bool Is(string kw) => Peek().Is(kw);
        bool IsOp(string op) => Peek().IsOp(op);
        bool Eat(string kw) { if (Is(kw)) { i++; return true; } return false; }
        bool EatOp(string op) { if (IsOp(op)) { i++; return true; } return false; }
        bool IsAt(int k, string kw) => i + k < t.Count && t[i + k].Is(kw);
        static OraErr E(int code, string text, Tok at) => new OraErr(code, text, at);
        void Need(string kw, int code, string text) { if (!Eat(kw)) throw E(code, text, Peek()); }
        void NeedOp(string op, int code, string text) { if (!EatOp(op)) throw E(code, text, Peek()); }
        void Pls(Tok at, string expecting)
        {
            throw new PlsErr(new List<(Tok, string)> { (at, $"PLS-00103: Encountered the symbol \"{(at.K == TK.End ? "end-of-file" : at.Show.ToUpperInvariant())}\" when expecting one of the following:\n\n   {expecting}") });
        }

        string Name(int code = 903, string text = "invalid table name")
        {
            var c = Peek();
            if (c.K == TK.Ident && !Reserved.Contains(c.S)) { i++; return c.S; }
            throw E(code, text, c);
        }
        string Alias()
        {
            var c = Peek();
            if (c.K == TK.Ident && !Reserved.Contains(c.S) && !NotAlias.Contains(c.S) && !(pl && (c.S == "END" || c.S == "EXCEPTION"))) { i++; return c.S; }
            return null;
        }
        string TableName(out Tok at)
        {
            at = Peek();
            return Name(903, "invalid table name");
        }

        // ---------------- statements ----------------
        St Statement()
        {
            var c = Peek();
            if (c.Is("SELECT")) return new SSelect { At = c, Q = QueryExpr() };
            if (c.Is("INSERT")) return Insert();
            if (c.Is("UPDATE")) return Update();
            if (c.Is("DELETE")) return Delete();
            if (c.Is("CREATE")) return Create();
            // Oracle accepts many more statements, such as COMMIT, DROP, ALTER or MERGE; this stub
            // rejects every other leading word with ORA-00900, and its CREATE takes only TABLE.
            throw E(900, "invalid SQL statement", c);
        }

        St Insert()
        {
            var at = Next();
            Need("INTO", 925, "missing INTO keyword");
            var s = new SInsert { At = at, Table = TableName(out var tt), TableTok = tt };
            NeedOp("(", 906, "missing left parenthesis");
            s.Cols = new List<(string, Tok)>();
            // The column list is required in this stub, though Oracle allows INSERT INTO t VALUES
            // (...) without one; that form fails here with ORA-00906.
            do { var ct = Peek(); s.Cols.Add((Name(904, "invalid identifier"), ct)); } while (EatOp(","));
            NeedOp(")", 907, "missing right parenthesis");
            if (Eat("VALUES"))
            {
                NeedOp("(", 906, "missing left parenthesis");
                s.Values = new List<Ex>();
                do s.Values.Add(Expr()); while (EatOp(","));
                if (!EatOp(")")) throw E(917, "missing comma", Peek());
            }
            else if (Is("SELECT")) s.Q = QueryExpr();
            else throw E(926, "missing VALUES keyword", Peek());
            return s;
        }

        St Update()
        {
            var at = Next();
            var s = new SUpdate { At = at, Table = TableName(out var tt), TableTok = tt };
            s.Alias = Alias();
            Need("SET", 971, "missing SET keyword");
            do
            {
                var tg = new EId { At = Peek() };
                tg.Parts.Add(Name(904, "invalid identifier"));
                while (EatOp(".")) tg.Parts.Add(Name(904, "invalid identifier"));
                NeedOp("=", 927, "missing equal sign");
                s.Sets.Add((tg, Expr()));
            } while (EatOp(","));
            if (Eat("WHERE")) s.Where = Cond();
            return s;
        }

        St Delete()
        {
            var at = Next();
            Eat("FROM");
            var s = new SDelete { At = at, Table = TableName(out var tt), TableTok = tt };
            s.Alias = Alias();
            if (Eat("WHERE")) s.Where = Cond();
            return s;
        }

        St Create()
        {
            var at = Next();
            if (!Eat("TABLE")) throw E(901, "invalid CREATE command", Peek());
            var s = new SCreateTable { At = at, Name = TableName(out _) };
            NeedOp("(", 906, "missing left parenthesis");
            do s.Cols.Add(Column()); while (EatOp(","));
            NeedOp(")", 907, "missing right parenthesis");
            return s;
        }

        ColDef Column()
        {
            var cd = new ColDef { Name = Name(904, "invalid identifier") };
            var tt = Peek();
            if (tt.K != TK.Ident) throw E(902, "invalid datatype", tt);
            i++; cd.Type = tt.S;
            if (EatOp("("))
            {
                var n = Next(); if (n.K != TK.Num) throw E(910, "specified length too long for its datatype", n);
                cd.A = int.Parse(n.S);
                if (EatOp(",")) { var m = Next(); if (m.K != TK.Num) throw E(907, "missing right parenthesis", m); cd.B = int.Parse(m.S); }
                NeedOp(")", 907, "missing right parenthesis");
            }
            if (Eat("PRIMARY")) { Need("KEY", 905, "missing keyword"); cd.Pk = true; }
            return cd;
        }

        // ---------------- queries ----------------
        Query QueryExpr()
        {
            Query q = Block0();
            // Only UNION and UNION ALL are parsed here; Oracle's INTERSECT and MINUS end the query
            // instead, so the statement fails with ORA-00933.
            while (Is("UNION"))
            {
                i++;
                string op = Eat("ALL") ? "UNION ALL" : "UNION";
                q = new QSet { At = q.At, L = q, Op = op, R = Block0() };
            }
            // ORDER BY is taken only after a single query block and without ASC or DESC, while
            // Oracle accepts both; in this stub a trailing DESC, or an ORDER BY after UNION, fails
            // with ORA-00933.
            if (q is QBlock && Is("ORDER")) q.OrderBy = OrderBy();
            return q;
        }

        QBlock Block0()
        {
            if (!Is("SELECT")) throw E(928, "missing SELECT keyword", Peek());
            var q = new QBlock { At = Next() };
            if (Eat("DISTINCT")) q.Distinct = true;
            do
            {
                var it = new SelItem { E = Expr() };
                // A column alias needs AS in this stub; Oracle also accepts SELECT a b FROM t,
                // which fails here with ORA-00923.
                if (Eat("AS")) { var a = Peek(); if (a.K == TK.Ident) { i++; it.Alias = a.S; } else throw E(923, "FROM keyword not found where expected", a); }
                q.Items.Add(it);
            } while (EatOp(","));
            if (pl && Is("INTO"))
            {
                i++; q.Into = new List<EId>();
                do { var id = new EId { At = Peek() }; id.Parts.Add(Name(904, "invalid identifier")); q.Into.Add(id); } while (EatOp(","));
            }
            if (!Eat("FROM")) throw E(923, "FROM keyword not found where expected", Peek());
            FromList(q.From);
            if (Eat("WHERE")) q.Where = Cond();
            // GROUP BY and HAVING, which Oracle accepts, are not parsed in this stub.
            return q;
        }

        void FromList(List<FromItem> l)
        {
            l.Add(FromOne());
            // Only INNER JOIN ... ON may follow the first table in this stub; Oracle's
            // comma-separated FROM lists and outer joins are not parsed.
            while (Eat("INNER"))
            {
                Need("JOIN", 905, "missing keyword");
                var f = FromOne();
                Need("ON", 969, "missing ON keyword"); f.On = Cond();
                l.Add(f);
            }
        }

        FromItem FromOne()
        {
            var f = new FromItem { At = Peek(), Table = TableName(out _) };
            f.Alias = Alias();
            return f;
        }

        List<Ex> OrderBy()
        {
            Need("ORDER", 933, "SQL command not properly ended"); Need("BY", 924, "missing BY keyword");
            var l = new List<Ex>();
            do l.Add(Expr()); while (EatOp(","));
            return l;
        }

        // ---------------- expressions ----------------
        Ex Cond() => Or();
        public Ex Expr() => Or();

        Ex Or() { var l = And(); while (Is("OR")) { var at = Next(); l = new EBin { At = at, Op = "OR", L = l, R = And() }; } return l; }
        Ex And() { var l = Not(); while (Is("AND")) { var at = Next(); l = new EBin { At = at, Op = "AND", L = l, R = Not() }; } return l; }
        Ex Not() { if (Is("NOT")) { var at = Next(); return new ENot { At = at, A = Not() }; } return Cmp(); }

        Ex Cmp()
        {
            var l = Add();
            var c = Peek();
            // Oracle also has <=, !=, BETWEEN and NOT LIKE; this stub parses none of them as
            // comparisons.
            if (c.K == TK.Op && (c.S == "=" || c.S == "<>" || c.S == "<" || c.S == ">" || c.S == ">="))
            {
                i++;
                return new EBin { At = c, Op = c.S, L = l, R = Add() };
            }
            if (c.Is("IS")) { i++; bool n = Eat("NOT"); Need("NULL", 908, "missing NULL keyword"); return new EIsNull { At = c, A = l, Not = n }; }
            bool not = false;
            if (c.Is("NOT") && IsAt(1, "IN")) { i++; not = true; c = Peek(); }
            if (c.Is("LIKE")) { i++; return new ELike { At = c, A = l, P = Add() }; }
            if (c.Is("IN"))
            {
                i++; NeedOp("(", 906, "missing left parenthesis");
                var e = new EIn { At = c, A = l, Not = not };
                if (Is("SELECT")) e.Q = QueryExpr();
                else { e.List = new List<Ex>(); do e.List.Add(Expr()); while (EatOp(",")); }
                NeedOp(")", 907, "missing right parenthesis");
                return e;
            }
            return l;
        }

        Ex Add()
        {
            var l = Mul();
            while (IsOp("+") || IsOp("-") || IsOp("||")) { var at = Next(); l = new EBin { At = at, Op = at.S, L = l, R = Mul() }; }
            return l;
        }
        Ex Mul()
        {
            var l = Primary();
            while (IsOp("*") || IsOp("/")) { var at = Next(); l = new EBin { At = at, Op = at.S, L = l, R = Primary() }; }
            return l;
        }

        Ex Primary()
        {
            var c = Peek();
            switch (c.K)
            {
                case TK.Num: i++; return new ELit { At = c, Num = c.S };
                case TK.Str: i++; return c.S.Length == 0 ? new ELit { At = c, IsNull = true } : new ELit { At = c, Str = c.S };
                case TK.Bind: i++; var b = new EBind { At = c, Name = c.S }; Binds.Add(b); return b;
                case TK.Op:
                    if (c.S == "(")
                    {
                        i++;
                        if (Is("SELECT")) { var q = QueryExpr(); NeedOp(")", 907, "missing right parenthesis"); return new ESub { At = c, Q = q }; }
                        var e = Expr();
                        NeedOp(")", 907, "missing right parenthesis");
                        return e;
                    }
                    break;
                case TK.Ident:
                    if (c.S == "NULL") { i++; return new ELit { At = c, IsNull = true }; }
                    if (c.S == "SYSDATE") { i++; return new ESysdate { At = c }; }
                    if (c.S == "EXISTS")
                    {
                        i++; NeedOp("(", 906, "missing left parenthesis");
                        var q = QueryExpr(); NeedOp(")", 907, "missing right parenthesis");
                        return new EExists { At = c, Q = q };
                    }
                    if (Reserved.Contains(c.S)) break;
                    i++;
                    var id = new EId { At = c }; id.Parts.Add(c.S);
                    while (IsOp(".") && t[i + 1].K == TK.Ident) { i++; id.Parts.Add(Next().S); }
                    if (IsOp("("))
                    {
                        i++;
                        var f = new EFn { At = c, Name = string.Join(".", id.Parts) };
                        do f.Args.Add(Expr()); while (EatOp(","));
                        NeedOp(")", 907, "missing right parenthesis");
                        return f;
                    }
                    return id;
            }
            // No * is accepted here, so SELECT * and COUNT(*) fail with ORA-00936 in this stub
            // though Oracle accepts them; a unary minus and an empty argument list such as f()
            // fail the same way.
            throw E(936, "missing expression", c);
        }

        // ---------------- PL/SQL ----------------
        PBlock Block()
        {
            var b = new PBlock { At = Cur };
            if (Cur.Is("DECLARE"))
            {
                i++;
                while (!Cur.Is("BEGIN"))
                {
                    if (Cur.K == TK.End) Pls(Cur, "begin function pragma procedure subtype type <an identifier>");
                    b.Decls.Add(Decl());
                }
            }
            if (!Cur.Is("BEGIN")) Pls(Cur, "begin declare");
            i++;
            b.Body = Stmts();
            if (b.Body.Count == 0) Pls(Cur, "( begin case declare exit for goto if loop mod null pragma raise return select update while with <an identifier>");
            if (Cur.Is("EXCEPTION"))
            {
                i++;
                // Each handler takes one exception name; Oracle also allows WHEN a OR b THEN,
                // which fails here with PLS-00103.
                while (Cur.Is("WHEN"))
                {
                    i++;
                    if (Cur.K != TK.Ident) Pls(Cur, "others <an identifier>");
                    string name = Cur.S; i++;
                    if (!Cur.Is("THEN")) Pls(Cur, "then or");
                    i++;
                    b.Handlers.Add((name, Stmts()));
                }
                if (b.Handlers.Count == 0) Pls(Cur, "when");
            }
            if (!Cur.Is("END")) Pls(Cur, "end exception");
            i++;
            if (!Cur.IsOp(";")) Pls(Cur, ";");
            i++;
            return b;
        }

        VarDecl Decl()
        {
            var d = new VarDecl { At = Cur };
            if (Cur.K != TK.Ident) Pls(Cur, "begin function pragma procedure subtype type <an identifier>");
            d.Name = Cur.S; i++;
            if (Cur.K != TK.Ident) Pls(Cur, "<a type name>");
            // Declarations stop after the type and an optional single length; PL/SQL's := default,
            // NOT NULL, CONSTANT, %TYPE and two-part lengths such as NUMBER(10,2) give PLS-00103
            // in this stub.
            d.Type = Cur.S; i++;
            if (Cur.IsOp("("))
            {
                i++; if (Cur.K != TK.Num) Pls(Cur, "<an integer>");
                d.A = int.Parse(Cur.S); i++;
                if (!Cur.IsOp(")")) Pls(Cur, ")");
                i++;
            }
            if (!Cur.IsOp(";")) Pls(Cur, ":= . ( @ % ; not null range default character");
            i++;
            return d;
        }

        static readonly HashSet<string> StmtEnd = new HashSet<string> { "END", "EXCEPTION", "ELSE", "WHEN" };

        List<St> Stmts()
        {
            var l = new List<St>();
            while (Cur.K != TK.End && !(Cur.K == TK.Ident && StmtEnd.Contains(Cur.S))) l.Add(PlStmt());
            return l;
        }

        St PlStmt()
        {
            var c = Cur;
            if (c.Is("BEGIN") || c.Is("DECLARE")) return Block();
            if (c.Is("IF"))
            {
                var s = new PIf { At = c };
                i++;
                s.Cond = PlExpr();
                if (!Cur.Is("THEN")) Pls(Cur, "then and or");
                i++;
                s.Then = Stmts();
                // There is no ELSIF branch in this stub, unlike PL/SQL; an ELSIF is taken as the
                // start of a statement and raises PLS-00103.
                if (Cur.Is("ELSE")) { i++; s.Else = Stmts(); }
                if (!Cur.Is("END")) Pls(Cur, "end elsif else");
                i++;
                if (!Cur.Is("IF")) Pls(Cur, "if");
                i++;
                if (!Cur.IsOp(";")) Pls(Cur, ";");
                i++;
                return s;
            }
            if (c.Is("COMMIT") || c.Is("ROLLBACK"))
            {
                i++;
                if (!Cur.IsOp(";")) Pls(Cur, ";");
                i++; return new STrx { At = c, Commit = c.S == "COMMIT" };
            }
            if (c.Is("SELECT") || c.Is("INSERT") || c.Is("UPDATE") || c.Is("DELETE"))
            {
                St s;
                try
                {
                    s = Statement();
                    if (!Cur.IsOp(";")) throw E(933, "SQL command not properly ended", Cur);
                }
                catch (OraErr e)
                {
                    throw new PlsErr(new List<(Tok, string)> { (e.At ?? c, "PL/SQL: " + e.Full), (c, "PL/SQL: SQL Statement ignored") });
                }
                if (s is SSelect ss && (ss.Q is not QBlock qb || qb.Into == null))
                    throw new PlsErr(new List<(Tok, string)> { (c, "PLS-00428: an INTO clause is expected in this SELECT statement") });
                i++;
                return s;
            }
            if (c.K == TK.Ident && t[i + 1].IsOp(":="))
            {
                i += 2;
                var s = new PAssign { At = c, Var = c.S, E = PlExpr() };
                if (!Cur.IsOp(";")) Pls(Cur, ". ( * @ % & = - + ; < / > at in is mod remainder not rem <> or != or ~= >= <= and or like between ||");
                i++;
                return s;
            }
            // Loops, NULL;, RAISE, procedure calls and the other PL/SQL statements not handled
            // above all end here with PLS-00103 in this stub.
            Pls(c, "( begin case declare end exception exit for goto if loop mod null pragma raise return select update while with <an identifier> <a double-quoted delimited-identifier> <a bind variable> << continue close current delete fetch lock insert open rollback savepoint set sql execute commit forall merge pipe purge");
            return null;
        }

        Ex PlExpr()
        {
            try { return Expr(); }
            catch (OraErr e) { Pls(e.At ?? Cur, "( - + case mod new not null <an identifier> <a double-quoted delimited-identifier> <a bind variable>"); return null; }
        }
    }
}
