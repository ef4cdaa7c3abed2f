// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. Command line: dotnet run --project stubs/SqlServerStandIn -- <port> <dataDir>
using System.Runtime.InteropServices;
using SqlServerStandIn;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> <dataDir>   (port 0 picks a free port)");
    return 2;
}
using var server = StandInServer.Start(port, args[1]);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, databases in {server.DataDir}");
var stopped = new TaskCompletionSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.TrySetResult(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.TrySetResult(); });
await stopped.Task;
return 0;
