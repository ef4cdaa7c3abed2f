/*
 * Tests the DataHub client and repository with no real network. The first test sends the client's
 * HttpClient through CentralServer, a handler that answers two central paths and returns 404 for
 * any other. It checks that the zip bundle the client downloads is unpacked under the local
 * record-set id (3), not the central one (7), and that an entry named with a parent-folder path
 * stays out of the cache tree. The second test checks how GenerateSourceHash normalizes a URL.
 * xUnit builds a new instance for each test, so each test gets its own temporary medias folder,
 * which Dispose deletes.
 */
using System.IO.Compression;
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Services.DataHub.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NSubstitute;
using Xunit;

namespace BackEnd.Tests
{
    public class DataHubTests : IDisposable
    {
        private readonly string _mediasDir = Directory.CreateTempSubdirectory("datahub").FullName;

        public void Dispose() => Directory.Delete(_mediasDir, true);

        private static byte[] Zip(params (string Name, string Content)[] entries)
        {
            using var stream = new MemoryStream();
            // leaveOpen is true so the MemoryStream outlives the archive: the zip's central
            // directory is written only when the archive is disposed, so ToArray must come after
            // this block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, content) in entries)
                {
                    // The writer is disposed before the next CreateEntry, because in Create mode
                    // only one entry stream can be open at a time.
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(content);
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public async Task TheCentralBundleIsUnpackedUnderTheLocalIdAndNoEntryLeavesItsFolder()
        {
            // The bundle is served only at /FenleVia/api/..., while the create answer gives the
            // relative "/api/...", so the test passes only if the client resolves bundleUrl under
            // the central URL's path prefix.
            var handler = new CentralServer(request => request.RequestUri!.AbsolutePath switch
            {
                "/FenleVia/api/data-hub/create-from-url" => new StringContent("""{"recordSetId":7,"bundleUrl":"/api/data-hub/cache-bundle/7","success":true}"""),
                "/FenleVia/api/data-hub/cache-bundle/7" => new ByteArrayContent(Zip(
                    ("recordset.json", """{"CacheUrl":"https://hub/medias/misc/cache/rss/7/a.png"}"""),
                    ("../escape.txt", "outside"))),
                _ => null
            });
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DataHub:CentralServerUrl"] = "https://hub.example/FenleVia",
                ["DataHub:ApiKey"] = "DATAHUB_key"
            }).Build();
            var factory = Substitute.For<IHttpClientFactory>();
            // NSubstitute returns null for any other client name, so the client must ask for
            // "DataHubClient" by that exact name.
            factory.CreateClient("DataHubClient").Returns(new HttpClient(handler));
            var config = Substitute.For<ITVToolsConfiguration>();
            config.MediasDir.Returns(_mediasDir);
            var client = new DataHubClientService(settings, config, NullLogger<DataHubClientService>.Instance, factory,
                Substitute.For<IRecordsetCacheRepository>(), Substitute.For<IRecordSetAdministrationService>(),
                new ApiKeyDecryptionService(NullLogger<ApiKeyDecryptionService>.Instance));

            var result = await client.CreateRecordSetOnCentralAsync("https://www.instagram.com/acme/", 3);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(7, result.Value!.RecordSetId);
            var localDir = Path.Combine(_mediasDir, "misc", "cache", "rss", "3");
            // The central "/rss/7/" in CacheUrl is expected to be rewritten to the local
            // "/rss/3/".
            Assert.Contains("/rss/3/a.png", File.ReadAllText(Path.Combine(localDir, "recordset.json")));
            // Joining "../escape.txt" onto the rss/3 folder would land in rss itself, so the
            // file's absence shows the entry was not written there.
            Assert.False(File.Exists(Path.Combine(_mediasDir, "misc", "cache", "rss", "escape.txt")));
        }

        [Fact]
        public void SourceHashIgnoresCaseSpacesAndTrailingSlashButNotThePath()
        {
            var hash = DataHubRepository.GenerateSourceHash("https://feeds.example/news");

            // The hash is expected to be 64 characters for any input.
            Assert.Equal(64, hash.Length);
            Assert.Equal(hash, DataHubRepository.GenerateSourceHash("  HTTPS://Feeds.Example/News/ "));
            Assert.NotEqual(hash, DataHubRepository.GenerateSourceHash("https://feeds.example/news/2"));
        }

        private sealed class CentralServer(Func<HttpRequestMessage, HttpContent?> answer) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var content = answer(request);
                // A null from the answer function means the path is unknown and becomes a 404 with
                // no body.
                return Task.FromResult(content == null
                    ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
            }
        }
    }
}
