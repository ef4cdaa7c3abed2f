// Part of the outside services stand-in: one small web server standing for the outside HTTP
// services the jobs call. Command line: dotnet run --project stubs/OutsideServices -- <port> <dataDir>
using System.Runtime.InteropServices;

namespace OutsideServices;

// A class of its own rather than top-level statements: the web SDK makes a top-level Program
// public, which would clash with FenleVia's Program where both are referenced (the tests).
static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: OutsideServices <port> <dataDir>   (port 0 picks a free port)");
            return 2;
        }
        await using var server = OutsideServer.Start(port, args[1]);
        Console.WriteLine($"Outside services stand-in listening on {server.BaseUrl}, data in {server.DataDir}");
        var stopped = new TaskCompletionSource();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.TrySetResult(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.TrySetResult(); });
        await stopped.Task;
        return 0;
    }
}
