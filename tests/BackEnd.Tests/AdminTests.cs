/*
 * Tests the XML-file databases of TvtDatabaseService with NSubstitute doubles for the media
 * service, the media item repository and the configuration, so the only real storage is a
 * temporary medias folder. Each test builds a service, creates database 7 in folder 1, then writes
 * records through the service and reads them back. The first test follows record ids and orders
 * through inserts, moves and deletes. The second changes the schema and checks that a newly
 * required decimal field is enforced on later writes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NSubstitute;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    public class AdminTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
        /// Dispose deletes it with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("admin-tests").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The service over a media library where folder 1 is "Bureau", the next created item is 7
        /// ("Bureau/news.xml") and every access is granted.
        /// </summary>
        private TvtDatabaseService NewDatabaseService()
        {
            var media = Substitute.For<IMediaService>();
            media.GetMediaFullPathAsync(1).Returns("Bureau");
            media.GetMediaFullPathAsync(7).Returns("Bureau/news.xml");
            // The default arguments only pick the method; ReturnsForAnyArgs makes every call
            // return an empty list.
            media.verifyIfUserCanAccessMedia(default!, default!, default, default, default!).ReturnsForAnyArgs(new List<MediaItems>());
            var items = Substitute.For<IMediaItemRepository>();
            // Every created item gets compteur 7, so the database created in the tests always has
            // id 7, which matches the path substituted for 7 above.
            items.CreateAsync(default!, default!).ReturnsForAnyArgs(new MediaItems { compteur = 7 });
            var config = Substitute.For<ITVToolsConfiguration>();
            config.MediasDir.Returns(_dir);
            return new TvtDatabaseService(NullLogger<TvtDatabaseService>.Instance, config, media, items);
        }

        /// <summary>
        /// A record's values as a map holding one field.
        /// </summary>
        private static Dictionary<string, object?> Values(string field, object? value) => new() { [field] = value };

        [Fact]
        public async Task RecordsOfANewDatabaseKeepTheirIdsAndOrders()
        {
            var service = NewDatabaseService();
            // Folder 1 resolves to "Bureau", so the file is written under misc/Databases/Bureau in
            // the medias folder.
            var created = await service.CreateDatabaseAsync(null, 1, "news");
            Assert.True(created.Success);
            Assert.Equal(7, created.DatabaseId);
            Assert.True(File.Exists(Path.Combine(_dir, "misc", "Databases", "Bureau", "news.xml")));

            await service.CreateRecordAsync(null, 7, Values("Titre", "a"), null);
            await service.CreateRecordAsync(null, 7, Values("Titre", "b"), null);
            // Inserted at position 1, "c" still takes the next id, 3, and pushes "a" to order 2
            // and "b" to order 3.
            var inserted = await service.CreateRecordAsync(null, 7, Values("Titre", "c"), 1);
            Assert.Equal(3, inserted.Record!["id"]);
            // Moving id 2 ("b", order 3) up swaps it with "a", giving orders c=1, b=2, a=3, as the
            // dictionary below expects.
            Assert.True((await service.MoveRecordAsync(null, 7, 2, "up")).Success);

            var list = await service.GetRecordsAsync(null, 7, 1, 0, null, null, null, false);
            Assert.Equal(new Dictionary<object, object?> { [1] = 3, [2] = 2, [3] = 1 },
                list.Records.ToDictionary(r => r["id"]!, r => r["tvtorder"]));
            // The list comes back in order, so index 1 is "b"; field values are read as
            // TvtFieldValueWithId.
            Assert.Equal("b", ((TvtFieldValueWithId)list.Records[1]["Titre"]!).Value);

            // After deleting id 2 the next record gets id 4, one above the highest id left (3),
            // not the freed 2.
            Assert.Equal(1, (await service.DeleteRecordAsync(null, 7, 2)).AffectedCount);
            var next = await service.CreateRecordAsync(null, 7, Values("Titre", "d"), null);
            Assert.Equal(4, next.Record!["id"]);
            // An unknown direction is refused rather than ignored.
            Assert.False((await service.MoveRecordAsync(null, 7, 1, "sideways")).Success);
        }

        [Fact]
        public async Task ANewRequiredFieldIsCheckedOnEveryRecordWritten()
        {
            var service = NewDatabaseService();
            await service.CreateDatabaseAsync(null, 1, "news");
            await service.CreateRecordAsync(null, 7, Values("Titre", "a"), null);

            // The current fields are copied as inputs so the update keeps them, and Prix is
            // appended as type 2 and required.
            var schema = (await service.GetSchemaAsync(null, 7)).Fields!
                .Select(f => new TvtFieldDefinitionInput { Name = f.Name, Type = f.Type, ColumnWidth = f.ColumnWidth })
                .Append(new TvtFieldDefinitionInput { Name = "Prix", Type = 2, Obligatoire = true })
                .ToList();
            Assert.True((await service.UpdateSchemaAsync(null, 7, new TvtDatabaseMetadataInput { Title = "Prices" }, schema)).Success);

            var read = await service.GetSchemaAsync(null, 7);
            Assert.Equal("Prices", read.Metadata!.Title);
            // The id and tvtorder columns are listed as fields ahead of the user fields.
            Assert.Equal(new[] { "id", "tvtorder", "Titre", "Prix" }, read.Fields!.Select(f => f.Name));
            Assert.Equal("Decimal", read.Fields![3].TypeName);
            // A record written before the schema change keeps its value.
            Assert.Equal("a", ((TvtFieldValueWithId)(await service.GetRecordAsync(null, 7, 1))!["Titre"]!).Value);

            // The record written after the change omits Prix, so it fails with an error keyed by
            // the field's name.
            var missing = await service.CreateRecordAsync(null, 7, Values("Titre", "b"), null);
            Assert.False(missing.Success);
            Assert.Contains("Prix", missing.ValidationErrors!.Keys);
            // An update is checked too: a non-numeric Prix fails with this message, while "3" is
            // accepted.
            var wrongType = await service.UpdateRecordAsync(null, 7, 1, Values("Prix", "abc"));
            Assert.Equal("Field 'Prix' must be a decimal", wrongType.ValidationErrors!["Prix"]);
            Assert.True((await service.UpdateRecordAsync(null, 7, 1, Values("Prix", "3"))).Success);
        }
    }
}
