/*
 * Drives the media and database-file routes over HTTP as one user whose token the fixture creates
 * once. MediaHost seeds MediaItems rows with SQL: a medias root with MediaJobs, and a databases
 * root with Agence (menu.xml, Sub/news.xml) and MediaShared (board.xml). Uploads go through
 * validate, two chunks, then finalize, and return the new asset id. The tests check downloads and
 * thumbnails, the transcoding queue, multipart batches, path restrictions, searches, tree paths
 * and refusals outside the user's folders. Files the tests need on disk are written under
 * ProgramHost.MediasDir with the backslash-joined names.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using NorraRia.Models.Users;
using SkiaSharp;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The media jobs through the program's routes, signed in as a user with media and database
    /// rights who starts in "MediaJobs" of the medias and in "Agence" of the databases. On Linux
    /// the media files keep the backslashes the code joins them with in their names.
    /// </summary>
    public class MediaJobTests : IClassFixture<MediaJobTests.MediaHost>
    {
        private readonly MediaHost _host;
        /// <summary>
        /// xUnit builds a new test class instance per test, so each test gets a new client carrying
        /// the fixture's one token.
        /// </summary>
        private readonly HttpClient _client;

        public MediaJobTests(MediaHost host)
        {
            _host = host;
            _client = host.Client(host.Token);
        }

        /// <summary>The program, with the media tree the tests use and the user's token.</summary>
        public class MediaHost : ProgramHost, IAsyncLifetime
        {
            /// <summary>
            /// Five values come from parameters; company 1 and the current time are fixed, so every
            /// seeded row belongs to company 1.
            /// </summary>
            private const string AddItem = "INSERT INTO MediaItems (type, level, name, title, dirType, company_ID, lastModified) VALUES (@p0, @p1, @p2, @p3, @p4, 1, GETDATE())";
            public int Medias, Videos, Agence, Menu, News, Shared, Board;
            public string Token = "";

            /// <summary>
            /// The title is set to the name; the returned id serves as the level of child rows.
            /// </summary>
            public int Add(int type, int level, string name, int dirType) =>
                StoredProcedureTests.Add(Database, AddItem, type, level, name, name, dirType);

            /// <summary>
            /// Runs once before the class's tests. dirType 1 rows are folders and 0 rows files;
            /// type 1 rows belong to the media tree and type 5 rows to the databases tree. The user
            /// starts at MediaJobs and Agence, which leaves MediaShared and any other media folder
            /// outside her folders.
            /// </summary>
            public async Task InitializeAsync()
            {
                Medias = Add(1, 0, "", 1);
                Videos = Add(1, Medias, "MediaJobs", 1);
                int databases = Add(5, 0, "", 1);
                Agence = Add(5, databases, "Agence", 1);
                Menu = Add(5, Agence, "menu.xml", 0);
                News = Add(5, Add(5, Agence, "Sub", 1), "news.xml", 0);
                Shared = Add(5, databases, "MediaShared", 1);
                Board = Add(5, Shared, "board.xml", 0);
                // webAccessRights: bit 1 databases, bit 20 medias.
                Token = await TokenAsync(new TVTUser { Name = "ann", email = "ann@media.example", webAccessRights = (1 << 1) | (1 << 20), startingLevelVideos = Videos, startingLevelDatabase = Agence });
            }

            /// <summary>
            /// The seeded rows are left in place; nothing is released.
            /// </summary>
            public Task DisposeAsync() => Task.CompletedTask;
        }

        /// <summary>
        /// Fails the test with the status code and body when the call did not succeed, otherwise
        /// parses the body.
        /// </summary>
        private static async Task<JsonElement> Json(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// A 64x48 image of one colour; test 318 relies on this size.
        /// </summary>
        private static byte[] Png(SKColor color)
        {
            using var bitmap = new SKBitmap(64, 48);
            bitmap.Erase(color);
            return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        /// <summary>
        /// Draws one 200x100 page with a blue circle. The using block ends the document, so the
        /// stream holds the whole PDF before it is read.
        /// </summary>
        private static byte[] Pdf()
        {
            var stream = new MemoryStream();
            using (var document = SKDocument.CreatePdf(stream))
            {
                document.BeginPage(200, 100).DrawCircle(100, 50, 40, new SKPaint { Color = SKColors.Blue });
                document.EndPage();
            }
            return stream.ToArray();
        }

        /// <summary>Validates, sends in two chunks and finalizes an upload; returns the new asset's id.</summary>
        private async Task<int> UploadAsync(string fileName, byte[] content, int directory)
        {
            var validation = await Json(await _client.PostAsJsonAsync("/Media/upload/validate", new { TargetDirectoryId = directory, Files = new[] { new { FileName = fileName } } }));
            Assert.True(validation.GetProperty("Success").GetBoolean(), validation.ToString());
            // One Guid names the upload in both chunks and again as UploadId at finalize.
            string guid = Guid.NewGuid().ToString("N");
            // Integer halving splits 13 bytes into 6 and 7; the 12-byte clip goes as 6 and 6.
            int half = content.Length / 2;
            for (int index = 0; index < 2; index++)
            {
                // Each chunk is a form with the bytes under "file" and JSON metadata giving its
                // Index out of TotalCount 2.
                var chunk = new MultipartFormDataContent
                {
                    { new ByteArrayContent(index == 0 ? content[..half] : content[half..]), "file", "blob" },
                    { new StringContent(JsonSerializer.Serialize(new { FileGuid = guid, FileName = fileName, Index = index, TotalCount = 2 })), "chunkMetadata" }
                };
                await Json(await _client.PostAsync("/Media/upload/chunk", chunk));
            }
            var finalized = await Json(await _client.PostAsJsonAsync("/Media/upload/finalize", new { UploadId = guid, FileName = fileName, TargetDirectoryId = directory }));
            // Only the first finalized file's id is returned, since one file is uploaded per call.
            return finalized.GetProperty("Files")[0].GetProperty("FileId").GetInt32();
        }

        [Fact]
        public async Task AnUploadedPngAndPdfDownloadByAssetIdWithTheirThumbnails()
        {
            foreach (var (name, content) in new[] { ("photo.png", Png(SKColors.Red)), ("report.pdf", Pdf()) })
            {
                int id = await UploadAsync(name, content, _host.Videos);

                // The asset route must return the uploaded bytes unchanged, for both the PNG and
                // the PDF.
                var file = await _client.GetAsync($"/Media/download/download/asset/{id}");
                Assert.Equal(HttpStatusCode.OK, file.StatusCode);
                Assert.Equal(content, await file.Content.ReadAsByteArrayAsync());
                var thumbnail = await _client.GetAsync($"/Media/download/download/asset/{id}/thumbnail");
                Assert.Equal(HttpStatusCode.OK, thumbnail.StatusCode);
                Assert.StartsWith("image/", thumbnail.Content.Headers.ContentType!.MediaType);
                // The item routes refresh the thumbnail of the file they describe.
                File.Delete(Path.Combine(ProgramHost.MediasDir, $@"videos\MediaJobs\temp\{name.Replace('.', '_')}.jpg"));
                // Reading the item rebuilds the thumbnail deleted above, so the thumbnail route
                // answers 200 again.
                await Json(await _client.GetAsync($"/Database/file/{id}"));
                Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/Media/download/download/asset/{id}/thumbnail")).StatusCode);
            }

            // A png over its folder's size limit that is not reduced keeps its own size.
            int small = _host.Add(1, _host.Videos, "Small", 1);
            // The folder Small is given a 32x24 size limit, smaller than the 64x48 image.
            _host.Database.Execute($"UPDATE MediaItems SET sizex = 32, sizey = 24 WHERE compteur = {small}");
            int big = await UploadAsync("big.png", Png(SKColors.Red), small);
            // Both sizes are read from the new row and joined as "64x48", so the upload keeps its
            // own size.
            Assert.Equal("64x48", $"{_host.Database.Execute($"SELECT sizex FROM MediaItems WHERE compteur = {big}")}x{_host.Database.Execute($"SELECT sizey FROM MediaItems WHERE compteur = {big}")}");
        }

        [Fact]
        public async Task AVideoUploadedIntoATranscodingFolderIsQueuedForTranscoding()
        {
            int films = _host.Add(1, _host.Videos, "Films", 1);
            _host.Database.Execute($"UPDATE MediaItems SET paramSEI = '1,262144' WHERE compteur = {films}"); // var1: transcode what is put here

            // The 12-byte body is the upload; the test checks only how the upload is recorded and
            // queued.
            int id = await UploadAsync("clip.mp4", new byte[] { 0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'m', (byte)'p', (byte)'4', (byte)'2' }, films);

            // The new row must sit in Films with encoded = 2.
            Assert.Equal(films, _host.Database.Execute($"SELECT level FROM MediaItems WHERE compteur = {id} AND encoded = 2"));
            // An undone job row must point at the file's full path under videos\MediaJobs\Films.
            Assert.Equal(Path.Combine(ProgramHost.MediasDir, @"videos\MediaJobs\Films\clip.mp4"), _host.Database.Execute($"SELECT s1 FROM jobs WHERE numID = {id} AND doneJob = 0"));
        }

        [Fact]
        public async Task ABatchStreamsEachAssetAndAnErrorPartForABadId()
        {
            byte[] green = Png(SKColors.Green), pdf = Pdf();
            int first = await UploadAsync("green.png", green, _host.Videos);
            int second = await UploadAsync("batch.pdf", pdf, _host.Videos);

            // A missing id in the middle of the batch yields an error part in its place; the other
            // parts still come back in request order.
            var response = await _client.PostAsJsonAsync("/Media/download/download/batch", new { Assets = new[] { new { Id = first }, new { Id = 999999 }, new { Id = second } } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The boundary comes from the response's Content-Type; Single throws if it is absent.
            var boundary = response.Content.Headers.ContentType!.Parameters.Single(p => p.Name == "boundary").Value!;
            var reader = new MultipartReader(boundary, await response.Content.ReadAsStreamAsync());
            var parts = new List<(string Type, string Asset, byte[] Body)>();
            // ReadNextSectionAsync returns null after the last part, which ends the loop.
            for (var part = await reader.ReadNextSectionAsync(); part != null; part = await reader.ReadNextSectionAsync())
            {
                var body = new MemoryStream();
                await part.Body.CopyToAsync(body);
                // Each part names its asset in an X-Asset-Id header, including the error part for
                // 999999.
                parts.Add((part.ContentType!, part.Headers!["X-Asset-Id"].ToString(), body.ToArray()));
            }
            Assert.Equal(new[] { ("image/x-png", first.ToString()), ("application/json", "999999"), ("application/pdf", second.ToString()) }, parts.Select(p => (p.Type, p.Asset)));
            Assert.Equal(green, parts[0].Body);
            // TrimEnd drops trailing whitespace after the error JSON before the compare.
            Assert.Equal("{\"error\":\"Média non trouvé ou non autorisé\",\"assetId\":\"999999\"}", Encoding.UTF8.GetString(parts[1].Body).TrimEnd());
            Assert.Equal(pdf, parts[2].Body);
        }

        [Fact]
        public async Task ThePathRouteServesTheMediaFoldersButNotTheDatabases()
        {
            // Both files are written straight to disk, so the path route is tested without any
            // MediaItems row.
            File.WriteAllBytes(Path.Combine(ProgramHost.MediasDir, @"images\mediajobs.png"), Png(SKColors.Gray));
            File.WriteAllText(Path.Combine(ProgramHost.MediasDir, @"misc\Databases\mediajobs.xml"), "<a/>");

            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Media/download/download/path/images/mediajobs.png")).StatusCode);
            var database = await _client.GetAsync("/Media/download/download/path/misc/Databases/mediajobs.xml");
            // The databases folder is refused with 400 and a fixed message even though the file
            // exists.
            Assert.Equal((HttpStatusCode.BadRequest, "Accès refusé: chemin non autorisé"), (database.StatusCode, await database.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task ASearchAnswersItsHitsAndAnEmptyListWhenNothingMatches()
        {
            // A term with no hit returns an empty Files list, not an error.
            Assert.Empty((await Json(await _client.GetAsync("/Database/file/search?term=zzz"))).GetProperty("Files").EnumerateArray());

            // With includeSubdir the search reaches Agence/Sub, where news.xml is the only match.
            var hits = await Json(await _client.GetAsync("/Database/file/search?term=news&includeSubdir=true"));
            Assert.Equal(_host.News, hits.GetProperty("Files").EnumerateArray().Single().GetProperty("FileId").GetInt32());
            // A folder found by the folder search has the path the folder listing gives it.
            var found = (await Json(await _client.GetAsync("/Database/folder/search?term=Sub"))).GetProperty("Directories").EnumerateArray().Single();
            // Agence has a single subfolder, Sub, so the listing and the search must give it the
            // same Path.
            var listed = (await Json(await _client.GetAsync($"/Database/folder/{_host.Agence}/content"))).GetProperty("Directories").EnumerateArray().Single();
            Assert.Equal(listed.GetProperty("Path").GetString(), found.GetProperty("Path").GetString());
        }

        [Fact]
        public async Task TheDatabaseTreeGivesEachItemItsPathAndItsItemsAnswerOnTheirOwn()
        {
            var tree = await Json(await _client.GetAsync("/Database?depth=3"));
            Assert.Equal(new[] { "TVTCloud:/medias/misc/databases/Agence/menu.xml", "TVTCloud:/medias/misc/databases/Agence/Sub/news.xml" },
                tree.GetProperty("Files").EnumerateArray().Select(f => f.GetProperty("FileUrl").GetString()));

            var menu = await Json(await _client.GetAsync($"/Database/file/{_host.Menu}"));
            Assert.Equal("TVTCloud:/medias/misc/databases/Agence/menu.xml", menu.GetProperty("Path").GetString());
            // A database shared with everyone (Flag1 16) answers outside the user's folders.
            string shared = Directory.CreateDirectory(Path.Combine(ProgramHost.MediasDir, "misc", "Databases", "MediaShared")).FullName;
            // The file on disk marks the shared database with Flag1 16, which lets its metadata be
            // read although MediaShared is outside the user's folders.
            File.WriteAllText(Path.Combine(shared, "board.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><TVTDatabase><Flag1>16</Flag1><FIELDS><Id>0</Id><Text>0</Text></FIELDS></TVTDatabase>");
            var metadata = await Json(await _client.GetAsync($"/Database/file/{_host.Board}/metadata"));
            // Only the shape of LastModified is checked: two digits, two digits, four digits, then
            // a time.
            Assert.Matches(@"^\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}$", metadata.GetProperty("LastModified").GetString());
        }

        [Fact]
        public async Task NothingOutsideTheUsersFoldersIsListedSearchedDownloadedOrUploadedInto()
        {
            // MediaOther sits beside MediaJobs, outside the user's starting media folder;
            // secret.png also exists on disk.
            int other = _host.Add(1, _host.Medias, "MediaOther", 1);
            int secret = _host.Add(1, other, "secret.png", 0);
            File.WriteAllBytes(Path.Combine(ProgramHost.MediasDir, @"videos\MediaOther\secret.png"), Png(SKColors.Black));
            // The .tmp files in the upload folder give finalize something to move, so a refusal
            // comes from the target folder rather than a missing upload.
            File.WriteAllBytes(Path.Combine(ProgramHost.UploadDir, "mediaother.tmp"), Png(SKColors.Black));
            // Another user's folder in the users tree is not his either.
            int bob = _host.Add(1, _host.Add(1, _host.Medias, "_users", 1), "bob", 1);
            File.WriteAllBytes(Path.Combine(ProgramHost.UploadDir, "mediausers.tmp"), Png(SKColors.Black));

            // No token gives 401; MediaShared's content, a search scoped to it and a download from
            // MediaOther also give 401 to the signed-in user.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client().GetAsync("/Database")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync($"/Database/folder/{_host.Shared}/content")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync($"/Database/file/search?term=board&level={_host.Shared}")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync($"/Media/download/download/asset/{secret}")).StatusCode);
            foreach (var (folder, upload) in new[] { (other, "mediaother"), (bob, "mediausers") })
                Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/Media/upload/finalize", new { UploadId = upload, FileName = "new.png", TargetDirectoryId = folder })).StatusCode);
            // Neither refused upload leaves a new.png row behind.
            Assert.Equal(0, _host.Database.Execute("SELECT COUNT(*) FROM MediaItems WHERE name = 'new.png'"));
        }

        [Fact]
        public async Task VeldaniaNewsOfAnUnknownTypeAreRefusedBeforeAnyFetch()
        {
            // An unknown type answers 400.
            var response = await _client.GetAsync("/Media/download/GetVeldaniaEvents?type=foo&cityId=42");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
