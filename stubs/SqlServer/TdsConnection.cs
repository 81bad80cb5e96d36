// Stand-in for SQL Server: one client connection (pre-login, login, plain TDS or MARS over MS-SMP).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStub
{
    sealed class TdsConnection
    {
        const byte MsgBatch = 1, MsgRpc = 3, MsgReply = 4, MsgAttention = 6, MsgLogin = 0x10, MsgPrelogin = 0x12;
        const byte SmpSyn = 1, SmpAck = 2, SmpFin = 4, SmpData = 8;

        readonly Engine engine;
        readonly Stream stream;
        readonly ushort spid;
        int packetSize = 4096;
        bool clientMars, loggedIn;

        public TdsConnection(Engine engine, Stream stream, ushort spid)
        {
            this.engine = engine;
            this.stream = stream;
            this.spid = spid;
        }

        public void Run()
        {
            // Plain TDS until login; for the whole connection without MARS.
            var channel = new TdsChannel();
            var buf = new byte[65536];
            while (!(loggedIn && clientMars))
            {
                int n = stream.Read(buf, 0, buf.Length);
                if (n == 0) return;
                var output = new MemoryStream();
                foreach (var (type, data) in channel.Feed(buf.AsSpan(0, n)))
                    foreach (var packet in Handle(type, data)) output.Write(packet);
                if (output.Length > 0) stream.Write(output.GetBuffer(), 0, (int)output.Length);
            }
            MarsLoop();
        }

        // One MARS session: a logical TDS channel with its own sequence numbers and windows.
        sealed class Session
        {
            public readonly TdsChannel Channel = new TdsChannel();
            public readonly Queue<byte[]> Pending = new Queue<byte[]>();
            public uint SeqOut;          // last DATA sequence number sent
            public uint PeerWindow;      // client's highwater: we may send DATA with SEQNUM < PeerWindow
            public uint Window = 4;      // our highwater for the client
            public uint Advertised = 4;  // last highwater the client heard from us
        }

        void MarsLoop()
        {
            var sessions = new Dictionary<ushort, Session>();
            var header = new byte[16];
            while (true)
            {
                if (stream.ReadAtLeast(header, 16, throwOnEndOfStream: false) < 16) return;
                if (header[0] != 0x53) throw new InvalidDataException("expected an SMP packet");
                byte flags = header[1];
                ushort sid = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                uint length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                uint seq = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                uint window = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
                var data = new byte[length - 16];
                stream.ReadExactly(data);

                var output = new MemoryStream();
                if (flags == SmpSyn)
                {
                    sessions[sid] = new Session { PeerWindow = window };
                    continue;
                }
                if (!sessions.TryGetValue(sid, out var s)) continue;
                if (flags == SmpFin)
                {
                    sessions.Remove(sid);
                    WriteSmp(output, sid, SmpFin, s.SeqOut, s.Window, null);
                }
                else
                {
                    s.PeerWindow = window;
                    if (flags == SmpData)
                    {
                        s.Window = seq + 4;
                        foreach (var (type, msg) in s.Channel.Feed(data))
                            foreach (var packet in Handle(type, msg)) s.Pending.Enqueue(packet);
                    }
                    while (s.Pending.Count > 0 && s.SeqOut + 1 < s.PeerWindow)
                    {
                        s.SeqOut++;
                        WriteSmp(output, sid, SmpData, s.SeqOut, s.Window, s.Pending.Dequeue());
                        s.Advertised = s.Window;
                    }
                    if (s.Advertised != s.Window)
                    {
                        WriteSmp(output, sid, SmpAck, s.SeqOut, s.Window, null);
                        s.Advertised = s.Window;
                    }
                }
                if (output.Length > 0) stream.Write(output.GetBuffer(), 0, (int)output.Length);
            }
        }

        static void WriteSmp(MemoryStream output, ushort sid, byte flags, uint seq, uint window, byte[] data)
        {
            Span<byte> h = stackalloc byte[16];
            h[0] = 0x53;
            h[1] = flags;
            BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(2), sid);
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(4), (uint)(16 + (data?.Length ?? 0)));
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(8), seq);
            BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(12), window);
            output.Write(h);
            if (data != null) output.Write(data);
        }

        // Answers one complete TDS message; returns the reply as TDS packets.
        List<byte[]> Handle(byte type, byte[] data)
        {
            switch (type)
            {
                case MsgPrelogin:
                    return Packets(PreloginReply(data));
                case MsgLogin:
                {
                    // Any user, password and database; the reply is sent in 4096-byte packets, later ones in the size the client asked for.
                    int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
                    if (size < 512 || size > 32767) size = 4096;
                    int dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(68));
                    int dbLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(70));
                    string database = dbLength > 0 ? Encoding.Unicode.GetString(data, dbOffset, dbLength * 2) : "master";
                    var packets = Packets(TdsTokens.LoginAck(database, size));
                    packetSize = size;
                    loggedIn = true;
                    return packets;
                }
                case MsgAttention:
                    return Packets(TdsTokens.Attention());
                case MsgBatch:
                {
                    int headers = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
                    string sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
                    return Packets(TdsTokens.Results(Execute(sql, new List<Parameter>()), rpc: false));
                }
                case MsgRpc:
                {
                    List<Output> outputs;
                    try
                    {
                        var (sql, parameters) = TdsRpc.ParseExecuteSql(data);
                        outputs = Execute(sql, parameters);
                    }
                    catch (Exception e)
                    {
                        outputs = new List<Output> { new ErrorOutput { Message = e.Message } };
                    }
                    return Packets(TdsTokens.Results(outputs, rpc: true));
                }
                // Message types other than pre-login, login, attention, SQL batch and RPC, such as
                // bulk load or transaction manager requests, get only an error reply in this stub,
                // whereas SQL Server carries them out.
                default:
                    var error = new List<Output> { new ErrorOutput { Message = $"The SQL Server stand-in does not support TDS message type {type}." } };
                    return Packets(TdsTokens.Results(error, rpc: false));
            }
        }

        List<Output> Execute(string sql, List<Parameter> parameters)
        {
            try { return engine.Execute(sql, parameters); }
            catch (Exception e) { return new List<Output> { new ErrorOutput { Message = e.Message } }; }
        }

        byte[] PreloginReply(byte[] data)
        {
            for (int i = 0; i + 4 < data.Length && data[i] != 0xFF; i += 5)
            {
                int offset = data[i + 1] << 8 | data[i + 2], length = data[i + 3] << 8 | data[i + 4];
                if (data[i] == 4 && length >= 1 && offset < data.Length) clientMars = data[offset] == 1;
            }
            // VERSION 16.0.1000, ENCRYPTION = NOT_SUP (no TLS at all), INSTOPT = 0, MARS as asked.
            byte[] options = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF };
            byte[] values = { 16, 0, 0x03, 0xE8, 0, 0, 2, 0, (byte)(clientMars ? 1 : 0) };
            return options.Concat(values).ToArray();
        }

        // Splits a token stream into TDS reply packets of the negotiated size.
        List<byte[]> Packets(byte[] tokens)
        {
            var packets = new List<byte[]>();
            int max = packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, tokens.Length - offset);
                var p = new byte[n + 8];
                p[0] = MsgReply;
                p[1] = (byte)(offset + n == tokens.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), spid);
                p[6] = id++;
                Array.Copy(tokens, offset, p, 8, n);
                packets.Add(p);
                offset += n;
            } while (offset < tokens.Length);
            return packets;
        }
    }

    // Reassembles TDS messages from a byte stream of TDS packets (status bits reset-connection 0x08/0x10 are accepted as is).
    sealed class TdsChannel
    {
        readonly MemoryStream raw = new MemoryStream(), message = new MemoryStream();
        byte messageType;
        bool inMessage;

        public List<(byte Type, byte[] Data)> Feed(ReadOnlySpan<byte> bytes)
        {
            raw.Write(bytes);
            var result = new List<(byte, byte[])>();
            var buf = raw.GetBuffer();
            int n = (int)raw.Length, pos = 0;
            while (n - pos >= 8)
            {
                int length = buf[pos + 2] << 8 | buf[pos + 3];
                if (length < 8) throw new InvalidDataException("bad TDS packet length");
                if (n - pos < length) break;
                byte type = buf[pos], status = buf[pos + 1];
                if (type == 6)
                {
                    inMessage = false;
                    message.SetLength(0);
                    result.Add((type, Array.Empty<byte>()));
                }
                else if ((status & 0x02) != 0)
                {
                    inMessage = false; // the client abandoned this message
                    message.SetLength(0);
                }
                else
                {
                    if (!inMessage) { messageType = type; inMessage = true; }
                    message.Write(buf, pos + 8, length - 8);
                    if ((status & 0x01) != 0)
                    {
                        result.Add((messageType, message.ToArray()));
                        message.SetLength(0);
                        inMessage = false;
                    }
                }
                pos += length;
            }
            var rest = buf.AsSpan(pos, n - pos).ToArray();
            raw.SetLength(0);
            raw.Write(rest);
            return result;
        }
    }
}
