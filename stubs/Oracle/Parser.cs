// Stand-in for Oracle.ManagedDataAccess (ODP.NET): syntax tree and parser for the Oracle SQL and PL/SQL subset src sends.
namespace Oracle.ManagedDataAccess.Client
{
    // ---- expressions ----
    internal abstract class Ex { public Tok At; }
    internal sealed class ELit : Ex { public string Num; public string Str; public bool IsNull; public bool IsDate; }
    internal sealed class EBind : Ex { public string Name; public int Occ; }
    internal sealed class EId : Ex { public List<string> Parts = new List<string>(); }
    internal sealed class EFn : Ex { public string Name; public List<Ex> Args = new List<Ex>(); public bool Star, Distinct; }
    internal sealed class EUn : Ex { public string Op; public Ex A; }
    internal sealed class EBin : Ex { public string Op; public Ex L, R; }
    internal sealed class ELike : Ex { public Ex A, P, Esc; public bool Not; }
    internal sealed class EIsNull : Ex { public Ex A; public bool Not; }
    internal sealed class EIn : Ex { public Ex A; public List<Ex> List; public Query Q; public bool Not; }
    internal sealed class EBetween : Ex { public Ex A, Lo, Hi; public bool Not; }
    internal sealed class EExists : Ex { public Query Q; }
    internal sealed class ESub : Ex { public Query Q; }
    internal sealed class ECase : Ex { public Ex Operand; public List<(Ex When, Ex Then)> Whens = new List<(Ex, Ex)>(); public Ex Else; }
    internal sealed class ESysdate : Ex { }
    internal sealed class EStar : Ex { public string Qual; }

    // ---- queries ----
    internal abstract class Query { public List<OrderItem> OrderBy; public Tok At; }
    internal sealed class QBlock : Query
    {
        public bool Distinct; public List<SelItem> Items = new List<SelItem>(); public List<EId> Into;
        public List<FromItem> From = new List<FromItem>(); public Ex Where; public List<Ex> GroupBy; public Ex Having;
    }
    internal sealed class QSet : Query { public Query L, R; public string Op; }
    internal sealed class SelItem { public Ex E; public string Alias; }
    internal sealed class FromItem { public string Table; public Query Sub; public string Alias; public string Join; public Ex On; public Tok At; }
    internal sealed class OrderItem { public Ex E; public bool Desc; public int Nulls; }

    // ---- statements ----
    internal abstract class St { public Tok At; }
    internal sealed class SSelect : St { public Query Q; }
    internal sealed class SInsert : St { public string Table; public Tok TableTok; public List<(string Name, Tok At)> Cols; public List<Ex> Values; public Query Q; }
    internal sealed class SUpdate : St { public string Table; public Tok TableTok; public string Alias; public List<(EId Target, Ex Value)> Sets = new List<(EId, Ex)>(); public Ex Where; }
    internal sealed class SDelete : St { public string Table; public Tok TableTok; public string Alias; public Ex Where; }
    internal sealed class ColDef { public string Name; public string Type; public int A = -1, B = -1; public bool CharSem, NotNull, Pk, Unique; public Ex Default; }
    internal sealed class SCreateTable : St { public string Name; public List<ColDef> Cols = new List<ColDef>(); public List<(string Kind, List<string> Cols)> Keys = new List<(string, List<string>)>(); }
    internal sealed class SCreateIndex : St { public string Name, Table; public bool Unique; public List<(string Col, bool Desc)> Cols = new List<(string, bool)>(); }
    internal sealed class SDrop : St { public string Kind, Name; }
    internal sealed class SAlterAdd : St { public string Table; public List<ColDef> Cols = new List<ColDef>(); }
    internal sealed class SNoop : St { }
    internal sealed class STrx : St { public bool Commit; }

    // ---- PL/SQL ----
    internal sealed class VarDecl { public string Name; public string Type; public int A = -1, B = -1; public Ex Init; public Tok At; }
    internal sealed class PBlock : St { public List<VarDecl> Decls = new List<VarDecl>(); public List<St> Body = new List<St>(); public List<(List<string> Names, List<St> Body)> Handlers = new List<(List<string>, List<St>)>(); }
    internal sealed class PIf : St { public List<(Ex Cond, List<St> Body)> Branches = new List<(Ex, List<St>)>(); public List<St> Else; }
    internal sealed class PAssign : St { public string Var; public Ex E; }
    internal sealed class PNull : St { }
    internal sealed class PRaise : St { public string Name; }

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
        static readonly HashSet<string> NotAlias = new HashSet<string>("INNER LEFT RIGHT FULL JOIN CROSS NATURAL OUTER RETURNING FETCH OFFSET".Split(' '));

