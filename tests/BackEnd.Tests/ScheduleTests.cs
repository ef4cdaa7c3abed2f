/*
 * Drives scheduling through the running program: a schedule-level tree read back over its HTTP
 * route, a record-set update run by the program's own scheduler, and the task lock and next-run
 * arithmetic of TaskSchedulerService. RunAsync, which SolumTests also calls, finds or creates a
 * task of a given type, asks the scheduler to run it now and polls the execution list until a new
 * run has ended. The tests of this class share one ProgramHost, so the rows, files and locks one
 * test leaves are still there for the next.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Models.Scheduling;
using NorraRia.Models.Users;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The schedule levels and the scheduled tasks, through the program's routes and its own
    /// task scheduler.
    /// </summary>
    public class ScheduleTests : IClassFixture<ProgramHost>
    {
        private readonly ProgramHost _host;
        public ScheduleTests(ProgramHost host) => _host = host;

        /// <summary>
        /// Runs the task of this type (the seeded one, else a new one) through the program's
        /// scheduler and waits for the end of its run.
        /// </summary>
        internal static async Task<TaskExecution> RunAsync(ProgramHost host, TaskType type)
        {
            var scheduler = host.Services.GetRequiredService<ITaskSchedulerService>();
            // Takes the first task of the type, which on a seeded database is the one the
            // migration created. Only when none exists is a daily task with a 5-minute interval
            // created, through a repository resolved in its own scope that the using disposes at
            // the end of the if block.
            var task = (await scheduler.GetAllTasksAsync()).FirstOrDefault(t => t.TaskType == type);
            if (task == null)
            {
                using var scope = host.Services.CreateScope();
                task = await scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>().CreateTaskAsync(
                    new ScheduledTask { TaskName = type.ToString(), TaskType = type, RecurrenceType = RecurrenceType.Daily, IntervalMinutes = 5 });
            }
            // Counting the runs first lets the loop tell the new execution from ones left by
            // earlier runs on the same host.
            int before = (await scheduler.GetTaskExecutionsAsync(task.Id)).Count;
            // The end of the run is awaited by the polling below rather than by this call; a false
            // answer fails the test at once.
            Assert.True(await scheduler.ExecuteTaskNowAsync(task.Id));
            // Polls every 200 ms for at most two minutes; the delay is the loop's step, so it
            // comes after each check and not before the first.
            for (var deadline = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < deadline; await Task.Delay(200))
            {
                var runs = await scheduler.GetTaskExecutionsAsync(task.Id);
                // runs[0] is taken as the newest execution. It is returned once the count has
                // grown and that run has left Running, whatever its final status, so callers
                // assert the status themselves.
                if (runs.Count > before && runs[0].Status != TaskExecutionStatus.Running)
                    return runs[0];
            }
            throw new TimeoutException(type + " did not end");
        }

        [Fact]
        public async Task ScheduleLevelsOfAUserStartAtTheMasterLevel()
        {
            // Get hands back the repository together with the scope it was resolved in; that scope
            // is disposed once both levels are written, before the HTTP call.
            var levels = _host.Get<IScheduleLevelRepository>(out var scope);
            // Parent 0 puts this level at the top; the hall is then added below it, so the route
            // is expected to report two levels.
            int master = await levels.AddSubLevelAsync(1, 0, "Master Level", "", 0);
            int hall = await levels.AddSubLevelAsync(1, master, "Hall", "p", 0);
            scope.Dispose();
            // The client sends a token the host issues for this user.
            var client = _host.Client(await _host.TokenAsync(new TVTUser { Name = "planner", email = "planner@corp.example" }));

            var body = await client.GetFromJsonAsync<JsonElement>("/api/ScheduleLevel");

            // The route names the top of the tree as its root and counts both levels; levels[1] is
            // the hall, listed after its parent, with parentId pointing back at the master level.
            Assert.Equal((2, master, "Master Level"), (body.GetProperty("totalCount").GetInt32(), body.GetProperty("rootId").GetInt32(), body.GetProperty("rootName").GetString()));
            Assert.Equal((hall, master), (body.GetProperty("levels")[1].GetProperty("id").GetInt32(), body.GetProperty("levels")[1].GetProperty("parentId").GetInt32()));
        }

        [Fact]
        public async Task RecordSetUpdateWritesTheFeedOfEachDueRecordSetAndCountsItsFailures()
        {
            // Feeds serves files over HTTP at FeedHost, so the task downloads the XML as it would
            // a remote feed; gone.xml and off.xml are never served.
            var feeds = _host.Feeds;
            string web = $"http://{ProgramHost.FeedHost}/";
            feeds.Serve("schedule-news.xml", """
                <rss version="2.0"><channel><title>News</title>
                  <item><title>First</title><description>Body one</description><link>https://news.example/1</link></item>
                  <item><title>Second</title><description>Body two</description><link>https://news.example/2</link></item>
                </channel></rss>
                """);
            var recordSets = _host.Get<IRecordsetCacheRepository>(out var scope);
            // Three record sets, each created with 60: one that can be fetched, one already at two
            // consecutive failures with an HTTP 404 recorded, and one deactivated by hand.
            int news = await recordSets.CreateRecordSetAsync(web + "schedule-news.xml", "", "xml", 60);
            int gone = await recordSets.CreateRecordSetAsync(web + "gone.xml", "", "xml", 60);
            await recordSets.UpdateRecordSetErrorStateAsync(gone, 2, "HTTP 404", DateTime.UtcNow);
            int off = await recordSets.CreateRecordSetAsync(web + "off.xml", "", "xml", 60);
            await recordSets.DeactivateRecordSetAsync(off, "Manual", "not shown");
            // Moving every LastFetch two hours back makes all three record sets due for the task.
            _host.Database.Execute("UPDATE RecordSetCache SET LastFetch = DATEADD(HOUR, -2, GETDATE())");

            var run = await RunAsync(_host, TaskType.RecordSetUpdate);

            // All three count as processed and the run still ends in Success although one fetch
            // fails; successful, failed and skipped are kept apart in ExecutionDetails.
            Assert.Equal((TaskExecutionStatus.Success, 3), (run.Status, run.ItemsProcessed));
            var details = JsonDocument.Parse(run.ExecutionDetails!).RootElement;
            Assert.Equal((1, 1, 1), (details.GetProperty("successful").GetInt32(), details.GetProperty("failed").GetInt32(), details.GetProperty("skipped").GetInt32()));
            // The fetched feed is written as recordset.xml in a folder named after the record
            // set's id under the medias cache, with one Item per RSS item and its Title kept in
            // order.
            var file = XDocument.Load(Path.Combine(ProgramHost.MediasDir, "misc", "cache", "xml", news.ToString(), "recordset.xml"));
            Assert.Equal(new[] { "First", "Second" }, file.Descendants("Item").Select(i => i.Element("Title")!.Value));
            // The failed fetch adds one to the two failures set up before the run: 2 + 1 = 3.
            Assert.Equal(3, (await recordSets.GetRecordSetByIdAsync(gone)).ConsecutiveFailures);
            scope.Dispose();
        }

        [Fact]
        public async Task ATaskLockedByAnotherInstanceIsNotRunAndRunsArePlannedInTheirWindow()
        {
            // Resolved as the concrete TaskSchedulerService so that RunTaskAsync can be awaited
            // directly, with no polling as in RunAsync.
            var scheduler = _host.Services.GetRequiredService<TaskSchedulerService>();
            int id = (await scheduler.GetAllTasksAsync()).First(t => t.TaskType == TaskType.DeviceInfoUpdate).Id;
            var taskLock = _host.Get<IDistributedTaskLock>(out var scope);
            // The lock on the task is taken for five minutes under another owner name.
            Assert.True(await taskLock.TryAcquireAsync(id, "other:1", TimeSpan.FromMinutes(5)));

            // With the lock held by that other owner, the run does no work, so no execution is
            // recorded for the task.
            await scheduler.RunTaskAsync(id, CancellationToken.None);

            Assert.Empty(await scheduler.GetTaskExecutionsAsync(id));
            // Releasing under the same owner name frees the task for later tests on this host; the
            // scope stays open until here because taskLock came from it.
            await taskLock.ReleaseAsync(id, "other:1");
            scope.Dispose();

            // Device Info Update as the migration seeds it: every day between 02:00 and 04:00, no interval.
            var nightly = new ScheduledTask { RecurrenceType = RecurrenceType.Weekly, StartTime = new TimeSpan(2, 0, 0), EndTime = new TimeSpan(4, 0, 0) };
            // From 14:00, after the window has closed, the next run is 02:00 the following day.
            Assert.Equal(new DateTime(2025, 3, 4, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 14, 0, 0), false));
            // With false as the last argument and a time inside the window, that very time is
            // returned, so the task can start straight away.
            Assert.Equal(new DateTime(2025, 3, 3, 2, 30, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), false));
            // With true and no interval, the rest of the window is skipped and the next run is the
            // next day's 02:00.
            Assert.Equal(new DateTime(2025, 3, 4, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), true));
            // Limiting DaysOfWeek to day 1, the weekday of the starting date, pushes the next run
            // a full week on, to the same 02:00.
            nightly.DaysOfWeek = "1";
            Assert.Equal(new DateTime(2025, 3, 10, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), true));
            // A 2-minute interval makes runs repeat inside the window: 02:30 plus 2 minutes gives
            // 02:32 on the same day, which is an allowed day.
            nightly.IntervalMinutes = 2;
            Assert.Equal(new DateTime(2025, 3, 3, 2, 32, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), true));
        }
    }
}
