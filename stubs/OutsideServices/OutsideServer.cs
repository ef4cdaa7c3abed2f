// Part of the outside services stand-in: one small web server standing for the outside HTTP
// services the jobs call and that cannot be reached here. This file is the server: it listens on
// 127.0.0.1 and puts each service under its own path prefix, with its data in its own folder of
// the data folder (README.md beside it lists them):
//   /claude/   Claude's Messages API      (Claude.cs,           data in claude/)
//   /rssapp/   the RSS.app API            (RssApp.cs,           data in rssapp/)
//   /solum/    the Solum e-paper cloud    (Solum.cs,            data in solum/)
//   /legacy/   the legacy device service  (LegacyWebService.cs, data in legacy/)
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace OutsideServices;

/// <summary>
/// The outside services stand-in. <c>OutsideServer.Start(0, dir)</c> listens on a free port of
/// 127.0.0.1 (see <see cref="Port"/>) and keeps its data under <c>dir</c>.
/// </summary>
public sealed class OutsideServer : IDisposable, IAsyncDisposable
{
    readonly WebApplication app;

    public int Port { get; }
    public string DataDir { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    OutsideServer(WebApplication app, int port, string dataDir)
    {
        this.app = app;
        Port = port;
        DataDir = dataDir;
    }

    /// <summary>Starts listening before it returns; port 0 picks a free port.</summary>
    public static OutsideServer Start(int port, string dataDir)
    {
        dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(dataDir);
        // The empty builder reads no settings file nor environment, so a host process's own
        // configuration does not leak in.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = dataDir });
        builder.WebHost.UseKestrelCore().ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        builder.Services.AddRouting();
        var app = builder.Build();
        Claude.Map(app.MapGroup("/claude"), Path.Combine(dataDir, "claude"));
        RssApp.Map(app.MapGroup("/rssapp"), Path.Combine(dataDir, "rssapp"));
        Solum.Map(app.MapGroup("/solum"), Path.Combine(dataDir, "solum"));
        LegacyWebService.Map(app.MapGroup("/legacy"), Path.Combine(dataDir, "legacy"));
        app.StartAsync().GetAwaiter().GetResult();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new OutsideServer(app, new Uri(address).Port, dataDir);
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>Files of the data folder.</summary>
static class DataFile
{
    static readonly object Gate = new();

    /// <summary>The text of a file, written with <paramref name="initial"/> first when missing.</summary>
    public static string Read(string path, string initial)
    {
        lock (Gate)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, initial);
            }
            return File.ReadAllText(path);
        }
    }

    public static JsonNode ReadJson(string path, string initial) => JsonNode.Parse(Read(path, initial))!;

    public static void WriteJson(string path, JsonNode node)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
