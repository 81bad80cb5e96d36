// Stand-in for SQL Server: TDS 7.4 front end over the T-SQL engine (listener, one task per connection).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SqlServerStub
{
    public sealed class TdsServer
    {
        readonly Engine engine;
        readonly TcpListener listener;
        readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        volatile bool stopped;
        int lastSpid = 50;

        public TdsServer(Engine engine, int port)
        {
            this.engine = engine;
            // Only the loopback interface is listened on, so clients on other machines cannot
            // connect, unlike a SQL Server instance with TCP enabled.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        // The actual port, once started (port 0 picks a free one).
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
            foreach (var c in clients.Keys) c.Dispose();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { if (stopped) return; continue; }
                client.NoDelay = true;
                clients[client] = true;
                var spid = (ushort)Interlocked.Increment(ref lastSpid);
                Task.Factory.StartNew(() =>
                {
                    try { new TdsConnection(engine, client.GetStream(), spid).Run(); }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
                    catch (Exception e) { if (!stopped) Console.Error.WriteLine($"tds connection {spid}: {e.Message}"); }
                    finally { clients.TryRemove(client, out _); client.Dispose(); }
                }, TaskCreationOptions.LongRunning);
            }
        }
    }
}
