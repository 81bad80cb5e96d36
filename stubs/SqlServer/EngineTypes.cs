// Stand-in for SQL Server: T-SQL engine executing on SQLite (types, conversions, errors).
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    // T-SQL type kinds in ascending data type precedence (a mixed expression converts to the higher one).
    enum K { Null, Str, Bit, Int, BigInt, Dec, Float, Date, DateTime }

    // A static T-SQL type. Len: characters of a string type, -1 = MAX/unbounded. P/S: decimal precision and scale.
    readonly record struct Ty(K K, int Len = -1, byte P = 38, byte S = 10)
    {
        public static readonly Ty Null = new(K.Null), Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit),
            Float = new(K.Float), DateTime = new(K.DateTime), Str = new(K.Str);
        public static Ty Dec(int p, int s) => new(K.Dec, -1, (byte)p, (byte)s);
        public bool IsStr => K == K.Str;
        public bool IsNum => K >= K.Bit && K <= K.Float;
        public bool IsDate => K >= K.Date;
        public bool IsInt => K >= K.Bit && K <= K.BigInt;
        public string Code => K switch { K.Str => "S" + Len, K.Dec => $"D{P},{S}", _ => K.ToString() };
        public static Ty Max(Ty a, Ty b) => a.K >= b.K ? a : b;

        static readonly Dictionary<string, Ty> codes = new();
        public static Ty FromCode(string c)
        {
            lock (codes)
            {
                if (codes.TryGetValue(c, out var t)) return t;
                t = c[0] == 'S' && c != "Str" ? new Ty(K.Str, int.Parse(c[1..]))
                  : c[0] == 'D' && char.IsDigit(c[1]) ? Dec(int.Parse(c[1..c.IndexOf(',')]), int.Parse(c[(c.IndexOf(',') + 1)..]))
                  : new Ty(Enum.Parse<K>(c));
                return codes[c] = t;
            }
        }

        // A declared T-SQL type ("VARCHAR(100)", "DECIMAL(18,4)", "NVARCHAR", "DATETIME", ...). defLen: length when none is given.
        public static Ty FromDecl(string decl, int defLen = -1)
        {
            var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
            string n = m.Groups[1].Value.ToUpperInvariant(), a = m.Groups[2].Value;
            int len = a == "" ? defLen : a.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a);
            return n switch
            {
                "INT" or "INTEGER" or "SMALLINT" or "TINYINT" => Int,
                "BIGINT" => BigInt,
                "BIT" => Bit,
                "DECIMAL" or "NUMERIC" => Dec(a == "" ? 18 : int.Parse(a), m.Groups[3].Value == "" ? 0 : int.Parse(m.Groups[3].Value)),
                "MONEY" => Dec(19, 4),
                "SMALLMONEY" => Dec(10, 4),
                "FLOAT" or "REAL" => Float,
                "DATETIME" or "SMALLDATETIME" or "DATETIME2" => DateTime,
                "DATE" => new Ty(K.Date),
                "TEXT" or "NTEXT" => Str,
                _ => new Ty(K.Str, len),
            };
        }

        public Column Column(string name) => K switch
        {
            K.Null or K.Int => new Column { Name = name, Type = SqlType.Int },
            K.BigInt => new Column { Name = name, Type = SqlType.BigInt },
            K.Bit => new Column { Name = name, Type = SqlType.Bit },
            K.Dec => new Column { Name = name, Type = SqlType.Decimal, Precision = P, Scale = S },
            K.Float => new Column { Name = name, Type = SqlType.Float },
            K.Date or K.DateTime => new Column { Name = name, Type = SqlType.DateTime },
            _ => new Column { Name = name, Type = SqlType.NVarChar },
        };
    }

    // An error as SQL Server raises it.
    sealed class SqlError : Exception
    {
        public readonly int Number; public readonly byte Class;
        public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    // Conversions between SQLite storage values (null, long, double, string) of static T-SQL types.
    // Date-times are stored as text 'yyyy/MM/dd HH:mm:ss'; decimals as REAL (or INTEGER when integral).
    static class Conv
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Milliseconds are dropped when a date-time is stored, unlike SQL Server's datetime.
        /// </summary>
        public const string DtFormat = "yyyy/MM/dd HH:mm:ss";
        public static string Canon(System.DateTime d) => d.ToString(DtFormat, Inv);

        static readonly string[] DtFormats = {
            "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm", "yyyy/MM/dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
            "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss.FFF",
            "MM/dd/yyyy HH:mm:ss.FFF", "MM/dd/yyyy HH:mm", "MM/dd/yyyy", "M/d/yyyy H:mm:ss", "M/d/yyyy", "MMM d yyyy h:mmtt", "MMM d yyyy" };
        // CONVERT styles the code uses: 103 = dd/mm/yyyy, 126 = ISO 8601.
        static readonly Dictionary<int, string[]> StyleFormats = new() { [103] = new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" } };
        /// <summary>
        /// Only styles 103 and 126 get their own formats; any other style falls back to the default
        /// formats. Style 126 output has no fractional seconds.
        /// </summary>
        static readonly Dictionary<int, string> StyleOut = new() { [103] = "dd/MM/yyyy", [126] = "yyyy-MM-ddTHH:mm:ss" };

        static string TName(Ty t) => t.K switch
        {
            K.Str => "varchar", K.Int => "int", K.BigInt => "bigint", K.Bit => "bit", K.Dec => "numeric", K.Float => "float", K.Date => "date", _ => "datetime"
        };

        // CONVERT(dst, v, style) / CAST / TRY_CAST / implicit conversion. Returns the SQLite storage value.
        public static object To(object v, Ty src, Ty dst, int style = 0, bool tryOnly = false)
        {
            if (v is null or DBNull) return null;
            try
            {
                switch (dst.K)
                {
                    case K.Str:
                        var s = ToStr(v, src, style);
                        return dst.Len > 0 && s.Length > dst.Len ? s[..dst.Len] : s;
                    case K.Bit: return ToLong(v, src, dst) != 0 ? 1L : 0L;
                    case K.Int:
                    case K.BigInt:
                        var n = ToLong(v, src, dst);
                        if (dst.K == K.Int && (n < int.MinValue || n > int.MaxValue)) throw new SqlError(8115, "Arithmetic overflow error converting expression to data type int.");
                        return n;
                    case K.Dec:
                        var d = Math.Round(ToDec(v, src), dst.S, MidpointRounding.AwayFromZero);
                        if (dst.P - dst.S < 28 && Math.Abs(d) >= (decimal)Math.Pow(10, dst.P - dst.S)) throw new SqlError(8115, "Arithmetic overflow error converting " + TName(src) + " to data type numeric.");
                        // Decimals come back as double, so values beyond about 15 significant
                        // digits lose precision that SQL Server's exact numeric keeps.
                        return (double)d;
                    case K.Float: return v is string fs ? double.TryParse(fs.Trim(), NumberStyles.Float, Inv, out var f) ? f : throw new SqlError(8114, $"Error converting data type {TName(src)} to float.") : Convert.ToDouble(v, Inv);
                    case K.Date: return Canon(ToDate(v, src, style).Date);
                    case K.DateTime: return Canon(ToDate(v, src, style));
                    default: return v;
                }
            }
            catch (SqlError) when (tryOnly) { return null; }
        }

        public static string ToStr(object v, Ty src, int style = 0)
        {
            switch (v)
            {
                case string s when src.IsDate:
                    var d = ToDate(s, Ty.Str, 0);
                    if (StyleOut.TryGetValue(style, out var f)) return d.ToString(f, Inv);
                    if (src.K == K.Date) return d.ToString("yyyy-MM-dd", Inv);
                    return d.ToString("MMM ", Inv) + d.Day.ToString(Inv).PadLeft(2) + d.ToString(" yyyy ", Inv) + d.ToString("h:mmtt", Inv).PadLeft(7);
                case string s: return s;
                case long l: return src.K == K.Dec && src.S > 0 ? ((decimal)l).ToString("F" + src.S, Inv) : l.ToString(Inv);
                case double x: return src.K == K.Dec ? ((decimal)x).ToString("F" + src.S, Inv) : x.ToString(Inv);
                case byte[] b: return System.Text.Encoding.UTF8.GetString(b);
                default: return Convert.ToString(v, Inv);
            }
        }

        static long ToLong(object v, Ty src, Ty dst)
        {
            switch (v)
            {
                case long l: return l;
                case double x:
                    if (Math.Abs(x) >= 9.2e18) throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {TName(dst)}.");
                    return (long)Math.Truncate(x);
                case string s when src.IsDate: return (long)(ToDate(s, Ty.Str, 0) - new System.DateTime(1900, 1, 1)).TotalDays;
                case string s:
                    var t = s.Trim();
                    if (t == "") return 0;
                    if (dst.K == K.Bit && (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("false", StringComparison.OrdinalIgnoreCase))) return t.Length == 4 ? 1 : 0;
                    if (long.TryParse(t, NumberStyles.AllowLeadingSign, Inv, out var n)) return n;
                    throw new SqlError(245, $"Conversion failed when converting the {TName(src)} value '{s}' to data type {TName(dst)}.");
                default: return Convert.ToInt64(v, Inv);
            }
        }

        public static decimal ToDec(object v, Ty src)
        {
            switch (v)
            {
                case long l: return l;
                case double x: return (decimal)x;
                case string s:
                    if (decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d)) return d;
                    throw new SqlError(8114, $"Error converting data type {TName(src)} to numeric.");
                default: return Convert.ToDecimal(v, Inv);
            }
        }

        public static System.DateTime ToDate(object v, Ty src, int style)
        {
            if (v is long or double) return new System.DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, Inv));
            var s = ((string)v).Trim();
            if (System.DateTime.TryParseExact(s, style != 0 && StyleFormats.TryGetValue(style, out var f) ? f : DtFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var d)
                && d.Year >= 1753)
                return d;
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }

        // SQLite storage value -> the CLR value of a result column of type t.
        public static object ToClr(object v, Ty t)
        {
            if (v is null or DBNull) return null;
            return t.K switch
            {
                K.Null or K.Int => (int)(long)To(v, t, Ty.Int),
                K.BigInt => (long)To(v, t, Ty.BigInt),
                K.Bit => (long)To(v, t, Ty.Bit) != 0,
                K.Dec => Math.Round(v is string ? ToDec(v, Ty.Str) : Convert.ToDecimal(v, Inv), t.S, MidpointRounding.AwayFromZero),
                K.Float => (double)To(v, Ty.Str, Ty.Float),
                K.Date or K.DateTime => ToDate(v, Ty.Str, 0),
                _ => ToStr(v, Ty.Str),
            };
        }

        // A CLR parameter value -> its SQLite storage value.
        public static object FromClr(object v) => v switch
        {
            null or DBNull => null,
            System.DateTime d => Canon(d),
            decimal m => (double)m,
            bool b => b ? 1L : 0L,
            int or long or short or byte => Convert.ToInt64(v, Inv),
            float or double => Convert.ToDouble(v, Inv),
            _ => v.ToString(),
        };

        public static Ty TyOf(Parameter p) => p.Type switch
        {
            SqlType.Int => Ty.Int, SqlType.BigInt => Ty.BigInt, SqlType.Bit => Ty.Bit, SqlType.Float => Ty.Float,
            SqlType.DateTime => Ty.DateTime,
            SqlType.Decimal => Ty.Dec(38, p.Value is decimal m ? (m.Scale) : 10),
            _ => Ty.Str,
        };

        // SUBSTRING as SQL Server computes it (a start below 1 shortens the result).
        public static string Substr(string s, long start, long len)
        {
            if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
            long from = Math.Max(start, 1), to = Math.Min(start + len, s.Length + 1);
            return to <= from || from > s.Length ? "" : s.Substring((int)from - 1, (int)(to - from));
        }

        // JSON_VALUE(json, path), lax mode: a scalar as text, NULL for objects, arrays and missing paths.
        [ThreadStatic] static string lastJson;
        [ThreadStatic] static JsonDocument lastDoc;
        public static string JsonValue(string json, string path)
        {
            if (json == null || path == null) return null;
            if (!ReferenceEquals(json, lastJson) && json != lastJson)
            {
                try { lastDoc = JsonDocument.Parse(json); lastJson = json; }
                catch (JsonException) { throw new SqlError(13609, "JSON text is not properly formatted."); }
            }
            var e = lastDoc.RootElement;
            // A strict path is handled like a lax one: a missing path or a non-scalar gives NULL
            // here, where SQL Server raises an error.
            var p = Regex.Replace(path.Trim(), @"^(lax|strict)\s+", "");
            foreach (Match m in Regex.Matches(p.TrimStart('$'), @"\.(?:""([^""]*)""|([^.\[]+))|\[(\d+)\]"))
            {
                if (m.Groups[3].Success)
                {
                    int i = int.Parse(m.Groups[3].Value);
                    if (e.ValueKind != JsonValueKind.Array || i >= e.GetArrayLength()) return null;
                    e = e[i];
                }
                else if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out e)) return null;
            }
            return e.ValueKind switch
            {
                JsonValueKind.String => e.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => e.GetRawText(),
                _ => null,
            };
        }
    }
}
