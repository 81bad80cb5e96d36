// Stand-in for the Qive (Arquivei) API: the proxy + TLS + HTTP/1.1 server, answering from a folder of files.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QiveStub
{
    // An HTTP proxy on 127.0.0.1 that only accepts "CONNECT api.arquivei.com.br:443", then plays the API itself
    // over TLS on that tunnel. GET /v1/<a>[/<b>...] lists the .xml/.json files of <folder>/<a>[/<b>...];
    // POST appends {"method","path","body"} to <folder>/received.jsonl and answers with that line.
    public sealed class QiveServer : IDisposable
    {
        const string Host = "api.arquivei.com.br";
        static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly object FileLock = new();

        readonly string folder, apiId, apiKey;
        readonly ConcurrentDictionary<TcpClient, byte> open = new();
        X509Certificate2 cert;
        TcpListener listener;
        int port;

        public QiveServer(int port, string folder, string apiId, string apiKey)
        {
            this.port = port;
            this.folder = Path.GetFullPath(folder);
            this.apiId = apiId;
            this.apiKey = apiKey;
        }

        public int Port => port;                       // the bound port once Start() has run
        public TextWriter Log { get; set; }            // one line per request when set (the console program sets it)

        public void Start()
        {
            cert = LoadCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptLoop(listener);
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
            foreach (var c in open.Keys) { try { c.Close(); } catch { } }
            open.Clear();
        }

        public void Dispose() => Stop();

        static X509Certificate2 LoadCertificate()
        {
            string Res(string name)
            {
                using var s = typeof(QiveServer).Assembly.GetManifestResourceStream(name);
                return new StreamReader(s).ReadToEnd();
            }
            using var pem = X509Certificate2.CreateFromPem(Res(Host + ".pem"), Res(Host + ".key"));
            // Round-trip through PKCS#12 so the key is not ephemeral (SslStream needs that on some platforms).
            return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        }

        async Task AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                open[c] = 0;
                _ = Task.Run(async () =>
                {
                    try { await Serve(c); }
                    catch (Exception e) { Log?.WriteLine("connection error: " + e.Message); }
                    finally { open.TryRemove(c, out _); c.Close(); }
                });
            }
        }

        /// <summary>
        /// Unlike the public HTTPS API, which clients reach directly, this stub answers only
        /// through an HTTP CONNECT tunnel on the loopback interface. A client must therefore be set
        /// to use it as its proxy before any API call can arrive.
        /// </summary>
        async Task Serve(TcpClient client)
        {
            var net = client.GetStream();
            var proxyIn = new Reader(net);
            var line = await proxyIn.ReadLine();
            if (line == null) return;
            while (!string.IsNullOrEmpty(await proxyIn.ReadLine())) { }   // proxy headers: not needed
            var parts = line.Split(' ');
            bool ok = parts.Length == 3 && parts[0] == "CONNECT" && string.Equals(parts[1], Host + ":443", StringComparison.OrdinalIgnoreCase);
            Log?.WriteLine("proxy: " + line + (ok ? "" : " -> 403"));
            if (!ok)
            {
                await Send(net, 403, "Forbidden", Status(403, "Forbidden"), close: true);
                return;
            }
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            if (proxyIn.Buffered) return;   // the client must wait for the 200 before its TLS hello

            using var tls = new SslStream(net);
            await tls.AuthenticateAsServerAsync(cert, false, false);
            var r = new Reader(tls);
            while (true)
            {
                var request = await r.ReadLine();
                if (request == null) return;
                if (request.Length == 0) continue;
                var rl = request.Split(' ');
                if (rl.Length != 3) { await Send(tls, 400, "Bad Request", Status(400, "Bad Request"), true); return; }
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string h; !string.IsNullOrEmpty(h = await r.ReadLine());)
                {
                    int i = h.IndexOf(':');
                    if (i > 0) headers[h[..i].Trim()] = h[(i + 1)..].Trim();
                }
                var body = await r.ReadBytes(headers.TryGetValue("Content-Length", out var cl) ? int.Parse(cl) : 0);

                var (code, reason, json) = Handle(rl[0], rl[1], headers, body);
                Log?.WriteLine($"{rl[0]} {rl[1]} -> {code}");
                bool close = rl[2] == "HTTP/1.0" || (headers.TryGetValue("Connection", out var conn) && conn.Equals("close", StringComparison.OrdinalIgnoreCase));
                await Send(tls, code, reason, json, close);
                if (close) return;
            }
        }

        static async Task Send(Stream s, int code, string reason, byte[] json, bool close)
        {
            var head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {json.Length}\r\n" +
                       $"Date: {DateTime.UtcNow:R}\r\nConnection: {(close ? "close" : "keep-alive")}\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(json).ToArray());
            await s.FlushAsync();
        }

        static byte[] Status(int code, string message) => Encoding.UTF8.GetBytes($"{{\"status\":{{\"code\":{code},\"message\":\"{message}\"}}}}");

        (int, string, byte[]) Handle(string method, string target, Dictionary<string, string> headers, byte[] body)
        {
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target[..q], query = q < 0 ? "" : target[(q + 1)..];
            if (!path.StartsWith("/v1/")) return (404, "Not Found", Status(404, "Not Found"));
            if (!headers.TryGetValue("X-API-ID", out var id) || id != apiId || !headers.TryGetValue("X-API-KEY", out var key) || key != apiKey)
                return (401, "Unauthorized", Status(401, "Unauthorized"));
            if (method == "GET") return List(path, query);
            if (method == "POST") return Post(path, body);
            return (405, "Method Not Allowed", Status(405, "Method Not Allowed"));
        }

        (int, string, byte[]) List(string path, string query)
        {
            var segments = path[4..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length == 0 || segments.Any(s => s == "." || s == ".." || s.IndexOfAny(['/', '\\', '\0']) >= 0))
                return (404, "Not Found", Status(404, "Not Found"));
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = pair.IndexOf('=');
                string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                args.TryAdd(Dec(e < 0 ? pair : pair[..e]), Dec(e < 0 ? "" : pair[(e + 1)..]));
            }
            long cursor = 0; int limit = 50;
            if ((args.TryGetValue("cursor", out var c) && c != "" && (!long.TryParse(c, out cursor) || cursor < 0)) ||
                (args.TryGetValue("limit", out var l) && l != "" && !int.TryParse(l, out limit)))
                return (400, "Bad Request", Status(400, "Bad Request"));
            limit = Math.Clamp(limit, 1, 50);

            var dir = Path.Combine(new[] { folder }.Concat(segments).ToArray());
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                           .OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
            var page = files.Skip((int)Math.Min(cursor, int.MaxValue)).Take(limit).ToArray();

            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, WriterOptions))
            {
                w.WriteStartObject();
                w.WriteStartObject("status"); w.WriteNumber("code", 200); w.WriteString("message", "Ok"); w.WriteEndObject();
                w.WriteStartArray("data");
                foreach (var f in page)
                {
                    var bytes = File.ReadAllBytes(f);
                    if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        try { w.WriteRawValue(bytes); }
                        catch (JsonException) { return (500, "Internal Server Error", Status(500, "Invalid JSON file " + Path.GetFileName(f))); }
                        continue;
                    }
                    w.WriteStartObject();
                    w.WriteString("access_key", Path.GetFileNameWithoutExtension(f));
                    w.WriteBase64String("xml", bytes);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return (200, "OK", ms.ToArray());
        }

        (int, string, byte[]) Post(string path, byte[] body)
        {
            JsonDocument doc = null;
            try { doc = JsonDocument.Parse(body); } catch (JsonException) { }
            using (doc)
            {
                var line = new MemoryStream();
                using (var w = new Utf8JsonWriter(line, WriterOptions))
                {
                    w.WriteStartObject();
                    w.WriteString("method", "POST");
                    w.WriteString("path", path);
                    w.WritePropertyName("body");
                    if (doc != null) doc.RootElement.WriteTo(w); else w.WriteStringValue(Encoding.UTF8.GetString(body));
                    w.WriteEndObject();
                }
                line.WriteByte((byte)'\n');
                lock (FileLock)
                {
                    Directory.CreateDirectory(folder);
                    using var f = new FileStream(Path.Combine(folder, "received.jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read);
                    f.Write(line.ToArray());
                }
                if (doc == null) return (400, "Bad Request", Status(400, "Bad Request"));

                // The answer is a receipt: what was recorded, as recorded.
                return (200, "OK", line.ToArray());
            }
        }

        // Line and byte reads over a stream, with a buffer of its own.
        sealed class Reader(Stream s)
        {
            readonly byte[] buf = new byte[16384];
            int pos, len;

            public bool Buffered => pos < len;

            async Task<bool> Fill()
            {
                if (pos < len) return true;
                pos = 0; len = await s.ReadAsync(buf);
                return len > 0;
            }

            public async Task<string> ReadLine()
            {
                var sb = new StringBuilder();
                while (true)
                {
                    if (!await Fill()) return sb.Length == 0 ? null : sb.ToString();
                    byte b = buf[pos++];
                    if (b == '\n') return sb.ToString().TrimEnd('\r');
                    if (sb.Length > 65536) throw new IOException("header line too long");
                    sb.Append((char)b);
                }
            }

            public async Task<byte[]> ReadBytes(int n)
            {
                var r = new byte[n];
                for (int got = 0; got < n;)
                {
                    if (!await Fill()) throw new IOException("eof in body");
                    int k = Math.Min(n - got, len - pos);
                    Array.Copy(buf, pos, r, got, k);
                    pos += k; got += k;
                }
                return r;
            }
        }
    }
}
