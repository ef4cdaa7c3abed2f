using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The translation test routes of the program, Claude reached at the outside stand-in.</summary>
    public class TranslationTests : IClassFixture<ProgramHost>
    {
        /// <summary>
        /// Appended to a one-column SELECT, this picks the row with the highest Id. Tests run one
        /// at a time, so that is the call just made.
        /// </summary>
        private const string Last = " FROM AIUsageMetrics WHERE Id = (SELECT MAX(Id) FROM AIUsageMetrics)";
        private const int RecordSet = 97531; // a cache folder of its own in the run's shared medias folder
        private readonly ProgramHost _host;
        /// <summary>
        /// Made on first use, per test instance, like the spoke client in RecordSetJobTests.
        /// </summary>
        private HttpClient? _client;

        public TranslationTests(ProgramHost host) => _host = host;

        [Fact]
        public async Task TranslateCallsClaudeWithTheShippedModelAndTracksItsTokensAndCosts()
        {
            var body = await PostAsync("translate", new { Text = "Hello", TargetLanguage = "fr" });

            Assert.Equal("[fr] Hello", body.GetProperty("translatedText").GetString());
            // The model name stored with the call is the one the program ships with.
            Assert.Equal("claude-sonnet-4-5-20250929", _host.Database.Execute("SELECT Model" + Last));
            Assert.True(Convert.ToBoolean(_host.Database.Execute("SELECT IsSuccess" + Last)));
            decimal input = Convert.ToDecimal(_host.Database.Execute("SELECT InputTokens" + Last));
            // With, say, 10 input tokens and the 3 output tokens: (10 × 3.00 + 3 × 15.00) × 0.92 /
            // 10 000 = 0.0069 cents. The stored cost is compared to four decimals.
            decimal output = Convert.ToDecimal(_host.Database.Execute("SELECT OutputTokens" + Last));
            Assert.Equal(3, output); // "[fr] Hello", a token for each 4 characters at the stand-in
            // Sonnet 4.5: 3.00 and 15.00 USD per million tokens, 0.92 EUR per USD, in cents
            Assert.Equal((input * 3.00m + output * 15.00m) * 0.92m / 10_000m, Convert.ToDecimal(_host.Database.Execute("SELECT TotalCostCents" + Last)), 4);
        }

        [Fact]
        public async Task BatchIsSentByTensAndComesBackInTheOrderOfTheTexts()
        {
            // 23 texts sent by tens make batches of 10, 10 and 3: three calls, so three new metric
            // rows.
            var texts = Enumerable.Range(0, 23).Select(i => $"text {i}").ToList();
            // The count is read first, because the shared database already holds the rows of
            // earlier tests.
            int calls = Convert.ToInt32(_host.Database.Execute("SELECT COUNT(*) FROM AIUsageMetrics"));

            var items = (await PostAsync("batch", new { Texts = texts, TargetLanguage = "fr" })).GetProperty("items").EnumerateArray().ToList();

            Assert.Equal(calls + 3, Convert.ToInt32(_host.Database.Execute("SELECT COUNT(*) FROM AIUsageMetrics")));
            // Indices come back 0 to 22 in sequence, each paired with its own translated text.
            Assert.Equal(Enumerable.Range(0, 23), items.Select(i => i.GetProperty("Index").GetInt32()));
            Assert.Equal(texts.Select(t => "[fr] " + t), items.Select(i => i.GetProperty("Text").GetString()));
        }

        [Fact]
        public async Task TextsOfSeveralLinesComeBackWholeAndLanguageCodesAreTakenWhateverTheirCase()
        {
            // "EN" in capitals still yields the lowercase "[en]" prefix, and the source language
            // is left to "auto".
            var items = (await PostAsync("batch", new { Texts = new[] { "One\nTwo", "Three" }, TargetLanguage = "EN", SourceLanguage = "auto" })).GetProperty("items");
            // The embedded newline survives, so a multi-line text stays one item with one index.
            Assert.Equal(new[] { (0, "[en] One\nTwo"), (1, "[en] Three") }, items.EnumerateArray().Select(i => (i.GetProperty("Index").GetInt32(), i.GetProperty("Text").GetString()!)));

            // Calls the service from the program's container directly. It returns the title and
            // the description translated as a pair.
            var translation = _host.Get<NorraRia.Datas.Common.Services.Translation.ITranslationService>(out var scope);
            using (scope)
                Assert.Equal(("[fr] Title", "[fr] One\nTwo"), await translation.TranslateTitleAndDescriptionAsync("Title", "One\nTwo", "fr"));
        }

        [Fact]
        public async Task OnAnApiErrorTranslateAndBatchGiveBackTheOriginalTextAndDetectionEnglish()
        {
            string keyFile = Path.Combine(_host.Outside.DataDir, "claude", "api-key.txt");
            string key = File.ReadAllText(keyFile);
            File.WriteAllText(keyFile, "another-key");
            try
            {
                // On the error, translate returns the input text unchanged instead of failing.
                Assert.Equal("Hello", (await PostAsync("translate", new { Text = "Hello", TargetLanguage = "fr" })).GetProperty("translatedText").GetString());
                var items = (await PostAsync("batch", new { Texts = new[] { "Hello", "World" }, TargetLanguage = "fr" })).GetProperty("items");
                Assert.Equal(new[] { "Hello", "World" }, items.EnumerateArray().Select(i => i.GetProperty("Text").GetString()));
                // Detection falls back to "en" even for French text.
                Assert.Equal("en", (await PostAsync("detect-language", new { Text = "Le chat est sur la table" })).GetProperty("detectedLanguage").GetString());
            }
            finally
            {
                File.WriteAllText(keyFile, key);
            }
        }

        [Fact]
        public async Task CachedTranslationIsFoundAgainWhateverItsCaseAndSpacesUntilItsLanguageIsCleared()
        {
            var first = await PostAsync("cache/test", new { RecordSetId = RecordSet, Text = "Hello world", TargetLanguage = "fr" });
            // This text differs only in case and surrounding spaces, yet it is found in the cache,
            // so the cache key ignores both.
            var second = await PostAsync("cache/test", new { RecordSetId = RecordSet, Text = "  hello WORLD ", TargetLanguage = "fr" });

            Assert.False(first.GetProperty("fromCache").GetBoolean());
            Assert.True(second.GetProperty("fromCache").GetBoolean());
            // The cached text is the first call's translation, with its original casing.
            Assert.Equal("[fr] Hello world", second.GetProperty("translatedText").GetString());
            var client = await ClientAsync();
            string stats = $"/FenleVia/api/translation/test/cache/stats?recordSetId={RecordSet}&targetLanguage=fr";
            // Both calls produced a single cache entry for this RecordSet and language.
            Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>(stats)).GetProperty("cacheCount").GetInt32());
            (await client.DeleteAsync($"/FenleVia/api/translation/test/cache/clear?recordSetId={RecordSet}&targetLanguage=fr")).EnsureSuccessStatusCode();
            // After the clear, the cache for fr no longer exists at all, not merely empty.
            Assert.False((await client.GetFromJsonAsync<JsonElement>(stats)).GetProperty("cacheExists").GetBoolean());
        }

        /// <summary>A client of a DataHub spoke, whose key the routes ask for.</summary>
        private async Task<HttpClient> ClientAsync() => _client ??= await _host.SpokeAsync("spoke-" + Guid.NewGuid().ToString("N")[..8]);

        /// <summary>
        /// Posts to a route under the translation test base. A failing status fails the test, with
        /// the body as the message; otherwise the parsed JSON root is returned.
        /// </summary>
        private async Task<JsonElement> PostAsync(string route, object request)
        {
            var response = await (await ClientAsync()).PostAsJsonAsync("/FenleVia/api/translation/test/" + route, request);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return JsonDocument.Parse(body).RootElement;
        }
    }
}
