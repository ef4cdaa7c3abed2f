using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenleVia.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Services.AI;
using NorraRia.Datas.Common.Services.Translation;
using NorraRia.Datas.Configuration;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.AI;
using Xunit;

namespace BackEnd.Tests
{
    public class TranslationTests
    {
        private const string Model = "claude-3-5-haiku-20241022";

        [Fact]
        public async Task TranslateCallsTheMessagesApiAndTracksTokensAndCostsOfTheModel()
        {
            var (controller, handler, usage) = Build(_ => "Bonjour");

            var body = Body(await controller.TestTranslation(new TranslationTestRequest { Text = "Hello", TargetLanguage = "fr" }));

            Assert.Equal("Bonjour", body.GetProperty("translatedText").GetString());
            var request = Assert.Single(handler.Requests);
            Assert.Equal("http://claude.test/v1/messages", request.RequestUri!.ToString());
            Assert.Equal("key-1", request.Headers.GetValues("x-api-key").Single());
            var started = Assert.Single(usage.Inserted);
            Assert.Equal(("claude", Model, "translation"), (started.Provider, started.Model, started.RequestType));
            // Haiku: 1M input tokens at 1.00 and 200k output tokens at 5.00 per million, 0.92 EUR per USD, in cents
            var completed = usage.Updates.Last();
            Assert.Equal(1_200_000, completed["TotalTokens"]);
            Assert.Equal(184m, (decimal)completed["TotalCostCents"]!);
            Assert.Equal(true, completed["IsSuccess"]);
        }

        [Fact]
        public async Task CachedTranslationIsFoundAgainWhateverItsCaseAndSpacesUntilItsLanguageIsCleared()
        {
            var (controller, handler, _) = Build(_ => "Bonjour le monde");

            var first = Body(await controller.TestWithCache(new CachedTranslationTestRequest { RecordSetId = 7, Text = "Hello world", TargetLanguage = "fr" }));
            var second = Body(await controller.TestWithCache(new CachedTranslationTestRequest { RecordSetId = 7, Text = "  hello WORLD ", TargetLanguage = "fr" }));

            Assert.False(first.GetProperty("fromCache").GetBoolean());
            Assert.True(second.GetProperty("fromCache").GetBoolean());
            Assert.Equal("Bonjour le monde", second.GetProperty("translatedText").GetString());
            Assert.Single(handler.Requests);
            var stats = Body(await controller.GetCacheStats(7, "fr"));
            Assert.Equal(1, stats.GetProperty("cacheCount").GetInt32());
            Assert.Equal("[\"fr\"]", stats.GetProperty("activatedLanguages").GetRawText());

            await controller.ClearLanguageCache(7, "fr");
            Assert.False(Body(await controller.GetCacheStats(7, "fr")).GetProperty("cacheExists").GetBoolean());
        }

        [Fact]
        public async Task BatchIsSentByTensAndComesBackInTheOrderOfTheTexts()
        {
            // Answers each numbered line of the prompt with its text in capitals
            var (controller, handler, _) = Build(prompt => string.Join("\n",
                Regex.Matches(prompt, @"^(\d+)\. (.+)$", RegexOptions.Multiline).Select(m => $"{m.Groups[1]}. {m.Groups[2].Value.ToUpperInvariant()}")));
            var texts = Enumerable.Range(0, 23).Select(i => $"text {i}").ToList();

            var body = Body(await controller.TestBatchTranslation(new BatchTranslationTestRequest { Texts = texts, TargetLanguage = "fr" }));

            Assert.Equal(3, handler.Requests.Count);
            var items = body.GetProperty("items").EnumerateArray().ToList();
            Assert.Equal(Enumerable.Range(0, 23), items.Select(i => i.GetProperty("Index").GetInt32()));
            Assert.Equal(texts.Select(t => t.ToUpperInvariant()), items.Select(i => i.GetProperty("Text").GetString()));
        }

        private static JsonElement Body(IActionResult result) =>
            JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(result).Value);

        private static (TranslationTestController, ClaudeApi, UsageRows) Build(Func<string, string> answer)
        {
            var handler = new ClaudeApi(answer);
            var usage = new UsageRows();
            var providers = Options.Create(new AIProvidersConfiguration
            {
                Claude = new ClaudeProviderConfig { ApiKey = "key-1", BaseUrl = "http://claude.test/v1", Model = Model, MaxTokens = 1000, TimeoutSeconds = 30 }
            });
            var translation = Options.Create(new TranslationConfiguration());
            var tracking = new AIUsageTrackingService(usage, NullLogger<AIUsageTrackingService>.Instance);
            var provider = new ClaudeTranslationProvider(new HttpClient(handler), providers, translation,
                NullLogger<ClaudeTranslationProvider>.Instance, tracking);
            var config = DispatchProxy.Create<ITVToolsConfiguration, Medias>();
            ((Medias)(object)config).Dir = Directory.CreateTempSubdirectory("translation").FullName;
            return (new TranslationTestController(
                new TranslationService(translation, NullLogger<TranslationService>.Instance, provider),
                new TranslationCacheService(config, NullLogger<TranslationCacheService>.Instance),
                NullLogger<TranslationTestController>.Instance), handler, usage);
        }

        /// <summary>The messages API: answers the prompt of each request and counts the tokens.</summary>
        private class ClaudeApi(Func<string, string> answer) : HttpMessageHandler
        {
            public List<HttpRequestMessage> Requests { get; } = new();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests.Add(request);
                var prompt = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))
                    .RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
                var reply = new
                {
                    content = new[] { new { type = "text", text = answer(prompt) } },
                    usage = new { input_tokens = 1_000_000, output_tokens = 200_000 }
                };
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = JsonContent.Create(reply) };
            }
        }

        /// <summary>AIUsageMetrics rows as the repository is handed them.</summary>
        private class UsageRows : IAIUsageRepository
        {
            public List<AIUsageMetric> Inserted { get; } = new();
            public List<Dictionary<string, object?>> Updates { get; } = new();

            public Task<int> InsertAsync(AIUsageMetric metric)
            {
                Inserted.Add(metric);
                return Task.FromResult(Inserted.Count);
            }

            public Task UpdateAsync(Guid requestId, object updates)
            {
                Updates.Add(updates.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(updates)));
                return Task.CompletedTask;
            }

            public Task<AIUsageStats> GetDailyStatsAsync(DateTime date, string? provider = null) => throw new NotSupportedException();
            public Task<AIUsageStats> GetMonthlyStatsAsync(int year, int month, string? provider = null) => throw new NotSupportedException();
            public Task<List<AIUsageByModel>> GetStatsByModelAsync(DateTime startDate, DateTime endDate) => throw new NotSupportedException();
        }

        /// <summary>A configuration that knows only its medias folder.</summary>
        public class Medias : DispatchProxy
        {
            public string Dir = "";

            protected override object? Invoke(MethodInfo? method, object?[]? args) =>
                method!.Name == "get_MediasDir" ? Dir : throw new NotSupportedException(method.Name);
        }
    }
}