        readonly List<Tok> t; int i; readonly bool pl;
        public readonly List<EBind> Binds = new List<EBind>();

        Parser(List<Tok> toks, bool plsql) { t = toks; pl = plsql; }

        // Parses a whole command text: one SQL statement, or one anonymous PL/SQL block.
        public static St Parse(string text, out bool plsql, out List<EBind> binds)
        {
            var toks = Lexer.Lex(text);
            plsql = toks[0].Is("BEGIN") || toks[0].Is("DECLARE");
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
            if (c.K == TK.QIdent || (c.K == TK.Ident && !Reserved.Contains(c.S))) { i++; return c.S; }
            throw E(code, text, c);
        }
        string Alias()
        {
            var c = Peek();
            if (c.K == TK.QIdent) { i++; return c.S; }
            if (c.K == TK.Ident && !Reserved.Contains(c.S) && !NotAlias.Contains(c.S) && !(pl && (c.S == "END" || c.S == "EXCEPTION"))) { i++; return c.S; }
            return null;
        }
        string TableName(out Tok at)
        {
            at = Peek();
            string n = Name(903, "invalid table name");
            if (EatOp(".")) n = Name(903, "invalid table name");   // schema.table: the schema is ignored
            return n;
        }

        // ---------------- statements ----------------
        St Statement()
        {
            var c = Peek();
            if (c.Is("SELECT") || c.Is("WITH") || c.IsOp("(")) return new SSelect { At = c, Q = QueryExpr() };
            if (c.Is("INSERT")) return Insert();
            if (c.Is("UPDATE")) return Update();
            if (c.Is("DELETE")) return Delete();
            if (c.Is("CREATE")) return Create();
            if (c.Is("DROP")) return Drop();
            if (c.Is("ALTER")) return Alter();
            if (c.Is("COMMENT")) { while (Cur.K != TK.End && !Cur.IsOp(";")) i++; return new SNoop { At = c }; }
            if (c.Is("COMMIT") || c.Is("ROLLBACK")) { i++; Eat("WORK"); return new STrx { At = c, Commit = c.S == "COMMIT" }; }
            throw E(900, "invalid SQL statement", c);
        }

        St Insert()
        {
            var at = Next();
            Need("INTO", 925, "missing INTO keyword");
            var s = new SInsert { At = at, Table = TableName(out var tt), TableTok = tt };
            Alias();
            if (IsOp("(") && !(IsAt(1, "SELECT") || IsAt(1, "WITH")))
            {
                i++; s.Cols = new List<(string, Tok)>();
                do { var ct = Peek(); string n = Name(904, "invalid identifier"); if (EatOp(".")) n = Name(904, "invalid identifier"); s.Cols.Add((n, ct)); }
                while (EatOp(","));
                NeedOp(")", 907, "missing right parenthesis");
            }
            if (Eat("VALUES"))
            {
                NeedOp("(", 906, "missing left parenthesis");
                s.Values = new List<Ex>();
                do s.Values.Add(Expr()); while (EatOp(","));
                if (!EatOp(")")) throw E(917, "missing comma", Peek());
            }
            else if (Is("SELECT") || Is("WITH") || IsOp("(")) s.Q = QueryExpr();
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
            if (Eat("GLOBAL")) Need("TEMPORARY", 901, "invalid CREATE command");
            bool unique = Eat("UNIQUE");
            if (Eat("INDEX"))
            {
                var ix = new SCreateIndex { At = at, Unique = unique, Name = TableName(out _) };
                Need("ON", 969, "missing ON keyword");
                ix.Table = TableName(out _);
                NeedOp("(", 906, "missing left parenthesis");
                do { string c = Name(904, "invalid identifier"); bool d = Eat("DESC"); if (!d) Eat("ASC"); ix.Cols.Add((c, d)); } while (EatOp(","));
                NeedOp(")", 907, "missing right parenthesis");
                SkipOptions();
                return ix;
            }
            if (unique || !Eat("TABLE")) throw E(901, "invalid CREATE command", Peek());
            var s = new SCreateTable { At = at, Name = TableName(out _) };
            NeedOp("(", 906, "missing left parenthesis");
            do
            {
                if (Eat("CONSTRAINT")) Name(904, "invalid identifier");
                if (Is("PRIMARY") || Is("UNIQUE"))
                {
                    string kind = Next().S; if (kind == "PRIMARY") Need("KEY", 905, "missing keyword");
                    s.Keys.Add((kind, ColList()));
                }
                else if (Eat("FOREIGN")) { Need("KEY", 905, "missing keyword"); ColList(); Need("REFERENCES", 905, "missing keyword"); TableName(out _); if (IsOp("(")) ColList(); SkipConstraintTail(); }
                else if (Eat("CHECK")) SkipParens();
                else s.Cols.Add(Column());
            } while (EatOp(","));
            NeedOp(")", 907, "missing right parenthesis");
            SkipOptions();
            return s;
        }

