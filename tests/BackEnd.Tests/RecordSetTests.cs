using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Security.Validation;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Models.RSS;
using Xunit;
using RecordSetSecurity = NorraRia.Datas.Configuration.SecurityConfiguration;

namespace BackEnd.Tests
{
    public class RecordSetTests
    {
        [Fact]
        public async Task Rss20FeedBecomesTVToolsItemsWithUtcDates()
        {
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
            Assert.Equal(new DateTime(2003, 6, 10, 2, 0, 0), result.Items[0].PublishDate);
            Assert.Equal(new DateTime(2003, 6, 11, 9, 30, 0), result.Items[1].PublishDate);
            Assert.Equal(2, System.Xml.Linq.XDocument.Parse(result.TransformedXml).Descendants("Item").Count());
            Assert.Contains("https://feeds.example/a.jpg", result.TransformedXml);
        }

        [Theory]
        [InlineData("http://127.0.0.1/feed.xml")]
        [InlineData("http://192.168.1.20/feed.xml")]
        [InlineData("file:///etc/passwd")]
        public async Task FeedUrlsToLocalOrPrivateHostsAreRefused(string url)
        {
            var validator = new UrlValidator(NullLogger<UrlValidator>.Instance);

            var result = await validator.ValidateAsync(url);

            Assert.False(result.IsValid && !result.IsBlocked);
        }

        [Fact]
        public void MediaUrlsWithBlockedExtensionsAreRefusedAndFeedUrlsMustBeHttp()
        {
            var validator = new SecurityValidator(Options.Create(new RecordSetSecurity()), NullLogger<SecurityValidator>.Instance);

            Assert.True(validator.ValidateMediaUrl("https://cdn.example/photo.jpg").IsValid);
            Assert.False(validator.ValidateMediaUrl("https://cdn.example/setup.exe").IsValid);
            Assert.True(validator.ValidateRssUrl("https://feeds.example/news.xml").IsValid);
            Assert.False(validator.ValidateRssUrl("ftp://feeds.example/news.xml").IsValid);
        }
    }
}
