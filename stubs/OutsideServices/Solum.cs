// Part of the outside services stand-in: stands for the Solum e-paper label cloud as SolumEslService
// and SolumSyncService call it (Solum:BaseUrl = http://127.0.0.1:<port>/solum/common/api/v2; the
// company and store codes and the tokens are those of solum/account.json).
//   POST common/api/token/refresh?company=   {refreshToken, companyCode}: new access and refresh
//        tokens, {"responseMessage": {access_token, refresh_token, expires_in}}; the old ones stop working.
// Under common/api/v2, with "Authorization: Bearer <access token>" and the account's company and store:
//   GET    labels?company&store[&label]        {"labelList": [...]}, the labels of solum/labels.json
//   POST   labels/image?company&store&cbId     an image for a page of a label ({labelCode|label,
//          image|pageImage|sdContent (base64), pageId|page (default 1), frontPage}), kept as
//          solum/images/<label>/page<n>.jpg; answered 202 accepted
//   GET    labels/detail?company&store&label   the label with activePage and currentImage (a page each)
//   GET    labels/schedule?company&store&label {"scheduleList": [{displayPage, startTime, endTime}]}, UTC
//   POST   labels/schedule?company&store       {"schedule": {labelCode: [...], timeZone, scheduleList}}
//          in that time zone: replaces the schedules of those labels
//   DELETE labels/schedule?company&labelCode   removes the label's schedules
// solum/account.json ({company, store, accessToken, refreshToken}) and solum/labels.json (a JSON array
// of labels as the cloud lists them: labelCode, type, networkStatus, gateway {name}, ...; it stands for
// the physical labels) are written with defaults when missing. Schedules and the page a label shows
// (the schedule running now, else the last frontPage sent, else 1) are kept in memory.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OutsideServices;

static class Solum
{
    // TVT and 0001 are the codes the Solum management task syncs.
    const string DefaultAccount = """
        { "company": "TVT", "store": "0001", "accessToken": "standin-solum-access", "refreshToken": "standin-solum-refresh" }
        """;
    const string DefaultLabels = """
        [ { "labelCode": "SL0001", "type": "GRAPHIC_9_7_BW", "networkStatus": true, "battery": "GOOD", "signal": "EXCELLENT", "gateway": { "name": "GW0001" } } ]
        """;
    const int TokenSeconds = 86400;

    record Schedule(int DisplayPage, DateTime StartUtc, DateTime EndUtc);

    public static void Map(RouteGroupBuilder group, string dir)
    {
        string accountFile = Path.Combine(dir, "account.json"), labelsFile = Path.Combine(dir, "labels.json"), imagesDir = Path.Combine(dir, "images");
        DataFile.Read(accountFile, DefaultAccount);
        DataFile.Read(labelsFile, DefaultLabels);
        var gate = new object();
        var schedules = new Dictionary<string, List<Schedule>>();
        var frontPages = new Dictionary<string, int>();

        JsonObject Account() => DataFile.ReadJson(accountFile, DefaultAccount).AsObject();
        JsonObject? Label(string? code) =>
            DataFile.ReadJson(labelsFile, DefaultLabels).AsArray().OfType<JsonObject>().FirstOrDefault(l => code != null && (string?)l["labelCode"] == code);
        // The refusal of a call, or null when its token and codes are the account's.
        IResult? Refused(HttpContext ctx, bool withStore = true)
        {
            var account = Account();
            if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + (string?)account["accessToken"])
                return Message(401, "invalid or expired access token");
            if (ctx.Request.Query["company"].ToString() != (string?)account["company"] || (withStore && ctx.Request.Query["store"].ToString() != (string?)account["store"]))
                return Message(404, "unknown company or store");
            return null;
        }
        int ActivePage(string code)
        {
            var now = DateTime.UtcNow;
            var running = schedules.GetValueOrDefault(code)?.FirstOrDefault(s => s.StartUtc <= now && now < s.EndUtc);
            return running?.DisplayPage ?? frontPages.GetValueOrDefault(code, 1);
        }

