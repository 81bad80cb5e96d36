// Stand-in for Oracle.ManagedDataAccess (ODP.NET): Oracle value conversions and the ORA_* SQL functions registered on SQLite.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    // Values on SQLite: NUMBER as INTEGER/REAL, character types as TEXT, DATE as TEXT in the session date format
    // NLS_DATE_FORMAT = 'YYYY/MM/DD HH24:MI:SS' (so implicit DATE<->VARCHAR2 conversion is the identity and text order is date order).
    internal static class OraConv
    {
        /// <summary>
        /// The session date format is a constant here; with Oracle, NLS_DATE_FORMAT is a
        /// per-session setting that client settings and ALTER SESSION can change.
        /// </summary>
        public const string Nls = "YYYY/MM/DD HH24:MI:SS";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex CanonRx = new Regex(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}$", RegexOptions.Compiled);

        public static bool IsNull(object o) => o == null || o is DBNull;
        public static bool IsCanon(object o) => o is string s && CanonRx.IsMatch(s);
        public static string Canon(DateTime d) => d.ToString("yyyy'/'MM'/'dd HH':'mm':'ss", Inv);
        public static DateTime FromCanon(string s) => DateTime.ParseExact(s, "yyyy'/'MM'/'dd HH':'mm':'ss", Inv);

        public static decimal Num(object o)
        {
            switch (o)
            {
                case long l: return l;
                case int i: return i;
                case double d:
                    // Numbers beyond decimal's range of about 7.9e28 give ORA-01426 here, while
                    // Oracle NUMBER reaches about 1e126.
                    try { return (decimal)d; } catch (OverflowException) { throw new OraErr(1426, "numeric overflow"); }
                case decimal m: return m;
                case string s:
                    var t = s.Trim();
                    if (t.Length > 0 && (char.IsDigit(t[0]) || "+-.".IndexOf(t[0]) >= 0) &&
                        decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Inv, out var r)) return r;
                    throw new OraErr(1722, "invalid number");
            }
            throw new OraErr(1722, "invalid number");
        }

        public static object NumOut(decimal d)
        {
            // Non-integers are kept as double, so digits beyond about 15 significant ones are
            // lost; Oracle NUMBER holds up to 38 digits exactly.
            if (d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue) return (long)d;
            return (double)d;
        }

        public static string NumText(decimal d)
        {
            var s = d.ToString(Inv);
            if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
            if (s.StartsWith("0.")) s = s.Substring(1); else if (s.StartsWith("-0.")) s = "-" + s.Substring(2);
            return s == "-0" ? "0" : s;
        }

        public static string Chr(object o) => o switch
        {
            null => null, DBNull => null, string s => s, long or int or double or decimal => NumText(Num(o)), _ => Convert.ToString(o, Inv)
        };

        public static object Null(string s) => string.IsNullOrEmpty(s) ? null : s;

        // ---- date format models (the elements of the session format and DD/MM/YYYY) ----
        static readonly string[] Elems = { "HH24", "YYYY", "MM", "MI", "SS", "DD" };

        static List<(string El, string Lit)> Model(string fmt)
        {
            var l = new List<(string, string)>();
            int i = 0; string u = fmt.ToUpperInvariant();
            while (i < u.Length)
            {
                char c = u[i];
                if (!char.IsLetterOrDigit(c)) { l.Add((null, c.ToString())); i++; continue; }
                var el = Elems.FirstOrDefault(x => string.CompareOrdinal(u, i, x, 0, x.Length) == 0);
                if (el == null) throw new OraErr(1821, "date format not recognized");
                l.Add((el, null)); i += el.Length;
            }
            return l;
        }

        public static DateTime ParseDate(string s, string fmt)
        {
            var now = DateTime.Now;
            int? year = null, month = null, day = null; int hour = 0, min = 0, sec = 0;
            int p = 0;
            foreach (var (el, lit) in Model(fmt))
            {
                while (p < s.Length && s[p] == ' ' && (el != null || lit != " ")) p++;
                if (p >= s.Length) break;
                if (el == null)
                {
                    if (char.IsLetter(s[p])) throw new OraErr(1861, "literal does not match format string");
                    while (p < s.Length && !char.IsLetterOrDigit(s[p])) p++;
                    continue;
                }
                int width = el == "YYYY" ? 4 : 2;
                int st = p; while (p < s.Length && p - st < width && char.IsDigit(s[p])) p++;
                if (p == st) throw new OraErr(1858, "a non-numeric character was found where a numeric was expected");
                int v = int.Parse(s.Substring(st, p - st), Inv);
                switch (el)
                {
                    case "YYYY": year = v; break;
                    case "MM": month = v; break;
                    case "DD": day = v; break;
                    case "HH24": hour = v; break;
                    case "MI": min = v; break;
                    case "SS": sec = v; break;
                }
            }
            while (p < s.Length && s[p] == ' ') p++;
            if (p < s.Length) throw new OraErr(1830, "date format picture ends before converting entire input string");
            int y = year ?? now.Year, mo = month ?? now.Month, d = day ?? 1;
            if (y < 1 || y > 9999) throw new OraErr(1841, "(full) year must be between -4713 and +9999, and not be 0");
            if (mo < 1 || mo > 12) throw new OraErr(1843, "not a valid month");
            if (d < 1 || d > 31) throw new OraErr(1847, "day of month must be between 1 and last day of month");
            if (d > DateTime.DaysInMonth(y, mo)) throw new OraErr(1839, "date not valid for month specified");
            if (hour > 23) throw new OraErr(1850, "hour must be between 0 and 23");
            if (min > 59) throw new OraErr(1851, "minutes must be between 0 and 59");
            if (sec > 59) throw new OraErr(1852, "seconds must be between 0 and 59");
            return new DateTime(y, mo, d, hour, min, sec);
        }

        // ---- assignment of a value to a column or PL/SQL variable of a given type ----
        public static object Assign(object v, ColInfo c, string user, bool plsql = false)
        {
            if (IsNull(v)) return null;
            switch (c.Kind)
            {
                case "N":
                    {
                        decimal d;
                        // A string in the session date pattern gives ORA-00932 even when it is
                        // character data; Oracle reports ORA-01722 for such a non-numeric string.
                        if (IsCanon(v)) throw new OraErr(932, "inconsistent datatypes: expected NUMBER got DATE");
                        try { d = Num(v); } catch (OraErr) when (plsql) { throw new OraErr(6502, "PL/SQL: numeric or value error: character to number conversion error"); }
                        if (c.Scale >= 0) d = Math.Round(d, Math.Min(c.Scale, 28), MidpointRounding.AwayFromZero);
                        if (c.Prec > 0)
                        {
                            decimal lim = 1; for (int k = 0; k < c.Prec - Math.Max(c.Scale, 0); k++) lim *= 10;
                            if (Math.Abs(d) >= lim) throw plsql ? new OraErr(6502, "PL/SQL: numeric or value error: number precision too large") : new OraErr(1438, "value larger than specified precision allowed for this column");
                        }
                        return NumOut(d);
                    }
                case "C":
                    {
                        string s = Chr(v);
                        if (s.Length == 0) return null;
                        int len = c.CharSem ? s.Length : Encoding.UTF8.GetByteCount(s);
                        if (c.Len > 0 && len > c.Len)
                            throw plsql ? new OraErr(6502, "PL/SQL: numeric or value error: character string buffer too small")
                                        : new OraErr(12899, $"value too large for column \"{user}\".\"{c.Table?.ToUpperInvariant()}\".\"{c.Name.ToUpperInvariant()}\" (actual: {len}, maximum: {c.Len})");
                        return s;
                    }
                case "L": return Null(Chr(v));
                case "D":
                    if (v is long || v is double) throw new OraErr(932, "inconsistent datatypes: expected DATE got NUMBER");
                    if (IsCanon(v)) return v;
                    return Canon(ParseDate((string)v, Nls));
            }
            return v;
        }

        // ---- the SQL functions ----
        static readonly ConcurrentDictionary<string, ColInfo> Descs = new ConcurrentDictionary<string, ColInfo>();

        static ColInfo Desc(string d) => Descs.GetOrAdd(d, x =>
        {
            var p = x.Split(';');
            return new ColInfo { Kind = p[0], Len = int.Parse(p[1]), Prec = int.Parse(p[2]), Scale = int.Parse(p[3]), CharSem = p[4] == "1", Table = p[5], Name = p[6] };
        });

        static int Int(object o) => (int)decimal.Truncate(Num(o));
        static object O(object o) => o is DBNull ? null : o;

        static bool IsDateArg(object v, char hint) => hint == 'D' || (hint == 'U' && IsCanon(v));

        public static object Arith(string op, object l, object r, string h)
        {
            if (IsNull(l) || IsNull(r)) return null;
            bool ld = IsDateArg(l, h[0]), rd = IsDateArg(r, h[1]);
            if (ld && rd && op == "-") return NumOut((decimal)(FromCanon((string)l) - FromCanon((string)r)).TotalSeconds / 86400m);
            if (ld && !rd && (op == "+" || op == "-")) return Canon(FromCanon((string)l).AddSeconds(Math.Round((double)Num(r) * 86400 * (op == "-" ? -1 : 1))));
            if (!ld && rd && op == "+") return Canon(FromCanon((string)r).AddSeconds(Math.Round((double)Num(l) * 86400)));
            if (ld || rd) throw new OraErr(932, "inconsistent datatypes: expected NUMBER got DATE");
            decimal a = Num(l), b = Num(r);
            try
            {
                switch (op)
                {
                    case "+": return NumOut(a + b);
                    case "-": return NumOut(a - b);
                    case "*": return NumOut(a * b);
                    default: if (b == 0) throw new OraErr(1476, "divisor is equal to zero"); return NumOut(a / b);
                }
            }
            catch (OverflowException) { throw new OraErr(1426, "numeric overflow"); }
        }

        public static void Register(SqliteConnection cn, string user)
        {
            // SYSDATE is read from this process's local clock; Oracle's SYSDATE comes from the
            // database server's operating system clock.
            cn.CreateFunction("ORA_SYSDATE", () => Canon(DateTime.Now), false);
            cn.CreateFunction<object, object>("ORA_TO_NUMBER", v => IsNull(v) ? null : NumOut(Num(v)), true);
            cn.CreateFunction<object, object, object>("ORA_TO_DATE", (v, f) =>
            {
                if (IsNull(v)) return null;
                if (v is long || v is double) throw new OraErr(932, "inconsistent datatypes: expected DATE got NUMBER");
                if (IsNull(f) && IsCanon(v)) return v;
                return Canon(ParseDate((string)v, O(f) as string ?? Nls));
            }, true);
            cn.CreateFunction<string, object, object, string, object>("ORA_ARITH", (op, l, r, h) => Arith(op, O(l), O(r), h), true);
            cn.CreateFunction<object, object, object>("ORA_CONCAT", (a, b) => Null((Chr(O(a)) ?? "") + (Chr(O(b)) ?? "")), true);
            cn.CreateFunction<object, object, object, object>("ORA_SUBSTR", (s0, p0, l0) =>
            {
                if (IsNull(s0) || IsNull(p0)) return null;
                string s = Chr(s0); int p = Int(p0);
                int start = p > 0 ? p - 1 : p == 0 ? 0 : s.Length + p;
                if (start < 0 || start >= s.Length) return null;
                int len = s.Length - start;
                if (!IsNull(l0)) { int l = Int(l0); if (l < 1) return null; len = Math.Min(len, l); }
                return Null(s.Substring(start, len));
            }, true);
            cn.CreateFunction<object, object, object, object>("ORA_REPLACE", (s0, a0, b0) =>
            {
                if (IsNull(s0)) return null;
                string s = Chr(s0), a = Chr(O(a0)), b = Chr(O(b0)) ?? "";
                return Null(string.IsNullOrEmpty(a) ? s : s.Replace(a, b, StringComparison.Ordinal));
            }, true);
            cn.CreateFunction<object, object>("ORA_UPPER", v => IsNull(v) ? null : Chr(v).ToUpperInvariant(), true);
            cn.CreateFunction<object, object, object>("ORA_ROUND", (v, n) =>
            {
                if (IsNull(v)) return null;
                int k = IsNull(n) ? 0 : Int(n); decimal x = Num(v);
                if (k >= 0) return NumOut(Math.Round(x, Math.Min(k, 28), MidpointRounding.AwayFromZero));
                decimal f = (decimal)Math.Pow(10, -k); return NumOut(Math.Round(x / f, MidpointRounding.AwayFromZero) * f);
            }, true);
            cn.CreateFunction<object, object, object>("ORA_STRING_TO_RAW", (s, cs) =>
            {
                if (IsNull(s)) return null;
                // The character-set argument is ignored and the text is always encoded as UTF-8;
                // Oracle's UTL_I18N.STRING_TO_RAW converts to the character set it is given.
                var bytes = Encoding.UTF8.GetBytes(Chr(s));
                if (bytes.Length > 2000) throw new OraErr(6502, "PL/SQL: numeric or value error: raw variable length too long");
                return Convert.ToHexString(bytes);
            }, true);
            cn.CreateFunction<object, object, object>("ORA_SCALAR", (chk, v) =>
            {
                if (!IsNull(chk)) throw new OraErr(1427, "single-row subquery returns more than one row");
                return O(v);
            }, false);
            cn.CreateFunction<object, string, object>("ORA_ASSIGN", (v, d) => Assign(O(v), Desc(d), user), true);
        }
    }
}