        St Alter()
        {
            var at = Next();
            Need("TABLE", 940, "invalid ALTER command");
            var s = new SAlterAdd { At = at, Table = TableName(out _) };
            if (!Eat("ADD")) throw E(1735, "invalid ALTER TABLE option", Peek());
            if (EatOp("(")) { do s.Cols.Add(Column()); while (EatOp(",")); NeedOp(")", 907, "missing right parenthesis"); }
            else s.Cols.Add(Column());
            return s;
        }

        St Drop()
        {
            var at = Next();
            var s = new SDrop { At = at };
            if (Eat("TABLE")) s.Kind = "TABLE"; else if (Eat("INDEX")) s.Kind = "INDEX"; else throw E(950, "invalid DROP option", Peek());
            s.Name = TableName(out _);
            if (Eat("CASCADE")) Need("CONSTRAINTS", 905, "missing keyword");
            Eat("PURGE");
            return s;
        }

        List<string> ColList()
        {
            NeedOp("(", 906, "missing left parenthesis");
            var l = new List<string>();
            do l.Add(Name(904, "invalid identifier")); while (EatOp(","));
            NeedOp(")", 907, "missing right parenthesis");
            return l;
        }
        void SkipParens() { NeedOp("(", 906, "missing left parenthesis"); int d = 1; while (d > 0) { var c = Next(); if (c.K == TK.End) throw E(907, "missing right parenthesis", c); if (c.IsOp("(")) d++; else if (c.IsOp(")")) d--; } }
        void SkipOptions() { while (Cur.K != TK.End && !Cur.IsOp(";")) { if (Cur.IsOp("(")) SkipParens(); else i++; } }
        void SkipConstraintTail() { while (Is("ON") || Is("DELETE") || Is("CASCADE") || Is("ENABLE") || Is("DISABLE") || Is("DEFERRABLE") || Is("INITIALLY") || Is("DEFERRED") || Is("IMMEDIATE") || Is("SET") || Is("NULL")) i++; }

        ColDef Column()
        {
            var cd = new ColDef { Name = Name(904, "invalid identifier") };
            var tt = Peek();
            if (tt.K != TK.Ident) throw E(902, "invalid datatype", tt);
            i++; cd.Type = tt.S;
            if (cd.Type == "DOUBLE") { Eat("PRECISION"); cd.Type = "FLOAT"; }
            if (cd.Type == "LONG" && Eat("RAW")) cd.Type = "BLOB";
            if (EatOp("("))
            {
                var n = Next(); if (n.K != TK.Num) throw E(910, "specified length too long for its datatype", n);
                cd.A = int.Parse(n.S);
                if (Eat("CHAR")) cd.CharSem = true; else Eat("BYTE");
                if (EatOp(",")) { bool neg = EatOp("-"); var m = Next(); if (m.K != TK.Num) throw E(907, "missing right parenthesis", m); cd.B = int.Parse(m.S) * (neg ? -1 : 1); }
                NeedOp(")", 907, "missing right parenthesis");
            }
            if (cd.Type == "TIMESTAMP" && Eat("WITH")) { Eat("LOCAL"); Need("TIME", 905, "missing keyword"); Need("ZONE", 905, "missing keyword"); }
            while (true)
            {
                if (Eat("DEFAULT")) cd.Default = Expr();
                else if (Eat("CONSTRAINT")) Name(904, "invalid identifier");
                else if (Eat("NOT")) { Need("NULL", 908, "missing NULL keyword"); cd.NotNull = true; }
                else if (Eat("NULL")) { }
                else if (Eat("PRIMARY")) { Need("KEY", 905, "missing keyword"); cd.Pk = true; }
                else if (Eat("UNIQUE")) cd.Unique = true;
                else if (Eat("CHECK")) SkipParens();
                else if (Eat("REFERENCES")) { TableName(out _); if (IsOp("(")) ColList(); SkipConstraintTail(); }
                else if (Eat("ENABLE") || Eat("DISABLE")) { }
                else break;
            }
            return cd;
        }

