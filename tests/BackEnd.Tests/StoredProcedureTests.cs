/*
 * Checks the database migration the host runs at start and the stored procedures it leaves behind.
 * It counts tables, procedures and seeded tasks, replays the upgrade, which must change nothing,
 * and exercises the procedure-backed lookups of media paths and schedule-level names. Rows are
 * inserted with plain SQL through Add, then read back through repositories resolved from the host,
 * each in a scope the test disposes.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The migration at start and its stored procedures, run by the SQL Server stand-in from the text the migration created.</summary>
    public class StoredProcedureTests : IClassFixture<ProgramHost>
    {
        private readonly ProgramHost _host;

        public StoredProcedureTests(ProgramHost host) => _host = host;

        [Fact]
        public async Task TheMigrationAtStartCreatesItsTablesAndEachProcedureOnceAndAReplayKeepsThem()
        {
            var db = _host.Database;
            // COUNT(*) comes back as a boxed int, which Assert.Equal compares by value with the
            // literal.
            Assert.Equal(1, db.Execute("SELECT COUNT(*) FROM sys.tables WHERE name = 'RecordSetCache'"));
            // The migration leaves twelve procedures; the same count after the replay below shows
            // none was added or lost.
            Assert.Equal(12, db.Execute("SELECT COUNT(*) FROM sys.procedures"));
            // The seeded device info task carries the type the scheduler runs.
            Assert.Equal((int)NorraRia.Models.Scheduling.TaskType.DeviceInfoUpdate, db.Execute("SELECT TaskType FROM ScheduledTasks WHERE TaskName = 'Device Info Update'"));

            // Without a version row the whole upgrade replays; the procedures' versions match, so none is dropped or created again.
            var log = new RecordingLogger();
            // Removing every version row makes the upgrade start again from its first step.
            db.Execute("DELETE FROM databaseVersion");
            // ActivatorUtilities builds UpdateDatabaseStructure from the scope's services but uses
            // the recording logger given here in place of the registered one; the upgrade is
            // expected to return null.
            using (var scope = _host.Services.CreateScope())
                Assert.Null(await ActivatorUtilities.CreateInstance<UpdateDatabaseStructure>(scope.ServiceProvider, log).UpdateDatabaseDefinitionSQLAsync());
            // A line starting with Error, or the French or the English message for a created
            // procedure, would show that the replay failed or rebuilt procedures.
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("Error") || l.Contains("Procédure stockée") || l.Contains("procedure created"));
            Assert.Equal(12, db.Execute("SELECT COUNT(*) FROM sys.procedures"));
            // ... and the default scheduled tasks are not seeded a second time.
            Assert.Equal(1, db.Execute("SELECT COUNT(*) FROM ScheduledTasks WHERE TaskName = 'RecordSet Update'"));
        }

        [Fact]
        public async Task AMediaFolderPathComesFromItsParentsAndLeadsBackToTheMedia()
        {
            // The root of the medias is found by its title; the migration leaves its name empty.
            const string insert = "INSERT INTO MediaItems (type, level, name, title, dirType, company_ID) VALUES (1, @p0, @p1, @p2, @p3, 1)";
            // level holds the parent's id, 0 at the top; dirType is 1 for the two folders and 0
            // for the clip.
            int root = Add(_host.Database, insert, 0, "", "Medias", 1);
            int folder = Add(_host.Database, insert, root, "Films", "Films", 1);
            int clip = Add(_host.Database, insert, folder, "clip.mp4", "Clip", 0);
            var media = _host.Get<IMediaItemRepository>(out var scope);
            using (scope)
            {
                // The full path leaves out the root: the clip under Films under Medias gives
                // Films\clip.mp4.
                Assert.Equal(@"Films\clip.mp4", await media.GetMediaFullPathSQLAsync(clip));
                // A lookup by name starts with the root's title, Medias; a path through a folder
                // that does not exist gives -1.
                Assert.Equal(clip, await media.GetIDFromNameSQLAsync(@"Medias\Films\clip.mp4"));
                Assert.Equal(-1, await media.GetIDFromNameSQLAsync(@"Medias\Series\clip.mp4"));
                // The hierarchy from the root lists parents before their children.
                Assert.Equal(new[] { root, folder, clip }, (await media.GetMediaItemsHierarchyAsync(1, root)).Select(m => m.compteur));
            }
        }

        [Fact]
        public async Task TheLevelsUnderAScheduleLevelComeParentsFirstAndAFullNameLeadsBackToItsLevel()
        {
            // level again holds the parent's id; Lyon belongs to company 2, so company 1's
            // hierarchy must leave it out.
            const string insert = "INSERT INTO ScheduleLevels (level, name, company_ID) VALUES (@p0, @p1, @p2)";
            int master = Add(_host.Database, insert, 0, "Master Level", 1);
            int paris = Add(_host.Database, insert, master, "Paris", 1);
            int hall = Add(_host.Database, insert, paris, "Hall", 1);
            Add(_host.Database, insert, master, "Lyon", 2);
            var levels = _host.Get<IScheduleLevelRepository>(out var scope);
            using (scope)
            {
                // With null as the third argument, the three levels of company 1 come back parents
                // first.
                Assert.Equal(new[] { master, paris, hall }, (await levels.GetScheduleLevelsHierarchyAsync(1, master, null)).Select(l => l.compteur));
                // The full name leaves out the top level, and passing it back with company 1 finds
                // the hall again.
                Assert.Equal(@"Paris\Hall", await levels.GetFullScheduleLevelNameAsync(hall));
                Assert.Equal(hall, await levels.GetScheduleLevelIdFromPathAsync(@"Paris\Hall", 1));
            }
        }

        /// <summary>Runs an INSERT with the values as @p0, @p1, ... and returns the new row's identity.</summary>
        internal static int Add(SqlDatabase db, string insert, params object[] values)
        {
            using var connection = new SqlConnection(db.Configuration.ConnectionString);
            connection.Open();
            // SCOPE_IDENTITY in the same batch gives the id of the row this INSERT added; it comes
            // back as a decimal, hence Convert.ToInt32.
            using var command = new SqlCommand(insert + "; SELECT SCOPE_IDENTITY();", connection);
            // Values bind by position to @p0, @p1 and so on, and AddWithValue takes each SQL type
            // from the CLR value.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Keeps every message of every level as "Level: text", so the test can look for an Error
        /// prefix and for specific wording.
        /// </summary>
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
