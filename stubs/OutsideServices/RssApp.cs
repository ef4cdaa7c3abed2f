// Part of the outside services stand-in: stands for the RSS.app API as RssAppClient calls it
// (RssApp:BaseUrl = http://127.0.0.1:<port>/rssapp/v1/, header "Authorization: Bearer key:secret").
// GET v1/feeds?limit=&offset= lists the feeds ({"data": [...], "total": n}); POST v1/feeds {"url"}
// creates a feed for a source URL: {id, title, description, source_url, rss_feed_url}. The
// rss_feed_url, feeds/<id>.xml on this server, serves RSS 2.0 whose items (with a category and a
// dc:creator) are made from the source URL. The credentials it accepts are rssapp/api-key.txt in
// the data folder ("key:secret", written as "standin-rssapp-key:standin-rssapp-secret" when
// missing); others get 401. Feeds are kept in rssapp/feeds.json.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

static class RssApp
{
    public const string DefaultCredentials = "standin-rssapp-key:standin-rssapp-secret";
    const int ItemsPerFeed = 3;
    static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    public static void Map(RouteGroupBuilder group, string dir)
    {
        string keyFile = Path.Combine(dir, "api-key.txt"), feedsFile = Path.Combine(dir, "feeds.json");
        DataFile.Read(keyFile, DefaultCredentials + "\n");
        var gate = new object();

        bool Authorized(HttpContext ctx) =>
            ctx.Request.Headers.Authorization.ToString() == "Bearer " + DataFile.Read(keyFile, DefaultCredentials + "\n").Trim();
        JsonArray Feeds() => DataFile.ReadJson(feedsFile, "[]").AsArray();
        // The feed as the API gives it; its RSS address is on the server the request came to.
        JsonObject Public(HttpContext ctx, JsonNode feed) => new()
        {
            ["id"] = (string?)feed["id"],
            ["title"] = (string?)feed["title"],
            ["description"] = (string?)feed["description"],
            ["source_url"] = (string?)feed["source_url"],
            ["rss_feed_url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/rssapp/feeds/{(string?)feed["id"]}.xml",
        };

        group.MapGet("/v1/feeds", (HttpContext ctx, int? limit, int? offset) =>
        {
            if (!Authorized(ctx))
                return Results.Json(new { message = "Unauthorized" }, statusCode: 401);
            var feeds = Feeds();
            var page = feeds.Skip(offset ?? 0).Take(limit ?? 20).Select(f => (JsonNode)Public(ctx, f!)).ToArray();
            return Results.Json(new JsonObject { ["data"] = new JsonArray(page), ["total"] = feeds.Count });
        });

        group.MapPost("/v1/feeds", async ctx =>
        {
            if (!Authorized(ctx))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { message = "Unauthorized" });
                return;
            }
            JsonNode? body = null;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); } catch (System.Text.Json.JsonException) { }
            string? url = body?["url"]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)body["url"] : null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var source) || (source.Scheme != "http" && source.Scheme != "https"))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { message = "url: an absolute http(s) URL is required" });
                return;
            }
            string name = source.Segments.Select(s => s.Trim('/')).LastOrDefault(s => s != "") ?? source.Host;
            var feed = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N")[..16],
                ["title"] = $"{name} - {source.Host.Replace("www.", "")}",
                ["description"] = $"Posts of {url}",
                ["source_url"] = url,
                ["created_at"] = DateTime.UtcNow.ToString("O"),
            };
            lock (gate)
            {
                var feeds = Feeds();
                feeds.Add(feed);
                DataFile.WriteJson(feedsFile, feeds);
            }
            await ctx.Response.WriteAsJsonAsync(Public(ctx, feed));
        });

        // The feed itself, public as RSS.app's feed addresses are.
        group.MapGet("/feeds/{file}", (string file) =>
        {
            var feed = Feeds().FirstOrDefault(f => $"{(string?)f!["id"]}.xml" == file);
            if (feed == null)
                return Results.NotFound();
            var source = new Uri((string)feed["source_url"]!);
            var created = DateTime.Parse((string)feed["created_at"]!, null, System.Globalization.DateTimeStyles.RoundtripKind);
            string name = source.Segments.Select(s => s.Trim('/')).LastOrDefault(s => s != "") ?? source.Host;
            var items = Enumerable.Range(1, ItemsPerFeed).Select(n =>
            {
                string link = $"{source.GetLeftPart(UriPartial.Path).TrimEnd('/')}/posts/{n}";
                return new XElement("item",
                    new XElement("title", $"{name}: post {n}"),
                    new XElement("link", link),
                    new XElement("guid", link),
                    new XElement("description", $"Post {n} of {name} on {source.Host.Replace("www.", "")}"),
                    new XElement("category", source.Host.Replace("www.", "")),
                    new XElement(Dc + "creator", name),
                    new XElement("pubDate", created.AddHours(1 - n).ToString("R")));
            });
            var rss = new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
                new XElement("channel",
                    new XElement("title", (string?)feed["title"]),
                    new XElement("link", source.ToString()),
                    new XElement("description", (string?)feed["description"]),
                    items));
            return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + rss, "application/rss+xml; charset=utf-8");
        });
    }
}
