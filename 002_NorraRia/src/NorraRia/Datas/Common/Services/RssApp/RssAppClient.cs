/*
 * Calls the RSS.app HTTP API to create a feed from a page address and to list all feeds of the
 * account. Every request goes through SendAsync inside the distributed rate limiter's
 * ExecuteWithRateLimitAsync. SendAsync throws on a non-success status, with the reply body in the
 * message. JSON replies are mapped to RssAppFeed by ReadFeed. The constructor fixes the
 * HttpClient, its base address and the bearer credentials once, and derives IsDataHubMode from
 * configuration.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Helpers;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.RssApp.Models;
using NorraRia.Datas.Common.Services.Utilities;

namespace NorraRia.Datas.Common.Services.RssApp
{
    /// <summary>
    /// Client de l'API RSS.app ; chaque appel passe par le limiteur de débit distribué
    /// </summary>
    public class RssAppClient : IRssAppClient
    {
        /// <summary>
        /// Sent as the limit of each listing request; the offset advances by the number of feeds
        /// already read.
        /// </summary>
        private const int PageSize = 100;
        private readonly HttpClient _httpClient;
        private readonly DistributedRssAppRateLimiter _rateLimiter;
        private readonly ILogger<RssAppClient> _logger;

        public bool IsDataHubMode { get; }

        public RssAppClient(
            HttpClient httpClient,
            IHttpClientFactory httpClientFactory,
            IOptions<RssAppSettings> settings,
            DistributedRssAppRateLimiter rateLimiter,
            IConfiguration configuration,
            ILogger<RssAppClient> logger)
        {
            _rateLimiter = rateLimiter;
            _logger = logger;

            // Sans adresse dans les réglages ni dans le client reçu : le client nommé "RssAppClient"
            var rssAppSettings = settings.Value;
            // The injected client is kept when the settings give a BaseUrl or when it already has
            // a base address. Otherwise the named client is used.
            _httpClient = !string.IsNullOrEmpty(rssAppSettings.BaseUrl) || httpClient.BaseAddress != null
                ? httpClient
                : httpClientFactory.CreateClient("RssAppClient");
            if (!string.IsNullOrEmpty(rssAppSettings.BaseUrl))
            {
                // The trailing slash makes relative paths append: a base ending in /v1 becomes
                // /v1/, so "feeds" resolves under v1 instead of replacing it.
                _httpClient.BaseAddress = new Uri(rssAppSettings.BaseUrl.TrimEnd('/') + "/");
            }

            // L'API attend "Bearer clé:secret" ; la clé peut aussi venir des secrets
            var apiKey = string.IsNullOrEmpty(rssAppSettings.ApiKey)
                ? SecretConfigurationHelper.GetRssAppApiKey(configuration)
                : rssAppSettings.ApiKey;
            // The key from the settings wins over the one from the secrets helper. With no key at
            // all, no Authorization header is set.
            if (!string.IsNullOrEmpty(apiKey))
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", $"{apiKey}:{rssAppSettings.ApiSecret}");
            }

            // Même règle que le client DataHub : un serveur non central avec une adresse centrale
            IsDataHubMode = !configuration.GetValue<bool>("DataHub:IsDataHubServer", false)
                && !string.IsNullOrEmpty(configuration["DataHub:CentralServerUrl"]);
        }

        /// <summary>
        /// Detection of addresses that need RSS.app is delegated to SocialMediaDetector.
        /// </summary>
        public bool RequiresRssApp(string url) => SocialMediaDetector.RequiresRssApp(url);

        public async Task<RssAppCreateFeedResponse> CreateFeedAsync(string url, int? recordSetId = null)
        {
            try
            {
                // The request body is the JSON object {"url": ...}.
                var body = new StringContent(JsonSerializer.Serialize(new { url }), Encoding.UTF8, "application/json");
                // The rate-limiter label names the RecordSet, or "new" when no id is given.
                var json = await _rateLimiter.ExecuteWithRateLimitAsync(
                    () => SendAsync(HttpMethod.Post, "feeds", body),
                    $"RSS.app CreateFeed (RecordSet {recordSetId?.ToString() ?? "new"})");

                // A reply that is not JSON throws here and ends in the failure response below.
                using var doc = JsonDocument.Parse(json);
                var feed = ReadFeed(doc.RootElement);
                // When the reply has no source_url, the requested address is kept.
                feed.SourceUrl ??= url;
                // The creation time is set locally to now rather than read from the reply.
                feed.CreatedAt = DateTime.UtcNow;
                _logger.LogInformation("RSS.app feed {Id} created for {Url}", feed.Id, url);
                return new RssAppCreateFeedResponse { Success = true, Feed = feed, Message = "Feed created" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RSS.app feed creation failed for {Url}", url);
                // Failures are returned, not thrown: callers must check Success and read Error.
                return new RssAppCreateFeedResponse { Success = false, Error = ex.Message };
            }
        }

        public async Task<List<RssAppFeed>> GetAllFeedsAsync()
        {
            // Example with 250 feeds: offsets 0, 100 and 200 give counts 100, 200 and 250, and the
            // loop stops at 250.
            var feeds = new List<RssAppFeed>();
            int total;
            do
            {
                var json = await _rateLimiter.ExecuteWithRateLimitAsync(
                    () => SendAsync(HttpMethod.Get, $"feeds?limit={PageSize}&offset={feeds.Count}", null),
                    "RSS.app ListFeeds");

                using var doc = JsonDocument.Parse(json);
                // A reply without "data" throws out of this method; unlike CreateFeedAsync,
                // nothing catches it here.
                var page = doc.RootElement.GetProperty("data").EnumerateArray().Select(ReadFeed).ToList();
                // Without "total", the total is the count after this page, so the loop stops after
                // one page.
                total = doc.RootElement.TryGetProperty("total", out var t) ? t.GetInt32() : feeds.Count + page.Count;
                feeds.AddRange(page);
                // An empty page ends the loop even if total promises more, which prevents an
                // endless loop.
                if (page.Count == 0)
                    break;
            }
            while (feeds.Count < total);

            return feeds;
        }

        private async Task<string> SendAsync(HttpMethod method, string path, HttpContent? content)
        {
            using var request = new HttpRequestMessage(method, path) { Content = content };
            using var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that an error message can include it.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"RSS.app {method} {path}: {(int)response.StatusCode} {text}");
            }
            return text;
        }

        private static RssAppFeed ReadFeed(JsonElement e)
        {
            // Missing properties and values that are not strings, such as a numeric id, read as
            // null.
            string? Get(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var sourceUrl = Get("source_url");
            return new RssAppFeed
            {
                Id = Get("id"),
                Title = Get("title"),
                Description = Get("description"),
                SourceUrl = sourceUrl,
                RssFeedUrl = Get("rss_feed_url"),
                Platform = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ? uri.Host.Replace("www.", "") : null
            };
        }
    }
}
