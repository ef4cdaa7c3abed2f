using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Security.Http;
using NorraRia.Datas.Common.Security.Validation;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;
using NSubstitute;
using Xunit;
using RecordSetSecurity = NorraRia.Datas.Configuration.SecurityConfiguration;

namespace BackEnd.Tests
{
    public class RecordSetTests
    {
        [Fact]
        public async Task Rss20FeedBecomesTVToolsItemsWithUtcDates()
        {
            // The first item's date carries a +0200 offset and the second a GMT date. Only the
            // first item has an enclosure.
            const string feed = """
                <rss version="2.0"><channel><title>News</title>
                  <item><title>First</title><description>Body one</description><link>https://feeds.example/1</link>
                    <pubDate>Tue, 10 Jun 2003 04:00:00 +0200</pubDate>
                    <enclosure url="https://feeds.example/a.jpg" type="image/jpeg" length="10"/></item>
                  <item><title>Second</title><description>Body two</description><link>https://feeds.example/2</link>
                    <pubDate>Wed, 11 Jun 2003 09:30:00 GMT</pubDate></item>
                </channel></rss>
                """;

            var result = await new RssTransformService(NullLogger<RssTransformService>.Instance)
                .TransformAsync(new TransformRequest { SourceXml = feed, SourceType = "rss" });

            Assert.True(result.Success);
            Assert.Equal(new[] { "First", "Second" }, result.Items.Select(i => i.Title));
            // 04:00 at +0200 becomes 02:00 UTC, while 09:30 GMT stays 09:30.
            Assert.Equal(new DateTime(2003, 6, 10, 2, 0, 0), result.Items[0].PublishDate);
            Assert.Equal(new DateTime(2003, 6, 11, 9, 30, 0), result.Items[1].PublishDate);
            // TransformedXml holds one Item element per feed item.
            Assert.Equal(2, System.Xml.Linq.XDocument.Parse(result.TransformedXml).Descendants("Item").Count());
            // The enclosure's URL is kept in the transformed XML.
            Assert.Contains("https://feeds.example/a.jpg", result.TransformedXml);
        }

        /// <summary>The pipeline's media step on its own: its cache rule.</summary>
        [Fact]
        public async Task AnItemsImageIsDownloadedIntoTheRecordSetCacheRewrittenAndNotFetchedAgain()
        {
            // A fresh medias folder for this test, deleted at its end.
            string mediasDir = Directory.CreateTempSubdirectory("medias").FullName;
            var config = Substitute.For<ITVToolsConfiguration>();
            config.MediasDir.Returns(mediasDir);
            var images = new Images();
            var factory = Substitute.For<IHttpClientFactory>();
            // Each call for the "SecureDownload" client returns a new HttpClient over the same
            // Images handler, so every download is counted and none reaches the network.
            factory.CreateClient("SecureDownload").Returns(_ => new HttpClient(images));
            // One UrlValidator instance is given to both the download service and the processor.
            var validator = new UrlValidator(NullLogger<UrlValidator>.Instance);
            // ISecureHttpClient is only a bare substitute here. The request count asserted below
            // shows the image came through the factory's client.
            var processor = new RssMediaProcessor(NullLogger<RssMediaProcessor>.Instance,
                new SecureDownloadService(Substitute.For<ISecureHttpClient>(), validator, factory, Options.Create(new RecordSetSecurity()), NullLogger<SecureDownloadService>.Instance),
                new RssMediaMappingService(config), config, validator);
            const string xml = "<TVToolsDatas><Items><Item><Enclosure>https://tvtools.local/img/a.jpg</Enclosure></Item></Items></TVToolsDatas>";

            // Both calls use the same XML and RecordSet 7. The second one must find the file the
            // first one stored.
            var first = await processor.ProcessMediaAndUpdateXmlAsync(xml, 7, new RssMediaProcessingOptions { MaxItems = 1 });
            var again = await processor.ProcessMediaAndUpdateXmlAsync(xml, 7, new RssMediaProcessingOptions { MaxItems = 1 });

            string path = XDocument.Parse(first).Descendants("Enclosure").Single().Value;
            // The enclosure is rewritten to a TVTCloud path under RecordSet 7's cache folder, with
            // a media_ file name.
            Assert.StartsWith("TVTCloud:Medias/misc/cache/rss/7/media_", path);
            // The stored file holds "jpg", the body Images served, so the file is the download
            // itself.
            Assert.Equal("jpg", File.ReadAllText(Path.Combine(mediasDir, "misc", "cache", "rss", "7", path.Split('/').Last())));
            Assert.Equal(first, again);
            // Identical XML from both calls and a single request prove the second call reused the
            // cached file.
            Assert.Equal(1, images.Requests);
            Directory.Delete(mediasDir, true);
        }

        /// <summary>A media host: every URL is a small JPEG.</summary>
        private sealed class Images : HttpMessageHandler
        {
            /// <summary>
            /// A public field the test reads after both processing calls.
            /// </summary>
            public int Requests;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests++;
                // Every request gets 200 with the body "jpg" and an image/jpeg content type.
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("jpg", null, "image/jpeg") });
            }
        }

        /// <summary>
        /// The loopback address, localhost, a private-range address and a file: URL.
        /// </summary>
        [Theory]
        [InlineData("http://127.0.0.1/feed.xml")]
        [InlineData("http://localhost/feed.xml")]
        [InlineData("http://192.168.1.20/feed.xml")]
        [InlineData("file:///etc/passwd")]
        public async Task FeedUrlsToLocalOrPrivateHostsAreRefused(string url)
        {
            var validator = new UrlValidator(NullLogger<UrlValidator>.Instance);

            var result = await validator.ValidateAsync(url);

            // A refusal counts as either an invalid result or a blocked one, so the test passes on
            // either.
            Assert.False(result.IsValid && !result.IsBlocked);
        }

        [Fact]
        public void MediaUrlsWithBlockedExtensionsAreRefusedAndFeedUrlsMustBeHttp()
        {
            // Uses the default SecurityConfiguration.
            var validator = new SecurityValidator(Options.Create(new RecordSetSecurity()), NullLogger<SecurityValidator>.Instance);

            Assert.True(validator.ValidateMediaUrl("https://cdn.example/photo.jpg").IsValid);
            // The .exe extension is refused while .jpg passes.
            Assert.False(validator.ValidateMediaUrl("https://cdn.example/setup.exe").IsValid);
            Assert.True(validator.ValidateRssUrl("https://feeds.example/news.xml").IsValid);
            // An ftp: feed URL is refused.
            Assert.False(validator.ValidateRssUrl("ftp://feeds.example/news.xml").IsValid);
        }
    }
}
