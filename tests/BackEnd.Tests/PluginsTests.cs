/*
 * Tests two plugin managers. The first test registers three built-in transforms on
 * RssPluginManager and runs them over a small podcast feed. It expects the report to list only the
 * two that applied, in order, and the final document to carry the resolved enclosure URL, a
 * duration in seconds and a channel description, while the input XDocument stays unchanged. The
 * second test gives UnifiedPluginManager three external plugins through a substituted loader and
 * expects ExecutePluginsAsync to pass each plugin's output to the next by descending priority. A
 * plugin whose output is not a string is skipped in that chain but still counted as a success.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Transforms;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;
using NorraRia.Datas.Common.Services.Plugins;
using NSubstitute;
using TVTools.Plugins.Interfaces;
using Xunit;

namespace BackEnd.Tests
{
    public class PluginsTests
    {
        [Fact]
        public async Task TransformPluginsChainByPriorityOnAPodcastFeed()
        {
            var manager = new RssPluginManager(NullLogger<RssPluginManager>.Instance);
            manager.RegisterPlugin(new MalformedRssFixerPlugin());
            manager.RegisterPlugin(new ITunesRssPlugin());
            manager.RegisterPlugin(new WebContentEnricherPlugin(Substitute.For<IHttpClientFactory>(), NullLogger<WebContentEnricherPlugin>.Instance));
            var feed = XDocument.Parse("""
                <rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd"><channel>
                  <title>Show</title><link>https://podcasts.example/</link>
                  <item><title>Ep 1</title><description>First episode</description>
                    <enclosure url="/media/ep1.mp3" type="audio/mpeg" length="1"/><itunes:duration>01:02:03</itunes:duration></item>
                </channel></rss>
                """);

            var report = await manager.ApplyTransformsWithReportAsync(feed,
                new RssTransformContext { SourceUrl = "https://podcasts.example/feed.xml" });

            // The web-content enricher is registered with a substitute HttpClientFactory, and the
            // test expects it to be absent from the report.
            Assert.Equal(new[] { "malformed-rss-fixer", "itunes-rss-transform" }, report.TransformDetails.Select(d => d.PluginId));
            Assert.Equal(2, report.PluginsAppliedCount);
            var item = report.FinalDocument.Descendants("item").Single();
            Assert.Equal("https://podcasts.example/media/ep1.mp3", item.Element("enclosure")!.Attribute("url")!.Value);
            // 01:02:03 gives 1 × 3600 + 2 × 60 + 3 = 3723 seconds.
            Assert.Equal("3723", item.Elements("tvtools-metadata").Single(e => (string?)e.Attribute("type") == "duration").Attribute("seconds")!.Value);
            Assert.False(string.IsNullOrWhiteSpace(report.FinalDocument.Root!.Element("channel")!.Element("description")?.Value));
            // The description exists only in FinalDocument, so the transforms must work on a copy
            // of the input feed.
            Assert.Null(feed.Root!.Element("channel")!.Element("description"));
        }

        [Fact]
        public async Task ExternalPluginsRunByDescendingPriorityAndBadOutputIsSkipped()
        {
            var loader = Substitute.For<IPluginLoader>();
            // Priorities 20, 15 and 10 give the order high, bad, low: "feed" becomes "feed+high",
            // bad returns 42 and is ignored, and low then appends to "feed+high".
            var plugins = new[] { Plugin("low", 10, "+low"), Plugin("high", 20, "+high"), Plugin("bad", 15, 42) };
            loader.LoadPluginsAsync().Returns(plugins);
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Plugins:EnableExternalPlugins"] = "true" }).Build();
            var manager = new UnifiedPluginManager(new ServiceCollection().BuildServiceProvider(), config,
                NullLogger<UnifiedPluginManager>.Instance, loader);

            await manager.InitializeAsync();
            var output = await manager.ExecutePluginsAsync(ProcessingStage.PostProcessing, "feed", new UniversalPluginContext());

            Assert.Equal("feed+high+low", output);
            Assert.Equal(3, manager.GetAllInternalPlugins().Count());
            // ProcessAsync reports success for "bad", so the statistics still count it once even
            // though its output was dropped.
            Assert.Equal(1, manager.GetStatistics()["bad"].SuccessCount);
        }

        private static IRssUniversalPlugin Plugin(string id, int priority, object suffix)
        {
            var plugin = Substitute.For<IRssUniversalPlugin>();
            plugin.PluginId.Returns(id);
            plugin.Priority.Returns(priority);
            plugin.IsEnabled.Returns(true);
            plugin.SupportedStages.Returns(ProcessingStage.PostProcessing);
            plugin.CanProcess(Arg.Any<object>(), Arg.Any<UniversalPluginContext>()).Returns(true);
            // A string suffix is appended to the incoming data (call[0]); any other suffix is
            // returned as the output itself.
            plugin.ProcessAsync(Arg.Any<object>(), Arg.Any<UniversalPluginContext>()).Returns(call =>
                PluginResult.CreateSuccess(suffix is string s ? (string)call[0] + s : suffix));
            return plugin;
        }
    }
}