        group.MapPost("/common/api/token/refresh", async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (gate)
            {
                var account = Account();
                if (ctx.Request.Query["company"].ToString() != (string?)account["company"] || Text(body, "refreshToken") != (string?)account["refreshToken"])
                    return Message(401, "invalid refresh token");
                // Tokens here lapse only when a refresh replaces them; the expires_in reported is
                // the fixed TokenSeconds, which nothing checks, so an access token stays valid
                // past that time.
                account["accessToken"] = "solum-access-" + Guid.NewGuid().ToString("N");
                account["refreshToken"] = "solum-refresh-" + Guid.NewGuid().ToString("N");
                DataFile.WriteJson(accountFile, account);
                return Results.Json(new { responseMessage = new { access_token = (string?)account["accessToken"], refresh_token = (string?)account["refreshToken"], expires_in = TokenSeconds } });
            }
        });

        group.MapGet("/common/api/v2/labels", (HttpContext ctx, string? label) =>
        {
            if (Refused(ctx) is { } refused)
                return refused;
            var labels = DataFile.ReadJson(labelsFile, DefaultLabels).AsArray()
                .Where(l => label == null || (string?)l?["labelCode"] == label).Select(l => l?.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["labelList"] = new JsonArray(labels) });
        });

        group.MapPost("/common/api/v2/labels/image", async (HttpContext ctx) =>
        {
            if (Refused(ctx) is { } refused)
                return refused;
            var body = await Body(ctx);
            string? code = Text(body, "labelCode") ?? Text(body, "label");
            int page = Number(body, "pageId") ?? Number(body, "page") ?? 1;
            if (Label(code) == null)
                return Message(404, $"label not found: {code}");
            byte[] image;
            try { image = Convert.FromBase64String(Text(body, "image") ?? Text(body, "pageImage") ?? Text(body, "sdContent") ?? ""); }
            catch (FormatException) { return Message(400, "the image is not base64"); }
            if (image.Length == 0 || page < 1)
                return Message(400, image.Length == 0 ? "an image is required" : "the page must be 1 or more");
            lock (gate)
            {
                Directory.CreateDirectory(Path.Combine(imagesDir, code!));
                File.WriteAllBytes(Path.Combine(imagesDir, code!, $"page{page}.jpg"), image);
                if (Number(body, "frontPage") is int front)
                    frontPages[code!] = front;
            }
            return Results.Json(new { responseMessage = "accepted", labelCode = code, page }, statusCode: 202);
        });

        group.MapGet("/common/api/v2/labels/detail", (HttpContext ctx, string? label) =>
        {
            if (Refused(ctx) is { } refused)
                return refused;
            if (Label(label) is not { } found)
                return Message(404, $"label not found: {label}");
            var detail = (JsonObject)found.DeepClone();
            var pages = new JsonArray();
            lock (gate)
            {
                detail["activePage"] = ActivePage(label!);
                string folder = Path.Combine(imagesDir, label!);
                var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "page*.jpg") : Array.Empty<string>();
                foreach (var (file, index) in files.Select(f => (f, int.Parse(Path.GetFileNameWithoutExtension(f)[4..]))).OrderBy(p => p.Item2))
                    pages.Add(new JsonObject
                    {
                        ["index"] = index,
                        ["state"] = "SUCCESS",
                        ["content"] = Path.GetRelativePath(dir, file),
                        ["processUpdateTime"] = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd HH:mm:ss"),
                    });
            }
            detail["currentImage"] = pages;
            return Results.Json(detail);
        });

        group.MapGet("/common/api/v2/labels/schedule", (HttpContext ctx, string? label) =>
        {
            if (Refused(ctx) is { } refused)
                return refused;
            if (Label(label) == null)
                return Message(404, $"label not found: {label}");
            lock (gate)
            {
                var list = schedules.GetValueOrDefault(label!) ?? new();
                return Results.Json(new
                {
                    labelCode = label,
                    scheduleList = list.Select(s => new { displayPage = s.DisplayPage, startTime = s.StartUtc.ToString("yyyy-MM-dd HH:mm:ss"), endTime = s.EndUtc.ToString("yyyy-MM-dd HH:mm:ss") }),
                });
            }
        });

        group.MapPost("/common/api/v2/labels/schedule", async (HttpContext ctx) =>
        {
            if (Refused(ctx) is { } refused)
                return refused;
            var schedule = (await Body(ctx) as JsonObject)?["schedule"] as JsonObject;
            var codes = (schedule?["labelCode"] as JsonArray)?.Select(c => c?.GetValueKind() == JsonValueKind.String ? (string?)c : null).ToList();
            if (codes == null || codes.Count == 0 || schedule?["scheduleList"] is not JsonArray entries)
                return Message(400, "schedule.labelCode and schedule.scheduleList are required");
            if (codes.Any(c => Label(c) == null))
                return Message(404, $"label not found: {codes.First(c => Label(c) == null)}");
            var list = new List<Schedule>();
            try
            {
                var zone = TimeZoneInfo.FindSystemTimeZoneById(Text(schedule, "timeZone") ?? "UTC");
                foreach (var entry in entries)
                {
                    DateTime Utc(string name) => TimeZoneInfo.ConvertTimeToUtc(DateTime.ParseExact(Text(entry, name) ?? "",
                        new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None), zone);
                    list.Add(new Schedule(Number(entry, "displayPage") ?? throw new FormatException("displayPage is required"), Utc("startTime"), Utc("endTime")));
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException or TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return Message(400, e.Message);
            }
            lock (gate)
                foreach (var code in codes)
                    schedules[code!] = list.ToList();
            return Results.Json(new { responseMessage = "accepted", labelCode = codes, count = list.Count });
        });

        group.MapDelete("/common/api/v2/labels/schedule", (HttpContext ctx, string? labelCode) =>
        {
            if (Refused(ctx, withStore: false) is { } refused)
                return refused;
            if (Label(labelCode) == null)
                return Message(404, $"label not found: {labelCode}");
            lock (gate)
                schedules.Remove(labelCode!);
            return Results.Json(new { responseMessage = "deleted", labelCode });
        });
    }

    static IResult Message(int status, string text) => Results.Json(new { responseMessage = text }, statusCode: status);

    static async Task<JsonNode?> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    static string? Text(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    static int? Number(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out int n) ? n : null;
}
