// Stand-in for SQL Server: encodes TDS 7.4 token streams (login ack, result sets, row counts, errors).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStub
{
    static class TdsTokens
    {
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        public static byte[] LoginAck(string database, int packetSize)
        {
            var w = new BinaryWriter(new MemoryStream());
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, database); BVarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b =>
            {
                b.Write((byte)1); // SQL_TSQL
                b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                BVarChar(b, "Microsoft SQL Server");
                b.Write(new byte[] { 16, 0, 0x03, 0xE8 }); // 16.0.1000
            });
            Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, packetSize.ToString(CultureInfo.InvariantCulture)); BVarChar(b, "4096"); });
            WriteDone(w, Done, 0, 0, 0);
            return Bytes(w);
        }

        public static byte[] Attention()
        {
            var w = new BinaryWriter(new MemoryStream());
            WriteDone(w, Done, DoneAttn, 0, 0);
            return Bytes(w);
        }

        // The engine's outputs as a batch reply (DONE tokens) or an RPC reply (DONEINPROC, RETURNSTATUS, DONEPROC).
        public static byte[] Results(List<Output> outputs, bool rpc)
        {
            var w = new BinaryWriter(new MemoryStream());
            int firstError = outputs.FindIndex(o => o is ErrorOutput);
            // SQL Server goes on with a batch after many statement-level errors, but this stub
            // drops every output after the first error.
            int count = firstError >= 0 ? firstError + 1 : outputs.Count; // the batch stops at an error
            bool failed = false;
            for (int i = 0; i < count; i++)
            {
                ushort more = rpc || i < count - 1 ? DoneMore : (ushort)0;
                byte done = rpc ? DoneInProc : Done;
                switch (outputs[i])
                {
                    case ResultSet rs:
                        WriteResultSet(w, rs);
                        WriteDone(w, done, (ushort)(more | DoneCount), 0xC1, rs.Rows.Count);
                        break;
                    case RowCount rc:
                        WriteDone(w, done, (ushort)(more | DoneCount), 0xC3, rc.Count);
                        break;
                    case ErrorOutput err:
                        Token(w, 0xAA, b =>
                        {
                            b.Write(err.Number);
                            // The state is always 1 here, and the line written below is always 1,
                            // whereas SQL Server reports the actual state and the line of the
                            // failing statement.
                            b.Write((byte)1); // state
                            b.Write(err.Class);
                            string message = err.Message ?? "";
                            b.Write((ushort)message.Length);
                            b.Write(Encoding.Unicode.GetBytes(message));
                            // The server name is fixed, where SQL Server sends its own instance
                            // name. The procedure name is always empty, even when the reply is for
                            // an RPC.
                            BVarChar(b, "SQLSTUB");
                            BVarChar(b, "");
                            b.Write(1); // line
                        });
                        WriteDone(w, done, (ushort)(more | DoneError), 0, 0);
                        failed = true;
                        break;
                }
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                // The return status is always 0 in this stub, whereas SQL Server sends the value
                // the procedure returned.
                w.Write(0); // return status
                WriteDone(w, DoneProc, failed ? DoneError : (ushort)0, 0xE0, 0);
            }
            else if (count == 0) WriteDone(w, Done, 0, 0, 0);
            return Bytes(w);
        }

        static void WriteResultSet(BinaryWriter w, ResultSet rs)
        {
            int n = rs.Columns.Count;
            // Strings go as nvarchar(4000), or nvarchar(max) (PLP) when a value of the column is longer.
            var plp = new bool[n];
            for (int c = 0; c < n; c++)
                plp[c] = rs.Columns[c].Type == SqlType.NVarChar && rs.Rows.Any(row => Str(row[c])?.Length > 4000);

            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int c = 0; c < n; c++)
            {
                var col = rs.Columns[c];
                w.Write(0u); // user type
                w.Write((ushort)0x0001); // nullable
                switch (col.Type)
                {
                    case SqlType.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case SqlType.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case SqlType.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case SqlType.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case SqlType.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    case SqlType.Decimal: w.Write((byte)0x6A); w.Write((byte)DecimalLength(col.Precision)); w.Write(col.Precision); w.Write(col.Scale); break;
                    case SqlType.NVarChar: w.Write((byte)0xE7); w.Write((ushort)(plp[c] ? 0xFFFF : 8000)); w.Write(Collation); break;
                }
                BVarChar(w, col.Name ?? "");
            }

            foreach (var row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < n; c++)
                {
                    var col = rs.Columns[c];
                    object v = row[c];
                    if (v == null || v is DBNull)
                    {
                        if (col.Type != SqlType.NVarChar) w.Write((byte)0);
                        else if (plp[c]) w.Write(ulong.MaxValue);
                        else w.Write((ushort)0xFFFF);
                        continue;
                    }
                    switch (col.Type)
                    {
                        case SqlType.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                        case SqlType.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                        case SqlType.Bit: w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v, CultureInfo.InvariantCulture) ? 1 : 0)); break;
                        case SqlType.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
                        case SqlType.DateTime: w.Write((byte)8); WriteDateTime(w, Convert.ToDateTime(v, CultureInfo.InvariantCulture)); break;
                        case SqlType.Decimal: WriteDecimal(w, Convert.ToDecimal(v, CultureInfo.InvariantCulture), col.Precision, col.Scale); break;
                        case SqlType.NVarChar:
                            var bytes = Encoding.Unicode.GetBytes(Str(v));
                            if (plp[c])
                            {
                                w.Write((ulong)bytes.Length);
                                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                                w.Write(0); // PLP terminator
                            }
                            else { w.Write((ushort)bytes.Length); w.Write(bytes); }
                            break;
                    }
                }
            }
        }

        static string Str(object v) => v == null || v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);

        static int DecimalLength(byte precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

        static void WriteDecimal(BinaryWriter w, decimal v, byte precision, byte scale)
        {
            v = Math.Round(v, Math.Min((int)scale, 28), MidpointRounding.AwayFromZero);
            int[] bits = decimal.GetBits(v);
            int vScale = (bits[3] >> 16) & 0xFF;
            var magnitude = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | new BigInteger((uint)bits[0]);
            magnitude *= BigInteger.Pow(10, scale - vScale);
            var digits = magnitude.ToByteArray(isUnsigned: true);
            int len = DecimalLength(precision) - 1;
            if (digits.Length > len) len = 16;
            w.Write((byte)(len + 1));
            w.Write((byte)(v < 0 ? 0 : 1));
            w.Write(digits);
            for (int i = digits.Length; i < len; i++) w.Write((byte)0);
        }

        static void WriteDateTime(BinaryWriter w, DateTime d)
        {
            int days = (d.Date - BaseDate).Days;
            long ticks = (long)(d.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
            if (ticks >= 300L * 86400) { days++; ticks -= 300L * 86400; }
            w.Write(days);
            w.Write((uint)ticks);
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort curCmd, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(curCmd);
            w.Write(rows);
        }

        // A token with a 2-byte length before its body.
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var b = new BinaryWriter(new MemoryStream());
            body(b);
            var bytes = Bytes(b);
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            if (s.Length > 255) s = s.Substring(0, 255);
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static byte[] Bytes(BinaryWriter w)
        {
            w.Flush();
            return ((MemoryStream)w.BaseStream).ToArray();
        }
    }
}