        // ---------------- queries ----------------
        Query QueryExpr()
        {
            var q = QueryTerm();
            while (Is("UNION") || Is("MINUS") || Is("INTERSECT"))
            {
                var op = Next().S;
                if (op == "UNION" && Eat("ALL")) op = "UNION ALL";
                q = new QSet { At = q.At, L = q, Op = op, R = QueryTerm() };
            }
            if (Is("ORDER")) q.OrderBy = OrderBy();
            return q;
        }

        Query QueryTerm()
        {
            if (IsOp("("))
            {
                i++;
                var q = QueryExpr();
                NeedOp(")", 907, "missing right parenthesis");
                return q;
            }
            if (!Is("SELECT")) throw E(928, "missing SELECT keyword", Peek());
            return Block0();
        }

        QBlock Block0()
        {
            var q = new QBlock { At = Next() };
            if (Eat("DISTINCT") || Eat("UNIQUE")) q.Distinct = true; else Eat("ALL");
            do
            {
                var c = Peek();
                if (c.IsOp("*")) { i++; q.Items.Add(new SelItem { E = new EStar { At = c } }); continue; }
                if ((c.K == TK.Ident || c.K == TK.QIdent) && t[i + 1].IsOp(".") && t[i + 2].IsOp("*"))
                { i += 3; q.Items.Add(new SelItem { E = new EStar { At = c, Qual = c.S } }); continue; }
                var it = new SelItem { E = Expr() };
                if (Eat("AS")) { var a = Peek(); if (a.K == TK.Ident || a.K == TK.QIdent) { i++; it.Alias = a.S; } else throw E(923, "FROM keyword not found where expected", a); }
                else it.Alias = Alias();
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
            for (int k = 0; k < 2; k++)
            {
                if (Is("GROUP") && q.GroupBy == null) { i++; Need("BY", 924, "missing BY keyword"); q.GroupBy = new List<Ex>(); do q.GroupBy.Add(Expr()); while (EatOp(",")); }
                if (Is("HAVING") && q.Having == null) { i++; q.Having = Cond(); }
            }
            return q;
        }

        void FromList(List<FromItem> l)
        {
            l.Add(FromOne(null));
            while (true)
            {
                if (EatOp(",")) { l.Add(FromOne(null)); continue; }
                string j = null;
                if (Is("JOIN") || Is("INNER")) { Eat("INNER"); j = "INNER"; }
                else if (Is("LEFT") || Is("RIGHT") || Is("FULL")) { j = Next().S; Eat("OUTER"); }
                else if (Is("CROSS")) { i++; j = "CROSS"; }
                if (j == null) return;
                Need("JOIN", 905, "missing keyword");
                var f = FromOne(j);
                if (j != "CROSS") { Need("ON", 969, "missing ON keyword"); f.On = Cond(); }
                l.Add(f);
            }
        }

        FromItem FromOne(string join)
        {
            var f = new FromItem { At = Peek(), Join = join };
            if (EatOp("(")) { f.Sub = QueryExpr(); NeedOp(")", 907, "missing right parenthesis"); }
            else f.Table = TableName(out _);
            f.Alias = Alias();
            return f;
        }

        List<OrderItem> OrderBy()
        {
            Need("ORDER", 933, "SQL command not properly ended"); Need("BY", 924, "missing BY keyword");
            var l = new List<OrderItem>();
            do
            {
                var o = new OrderItem { E = Expr() };
                if (Eat("DESC")) o.Desc = true; else Eat("ASC");
                if (Eat("NULLS")) { if (Eat("FIRST")) o.Nulls = 1; else { Need("LAST", 905, "missing keyword"); o.Nulls = 2; } }
                l.Add(o);
            } while (EatOp(","));
            return l;
        }

        // ---------------- expressions ----------------
        Ex Cond() => Or();
        public Ex Expr() => Or();

        Ex Or() { var l = And(); while (Is("OR")) { var at = Next(); l = new EBin { At = at, Op = "OR", L = l, R = And() }; } return l; }
        Ex And() { var l = Not(); while (Is("AND")) { var at = Next(); l = new EBin { At = at, Op = "AND", L = l, R = Not() }; } return l; }
        Ex Not() { if (Is("NOT")) { var at = Next(); return new EUn { At = at, Op = "NOT", A = Not() }; } return Cmp(); }

        Ex Cmp()
        {
            var l = Add();
            var c = Peek();
            if (c.K == TK.Op && (c.S == "=" || c.S == "<>" || c.S == "!=" || c.S == "^=" || c.S == "~=" || c.S == "<" || c.S == ">" || c.S == "<=" || c.S == ">="))
            {
                i++;
                string op = c.S == "!=" || c.S == "^=" || c.S == "~=" ? "<>" : c.S;
                return new EBin { At = c, Op = op, L = l, R = Add() };
            }
            if (c.Is("IS")) { i++; bool n = Eat("NOT"); Need("NULL", 908, "missing NULL keyword"); return new EIsNull { At = c, A = l, Not = n }; }
            bool not = false;
            if (c.Is("NOT") && (IsAt(1, "LIKE") || IsAt(1, "IN") || IsAt(1, "BETWEEN"))) { i++; not = true; c = Peek(); }
            if (c.Is("LIKE"))
            {
                i++; var e = new ELike { At = c, A = l, Not = not, P = Add() };
                if (Eat("ESCAPE")) e.Esc = Add();
                return e;
            }
            if (c.Is("IN"))
            {
                i++; NeedOp("(", 906, "missing left parenthesis");
                var e = new EIn { At = c, A = l, Not = not };
                if (Is("SELECT") || Is("WITH")) e.Q = QueryExpr();
                else { e.List = new List<Ex>(); do e.List.Add(Expr()); while (EatOp(",")); }
                NeedOp(")", 907, "missing right parenthesis");
                return e;
            }
            if (c.Is("BETWEEN"))
            {
                i++; var lo = Add(); Need("AND", 905, "missing keyword");
                return new EBetween { At = c, A = l, Lo = lo, Hi = Add(), Not = not };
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
            var l = Unary();
            while (IsOp("*") || IsOp("/")) { var at = Next(); l = new EBin { At = at, Op = at.S, L = l, R = Unary() }; }
            return l;
        }
        Ex Unary()
        {
            if (IsOp("-") || IsOp("+")) { var at = Next(); return new EUn { At = at, Op = at.S, A = Unary() }; }
            return Primary();
        }

        Ex Primary()
        {
            var c = Peek();
            switch (c.K)
            {
                case TK.Num: i++; return new ELit { At = c, Num = c.S };
                case TK.Str: i++; return c.S.Length == 0 ? new ELit { At = c, IsNull = true } : new ELit { At = c, Str = c.S };
                case TK.Bind: i++; var b = new EBind { At = c, Name = c.S, Occ = Binds.Count }; Binds.Add(b); return b;
                case TK.Op:
                    if (c.S == "(")
                    {
                        i++;
                        if (Is("SELECT") || Is("WITH")) { var q = QueryExpr(); NeedOp(")", 907, "missing right parenthesis"); return new ESub { At = c, Q = q }; }
                        var e = Expr();
                        NeedOp(")", 907, "missing right parenthesis");
                        return e;
                    }
                    break;
                case TK.Ident:
                case TK.QIdent:
                    if (c.K == TK.Ident)
                    {
                        if (c.S == "NULL") { i++; return new ELit { At = c, IsNull = true }; }
                        if (c.S == "SYSDATE" || c.S == "CURRENT_DATE" || c.S == "SYSTIMESTAMP") { i++; return new ESysdate { At = c }; }
                        if ((c.S == "DATE" || c.S == "TIMESTAMP") && t[i + 1].K == TK.Str) { i += 2; return new ELit { At = c, Str = t[i - 1].S, IsDate = true }; }
                        if (c.S == "EXISTS")
                        {
                            i++; NeedOp("(", 906, "missing left parenthesis");
                            var q = QueryExpr(); NeedOp(")", 907, "missing right parenthesis");
                            return new EExists { At = c, Q = q };
                        }
                        if (c.S == "CASE") return Case();
                        if (Reserved.Contains(c.S)) break;
                    }
                    i++;
                    var id = new EId { At = c }; id.Parts.Add(c.S);
                    while (IsOp(".") && (t[i + 1].K == TK.Ident || t[i + 1].K == TK.QIdent)) { i++; id.Parts.Add(Next().S); }
                    if (IsOp("("))
                    {
                        i++;
                        var f = new EFn { At = c, Name = string.Join(".", id.Parts) };
                        if (IsOp("*")) { i++; f.Star = true; }
                        else if (!IsOp(")"))
                        {
                            if (Eat("DISTINCT")) f.Distinct = true; else Eat("ALL");
                            do f.Args.Add(Expr()); while (EatOp(","));
                        }
                        NeedOp(")", 907, "missing right parenthesis");
                        return f;
                    }
                    return id;
            }
            throw E(936, "missing expression", c);
        }

        Ex Case()
        {
            var e = new ECase { At = Next() };
            if (!Is("WHEN")) e.Operand = Expr();
            while (Eat("WHEN")) { var w = Expr(); Need("THEN", 905, "missing keyword"); e.Whens.Add((w, Expr())); }
            if (e.Whens.Count == 0) throw E(905, "missing keyword", Peek());
            if (Eat("ELSE")) e.Else = Expr();
            Need("END", 905, "missing keyword");
            return e;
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
                while (Cur.Is("WHEN"))
                {
                    i++;
                    var names = new List<string>();
                    do { if (Cur.K != TK.Ident) Pls(Cur, "others <an identifier>"); names.Add(Cur.S); i++; } while (Cur.Is("OR") && ++i > 0);
                    if (!Cur.Is("THEN")) Pls(Cur, "then or");
                    i++;
                    b.Handlers.Add((names, Stmts()));
                }
                if (b.Handlers.Count == 0) Pls(Cur, "when");
            }
            if (!Cur.Is("END")) Pls(Cur, "end exception");
            i++;
            if (Cur.K == TK.Ident && !Cur.IsOp(";")) i++;   // END label
            if (!Cur.IsOp(";")) Pls(Cur, ";");
            i++;
            return b;
        }

        VarDecl Decl()
        {
            var d = new VarDecl { At = Cur };
            if (Cur.K != TK.Ident) Pls(Cur, "begin function pragma procedure subtype type <an identifier>");
            d.Name = Cur.S; i++;
            if (Cur.Is("CONSTANT")) i++;
            if (Cur.K != TK.Ident) Pls(Cur, "<a type name>");
            d.Type = Cur.S; i++;
            if (Cur.IsOp("("))
            {
                i++; if (Cur.K != TK.Num) Pls(Cur, "<an integer>");
                d.A = int.Parse(Cur.S); i++;
                if (Cur.Is("CHAR") || Cur.Is("BYTE")) i++;
                if (Cur.IsOp(",")) { i++; if (Cur.K != TK.Num) Pls(Cur, "<an integer>"); d.B = int.Parse(Cur.S); i++; }
                if (!Cur.IsOp(")")) Pls(Cur, ")");
                i++;
            }
            if (Cur.Is("NOT")) { i++; if (!Cur.Is("NULL")) Pls(Cur, "null"); i++; }
            if (Cur.IsOp(":=") || Cur.Is("DEFAULT")) { i++; d.Init = PlExpr(); }
            if (!Cur.IsOp(";")) Pls(Cur, ":= . ( @ % ; not null range default character");
            i++;
            return d;
        }

        static readonly HashSet<string> StmtEnd = new HashSet<string> { "END", "EXCEPTION", "ELSIF", "ELSE", "WHEN" };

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
                var cond = PlExpr();
                if (!Cur.Is("THEN")) Pls(Cur, "then and or");
                i++;
                s.Branches.Add((cond, Stmts()));
                while (Cur.Is("ELSIF"))
                {
                    i++; var c2 = PlExpr();
                    if (!Cur.Is("THEN")) Pls(Cur, "then and or");
                    i++; s.Branches.Add((c2, Stmts()));
                }
                if (Cur.Is("ELSE")) { i++; s.Else = Stmts(); }
                if (!Cur.Is("END")) Pls(Cur, "end elsif else");
                i++;
                if (!Cur.Is("IF")) Pls(Cur, "if");
                i++;
                if (!Cur.IsOp(";")) Pls(Cur, ";");
                i++;
                return s;
            }
            if (c.Is("NULL")) { i++; if (!Cur.IsOp(";")) Pls(Cur, ";"); i++; return new PNull { At = c }; }
            if (c.Is("COMMIT") || c.Is("ROLLBACK"))
            {
                i++; if (Cur.Is("WORK")) i++;
                if (!Cur.IsOp(";")) Pls(Cur, ";");
                i++; return new STrx { At = c, Commit = c.S == "COMMIT" };
            }
            if (c.Is("RAISE")) { i++; string n = null; if (Cur.K == TK.Ident) { n = Cur.S; i++; } if (!Cur.IsOp(";")) Pls(Cur, ";"); i++; return new PRaise { At = c, Name = n }; }
            if (c.Is("SELECT") || c.Is("INSERT") || c.Is("UPDATE") || c.Is("DELETE") || c.Is("WITH"))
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
