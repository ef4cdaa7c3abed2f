using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Databases.Medias.Implementations;
using NorraRia.Datas.Databases.Users.Implementations;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The migration's stored procedures, run by the SQL Server stand-in from the text the migration created.</summary>
    public class StoredProcedureTests
    {
        private static UpdateDatabaseStructure Structure(SqlDatabase db, ILogger<UpdateDatabaseStructure> logger) =>
            new UpdateDatabaseStructure(db.Configuration, logger, new LogsRepository(db.Configuration, NullLogger<LogsRepository>.Instance));

        [Fact]
        public async Task TheMigrationCreatesEachProcedureOnceAndAReplayKeepsThem()
        {
            using var db = new SqlDatabase();
            var log = new RecordingLogger();
            var structure = Structure(db, log);

            Assert.Null(await structure.UpdateDatabaseDefinitionSQLAsync());
            Assert.Equal(12, db.Execute("SELECT COUNT(*) FROM sys.procedures"));

            // Without a version row the whole upgrade replays; the procedures' versions match, so none is dropped or created again.
            log.Lines.Clear();
            db.Execute("DELETE FROM databaseVersion");
            Assert.Null(await structure.UpdateDatabaseDefinitionSQLAsync());
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("Error") || l.Contains("Procédure stockée") || l.Contains("procedure created"));
            Assert.Equal(12, db.Execute("SELECT COUNT(*) FROM sys.procedures"));
        }

        [Fact]
        public async Task AMediaFolderPathComesFromItsParentsAndLeadsBackToTheMedia()
        {
            using var db = new SqlDatabase();
            Assert.Null(await Structure(db, NullLogger<UpdateDatabaseStructure>.Instance).UpdateDatabaseDefinitionSQLAsync());
            // The root of the medias is found by its title; the migration leaves its name empty.
            int root = AddMediaItem(db, 0, "", "Medias", 1);
            int folder = AddMediaItem(db, root, "Films", "Films", 1);
            int clip = AddMediaItem(db, folder, "clip.mp4", "Clip", 0);
            var media = new MediaItemRepository(db.Configuration, NullLogger<MediaItemRepository>.Instance, new LogsRepository(db.Configuration, NullLogger<LogsRepository>.Instance));

            Assert.Equal(@"Films\clip.mp4", await media.GetMediaFullPathSQLAsync(clip));
            Assert.Equal(clip, await media.GetIDFromNameSQLAsync(@"Medias\Films\clip.mp4"));
            Assert.Equal(-1, await media.GetIDFromNameSQLAsync(@"Medias\Series\clip.mp4"));
            Assert.Equal(new[] { root, folder, clip }, (await media.GetMediaItemsHierarchyAsync(1, root)).Select(m => m.compteur));
        }

        private static int AddMediaItem(SqlDatabase db, int level, string name, string title, int dirType)
        {
            using var connection = new SqlConnection(db.Configuration.ConnectionString);
            connection.Open();
            using var command = new SqlCommand("INSERT INTO MediaItems (type, level, name, title, dirType, company_ID) VALUES (1, @level, @name, @title, @dirType, 1); SELECT SCOPE_IDENTITY();", connection);
            command.Parameters.AddWithValue("@level", level);
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@title", title);
            command.Parameters.AddWithValue("@dirType", dirType);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        private sealed class RecordingLogger : ILogger<UpdateDatabaseStructure>
        {
            public readonly List<string> Lines = new();
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
                Lines.Add($"{logLevel}: {formatter(state, exception)}");
        }
    }
}
