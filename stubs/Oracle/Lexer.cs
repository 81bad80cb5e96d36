// Stand-in for Oracle.ManagedDataAccess (ODP.NET): tokenizer for Oracle SQL and PL/SQL text.
using System.Text;

namespace Oracle.ManagedDataAccess.Client
{
    internal enum TK { Ident, Str, Num, Bind, Op, Bad, End }

    internal sealed class Tok
    {
        public TK K;
        public string S;     // identifiers: upper case; strings: content; binds: name (upper); ops: the operator
        public int Line, Col;
        public bool Is(string kw) => K == TK.Ident && S == kw;
        public bool IsOp(string op) => K == TK.Op && S == op;
        public string Show => K switch
        {
            TK.End => "end-of-file", TK.Str => "'" + S + "'", TK.Bind => ":" + S, _ => S
        };
    }

    // An error as the server reports it: ORA-<code>: <text>. At: the token where the parser stopped (for line/column).
    internal sealed class OraErr : Exception
    {
        public readonly int Code; public readonly string Text; public Tok At; public string Prefix = "ORA";
        public OraErr(int code, string text, Tok at = null) : base($"ORA-{code:D5}: {text}") { Code = code; Text = text; At = at; }
        public string Full => $"{Prefix}-{Code:D5}: {Text}";
    }

    internal static class Lexer
    {
        /// <summary>
        /// Oracle also accepts &lt;= and != as operators, and double-quoted identifiers; in this
        /// stub &lt;= lexes as &lt; then =, and ! or a double quote becomes a Bad token.
        /// </summary>
        static readonly string[] Ops2 = { "||", "<>", ">=", ":=" };

        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0, line = 1, lineStart = 0;
            while (true)
            {
                // whitespace and comments
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '\n') { line++; lineStart = i + 1; i++; }
                    else if (char.IsWhiteSpace(c)) i++;
                    else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; }
                    else break;
                }
                var t = new Tok { Line = line, Col = i - lineStart + 1 };
                if (i >= s.Length) { t.K = TK.End; t.S = ""; r.Add(t); return r; }
                char ch = s[i];
                if (ch == '\'')
                {
                    var sb = new StringBuilder(); i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new OraErr(1756, "quoted string not properly terminated", t);
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                        if (s[i] == '\n') { line++; lineStart = i + 1; }
                        sb.Append(s[i++]);
                    }
                    t.K = TK.Str; t.S = sb.ToString();
                }
                else if (char.IsLetter(ch))
                {
                    int b = i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                    t.K = TK.Ident; t.S = s.Substring(b, i - b).ToUpperInvariant();
                }
                else if (char.IsDigit(ch))
                {
                    // Only digits are read, unlike Oracle, where 1.5 or 1E3 is a single number
                    // literal; here 1.5 gives Num, Op ".", Num.
                    int b = i; while (i < s.Length && char.IsDigit(s[i])) i++;
                    t.K = TK.Num; t.S = s.Substring(b, i - b);
                }
                else if (ch == ':' && i + 1 < s.Length && (char.IsLetterOrDigit(s[i + 1]) || s[i + 1] == '_'))
                {
                    int b = ++i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                    t.K = TK.Bind; t.S = s.Substring(b, i - b).ToUpperInvariant();
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                    if (two != null && Array.IndexOf(Ops2, two) >= 0) { t.K = TK.Op; t.S = two; i += 2; }
                    else if ("(),;.+-*/=<>".IndexOf(ch) >= 0) { t.K = TK.Op; t.S = ch.ToString(); i++; }
                    else { t.K = TK.Bad; t.S = ch.ToString(); i++; }
                }
                r.Add(t);
            }
        }
    }
}
