// Stand-in for SQL Server: decodes RPC requests (sp_executesql with typed parameters, as SqlClient sends them).
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStub
{
    static class TdsRpc
    {
        // Returns the statement and the user parameters of an sp_executesql call.
        public static (string Sql, List<Parameter> Parameters) ParseExecuteSql(byte[] data)
        {
            var r = new Reader(data);
            r.Pos = (int)r.U32(); // skip ALL_HEADERS
            int nameLength = r.U16();
            string proc = nameLength == 0xFFFF ? (r.U16() is var id && id == 10 ? "sp_executesql" : $"procedure id {id}") : r.Chars(nameLength);
            // Any procedure other than sp_executesql, given by name or by id, is refused here,
            // while SQL Server would run it.
            if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"The SQL Server stand-in only runs sp_executesql, not '{proc}'.");
            r.U16(); // option flags
            var all = new List<Parameter>();
            while (r.Pos < data.Length) all.Add(ReadParameter(r));
            if (all.Count == 0 || !(all[0].Value is string sql)) throw new InvalidDataException("sp_executesql without a statement.");
            // all[1] is the @params declaration; the values themselves come typed.
            return (sql, all.Skip(2).ToList());
        }

        static Parameter ReadParameter(Reader r)
        {
            var p = new Parameter { Name = r.Chars(r.U8()) };
            r.U8(); // status flags (by-ref / default value: a default arrives as NULL)
            byte type = r.U8();
            switch (type)
            {
                case 0x26: // INTN
                {
                    int max = r.U8(), len = r.U8();
                    p.Type = max == 8 ? SqlType.BigInt : SqlType.Int;
                    p.Value = len switch { 0 => null, 1 => (int)r.U8(), 2 => (int)(short)r.U16(), 4 => r.I32(), _ => (object)r.I64() };
                    if (p.Value != null && p.Type == SqlType.BigInt) p.Value = Convert.ToInt64(p.Value);
                    break;
                }
                case 0x68: // BITN
                {
                    r.U8();
                    int len = r.U8();
                    p.Type = SqlType.Bit;
                    p.Value = len == 0 ? null : r.U8() != 0;
                    break;
                }
                case 0x6D: // FLTN
                {
                    r.U8();
                    int len = r.U8();
                    p.Type = SqlType.Float;
                    p.Value = len switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle(r.I32()), _ => (object)BitConverter.Int64BitsToDouble(r.I64()) };
                    break;
                }
                case 0x6F: // DATETIMN (datetime 8, smalldatetime 4)
                {
                    r.U8();
                    int len = r.U8();
                    p.Type = SqlType.DateTime;
                    if (len == 4) p.Value = new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16());
                    else if (len == 8)
                    {
                        int days = r.I32();
                        uint ticks = r.U32();
                        p.Value = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)(ticks / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond);
                    }
                    break;
                }
                case 0x28: // DATEN
                {
                    int len = r.U8();
                    p.Type = SqlType.DateTime;
                    if (len > 0) p.Value = DateTime.MinValue.AddDays(r.UInt(3));
                    break;
                }
                case 0x2A: // DATETIME2N
                {
                    int scale = r.U8(), len = r.U8();
                    p.Type = SqlType.DateTime;
                    if (len > 0)
                    {
                        long time = (long)r.UInt(len - 3);
                        for (int i = scale; i < 7; i++) time *= 10;
                        p.Value = DateTime.MinValue.AddDays(r.UInt(3)).AddTicks(time);
                    }
                    break;
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    r.U8();
                    r.U8(); // precision
                    byte scale = r.U8();
                    int len = r.U8();
                    p.Type = SqlType.Decimal;
                    if (len > 0)
                    {
                        bool negative = r.U8() == 0;
                        var magnitude = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
                        p.Value = ToDecimal(magnitude, negative, scale);
                    }
                    break;
                }
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                {
                    int max = r.U16();
                    r.Bytes(5); // collation
                    // VARCHAR bytes are always decoded as Latin-1 and the collation just skipped
                    // is ignored, unlike SQL Server, which reads them in the code page of that
                    // collation.
                    var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                    p.Type = SqlType.NVarChar;
                    if (max == 0xFFFF)
                    {
                        if (r.U64() == ulong.MaxValue) break; // PLP NULL
                        var bytes = new MemoryStream();
                        for (uint chunk; (chunk = r.U32()) != 0;) bytes.Write(r.Bytes((int)chunk));
                        p.Value = encoding.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
                    }
                    else
                    {
                        int len = r.U16();
                        if (len != 0xFFFF) p.Value = encoding.GetString(r.Bytes(len));
                    }
                    break;
                }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                {
                    r.I32(); // max length
                    r.Bytes(5); // collation
                    int len = r.I32();
                    p.Type = SqlType.NVarChar;
                    if (len >= 0) p.Value = (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(r.Bytes(len));
                    break;
                }
                default:
                    // Parameter types such as uniqueidentifier, varbinary, money or time end here
                    // with an error, while SQL Server accepts them.
                    throw new NotSupportedException($"The SQL Server stand-in does not support parameter type 0x{type:X2} ({p.Name}).");
            }
            return p;
        }

        static decimal ToDecimal(BigInteger magnitude, bool negative, byte scale)
        {
            if (scale <= 28 && magnitude < BigInteger.One << 96)
                return new decimal((int)(uint)(magnitude & uint.MaxValue), (int)(uint)((magnitude >> 32) & uint.MaxValue),
                    (int)(uint)(magnitude >> 64), negative, scale);
            string digits = magnitude.ToString().PadLeft(scale + 1, '0');
            string text = (negative ? "-" : "") + digits.Substring(0, digits.Length - scale) + "." + digits.Substring(digits.Length - scale);
            return decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        sealed class Reader
        {
            readonly byte[] b;
            public int Pos;
            public Reader(byte[] bytes) { b = bytes; }
            public byte U8() => b[Pos++];
            public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
            public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
            public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
            public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
            public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
            public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
            public string Chars(int n) { var v = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return v; }
            public ulong UInt(int n) { ulong v = 0; for (int i = n - 1; i >= 0; i--) v = v << 8 | b[Pos + i]; Pos += n; return v; }
        }
    }
}
