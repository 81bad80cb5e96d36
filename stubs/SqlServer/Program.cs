// Stand-in for SQL Server: entry point. dotnet run --project stubs/SqlServer -- <port> <database file> [<.sql files to load first>]
using System.Runtime.InteropServices;
using SqlServerStub;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: SqlServerStub <port> <database file> [<.sql files to load first>]");
    return 2;
}
var engine = new Engine(args[1]);
foreach (var file in args.Skip(2)) engine.LoadScript(File.ReadAllText(file));
var server = new TdsServer(engine, int.Parse(args[0]));
server.Start();
Console.WriteLine($"listening on 127.0.0.1:{server.Port}");

var stop = new ManualResetEventSlim();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
server.Stop();
return 0;
