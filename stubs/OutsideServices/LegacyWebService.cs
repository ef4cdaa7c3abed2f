// Part of the outside services stand-in: stands for the legacy TVTools device web service, a SOAP 1.1
// service (namespace http://tempuri.org/) as LegacyWebServiceClient calls it, at
// legacy/nvs/TVToolsWebservice.asmx (mainOptions.bufSX11 = http://127.0.0.1:<port>/legacy/, from which
// TVToolsConfiguration makes that address), and for the players it reaches.
//   Ping1(company, password)              the company's id, 0 when they do not match legacy/companies.json
//   Login3(companyId, company, password)  a new session id, 0 when they do not match
//   CommandMulti4(sessionId, ids, command) sends "1!<session>!<command>" to the players of ids (comma
//                                         separated); the result is how many were reached (known, online)
//   CommandResultMulti4(sessionId)        the players' answers not yet read, one <string> each
//   StopSession(sessionId)                ends the session
// legacy/companies.json: [{"id", "company", "password"}], written with {1, "standin", "standin"} when
// missing. Each player is legacy/players/<device id>.json (the device id is Computers.compteurLANVORIX);
// its fields make its answers (all optional; "online": false makes it unreachable):
//   060¤info        from version, tvLauncher, tvService, brand, display, hardware, androidVersion, mac,
//                   ip, storageAvailableMB, storageTotalMB, screenResolution, audio, timezone, network,
//                   rooted, in the lines DeviceInfoParser reads
//   066¤GetIniFile  the text of "ini";  092¤license  the text of "license";  092¤clearlogs  "Logs cleared"
// One player (1.json) is written when the players folder is missing. Sessions are kept in memory.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

static class LegacyWebService
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Tempuri = "http://tempuri.org/";

    const string DefaultCompanies = """
        [ { "id": 1, "company": "standin", "password": "standin" } ]
        """;
    const string DefaultPlayer = """
        {
          "online": true,
          "version": "2.048", "tvLauncher": "1.017", "tvService": "2.043",
          "brand": "StandIn", "display": "3840x2160", "hardware": "standin-box", "androidVersion": "9",
          "mac": "02:00:00:00:00:01", "ip": "192.0.2.10",
          "storageAvailableMB": 2048, "storageTotalMB": 3840,
          "screenResolution": "3840x2160 - Display: 10 - DRM: true - DPI: 280.45",
          "audio": "1024 Samples/2 Channels/48000 Hz", "timezone": "UTC+1:00", "network": "eth0", "rooted": false,
          "ini": "[General]\nScreenOrientation=0\nCacheUpdateDelay=30\n",
          "license": "licenseType=Standard\nexpiration=2030-12-31"
        }
        """;

    sealed class Session
    {
        public int CompanyId;
        public readonly Queue<string> Answers = new();
    }

    public static void Map(RouteGroupBuilder group, string dir)
    {
        string companiesFile = Path.Combine(dir, "companies.json"), playersDir = Path.Combine(dir, "players");
        DataFile.Read(companiesFile, DefaultCompanies);
        if (!Directory.Exists(playersDir))
            DataFile.Read(Path.Combine(playersDir, "1.json"), DefaultPlayer);
        var sessions = new Dictionary<int, Session>();
        int nextSession = 1000;

        int CompanyId(string company, string password) =>
            DataFile.ReadJson(companiesFile, DefaultCompanies).AsArray().OfType<JsonObject>()
                .Where(c => (string?)c["company"] == company && (string?)c["password"] == password)
                .Select(c => (int?)c["id"] ?? 0).FirstOrDefault();
        JsonObject? Player(string id)
        {
            string file = Path.Combine(playersDir, id + ".json");
            return int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _) && File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
        }

        group.MapPost("/nvs/TVToolsWebservice.asmx", async ctx =>
        {
            XElement? call;
            try { call = (await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted)).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault(); }
            catch (System.Xml.XmlException) { call = null; }
            if (call == null || call.Name.Namespace != Tempuri)
            {
                await Fault(ctx, "soap:Client", "The request is not a SOAP 1.1 call of http://tempuri.org/");
                return;
            }
            string Arg(string name) => call.Element(Tempuri + name)?.Value ?? "";
            int Int(string name) => int.TryParse(Arg(name), out int n) ? n : 0;
            object? result;
            lock (sessions)
            {
                switch (call.Name.LocalName)
                {
                    case "Ping1":
                        result = CompanyId(Arg("company"), Arg("password"));
                        break;
                    case "Login3":
                        int company = CompanyId(Arg("company"), Arg("password"));
                        result = company != 0 && company == Int("companyId") ? nextSession : 0;
                        if (company != 0 && company == Int("companyId"))
                            sessions[nextSession++] = new Session { CompanyId = company };
                        break;
                    case "CommandMulti4":
                        int reached = 0;
                        if (sessions.TryGetValue(Int("sessionId"), out var session))
                        {
                            // "1!<session>!060¤info": the player command is what follows the second '!'.
                            string command = Arg("command").Split('!', 3)[^1];
                            foreach (string id in Arg("ids").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (Player(id) is not { } player || (bool?)player["online"] == false)
                                    continue;
                                session.Answers.Enqueue(Answer(player, command));
                                reached++;
                            }
                        }
                        result = reached;
                        break;
                    case "CommandResultMulti4":
                        var answers = new List<XElement>();
                        if (sessions.TryGetValue(Int("sessionId"), out var polled))
                            while (polled.Answers.TryDequeue(out var answer))
                                answers.Add(new XElement(Tempuri + "string", answer));
                        result = answers;
                        break;
                    case "StopSession":
                        result = sessions.Remove(Int("sessionId"));
                        break;
                    default:
                        result = null;
                        break;
                }
            }
            if (result == null)
            {
                await Fault(ctx, "soap:Client", $"Unknown operation {call.Name.LocalName}");
                return;
            }
            string op = call.Name.LocalName;
            await Envelope(ctx, 200, new XElement(Tempuri + (op + "Response"), new XElement(Tempuri + (op + "Result"), result)));
        });
    }

    /// <summary>A player's answer to a command, made from its data.</summary>
    static string Answer(JsonObject p, string command)
    {
        string? S(string name) => p[name] is JsonValue v ? v.ToString() : null;
        switch (command)
        {
            case "060¤info":
                var lines = new List<string?>
                {
                    S("version") is { } version ? $"TVSlide4Droid version {version}" : null,
                    S("tvLauncher") is { } launcher ? $"TVLauncher version {launcher} - TVService version {S("tvService")}" : null,
                    S("brand") != null || S("display") != null || S("hardware") != null
                        ? string.Join(" - ", new[] { ("Brand", S("brand")), ("Display", S("display")) }.Where(f => f.Item2 != null)
                            .Select(f => $"{f.Item1}: {f.Item2}").Append($"Hardware Model: {S("hardware")}"))
                        : null,
                    S("androidVersion") is { } android ? $"Android version {android}" : null,
                    S("mac") is { } mac ? $"MAC: {mac}" : null,
                    S("ip") is { } ip ? $"Internal IP: {ip}" : null,
                    S("storageTotalMB") is { } total ? $"Storage - Internal: {S("storageAvailableMB") ?? total}MB/{total}MB" : null,
                    S("screenResolution") is { } screen ? $"Screen resolution: {screen}" : null,
                    S("audio") is { } audio ? $"Audio: {audio}" : null,
                    S("timezone") is { } timezone ? $"Timezone: {timezone}" : null,
                    S("network") is { } network ? $"Network connection ({network})" : null,
                    S("rooted") is { } rooted ? (rooted == "true" ? "Device is rooted" : "Device is NOT rooted") : null,
                };
                return string.Join("\n", lines.Where(l => l != null));
            case "066¤GetIniFile":
                return S("ini") ?? "";
            case "092¤license":
                return S("license") ?? "";
            case "092¤clearlogs":
                return "Logs cleared";
            default:
                return $"Unknown command {command}";
        }
    }

    static Task Fault(HttpContext ctx, string code, string message) =>
        Envelope(ctx, 500, new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", message)));

    static async Task Envelope(HttpContext ctx, int status, XElement body)
    {
        var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XElement(Soap + "Body", body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
    }
}
