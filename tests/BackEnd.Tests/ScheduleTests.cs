using System.Text.Json;
using FenleVia.Controllers.Schedules;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Common.Services.Scheduling.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;
using NorraRia.Models.Recordset;
using NorraRia.Models.Scheduling;
using NorraRia.Models.Users;
using NorraRia.Models.ViewBag;
using NSubstitute;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    public class ScheduleTests
    {
        [Fact]
        public async Task ScheduleLevelsOfAUserStartAtTheMasterLevelAndAreFilteredByHisHeadLevel()
        {
            var user = new TVTUser { headLevel = 30 };
            var repository = Substitute.For<IScheduleLevelRepository>();
            var master = new ScheduleLevels { compteur = 1, level = 0, name = "Master Level" };
            var hall = new ScheduleLevels { compteur = 4, level = 1, name = "Hall", paramSL = "p" };
            repository.GetScheduleLevelsListAsync(7, user, 0, 0, "").Returns(new List<ScheduleLevels> { hall, master });
            repository.GetScheduleLevelsHierarchyAsync(7, 1, 30).Returns(new List<ScheduleLevels> { master, hall });
            var viewBag = Substitute.For<IViewBagService>();
            viewBag.GetViewBagAsync().Returns(new myViewBag { tvtUser = user, userEmail = "a@b.c" });
            var configuration = Substitute.For<ITVToolsConfiguration>();
            configuration.CompanyId.Returns(7);
            var controller = new ScheduleLevelController(NullLogger<ScheduleLevelController>.Instance, repository,
                Substitute.For<IDeviceRepository>(), viewBag, configuration, new ScheduleLevelsService(repository));

            var ok = Assert.IsType<OkObjectResult>(await controller.GetScheduleLevels());
            var body = JsonSerializer.SerializeToElement(ok.Value);
            Assert.Equal(2, body.GetProperty("totalCount").GetInt32());
            Assert.Equal(1, body.GetProperty("rootId").GetInt32());
            Assert.Equal(1, body.GetProperty("levels")[1].GetProperty("parentId").GetInt32());

            repository.GetScheduleLevelsListAsync(7, user, 0, 0, "").Returns(new List<ScheduleLevels> { hall });
            Assert.IsType<NotFoundObjectResult>(await controller.GetScheduleLevels());
        }

        [Fact]
        public async Task RecordSetUpdateRefreshesTheDueRecordSetsAndCountsTheirFailures()
        {
            var news = new RecordSetCacheModel { Id = 1, Title = "News", SourceType = "rss", IsActive = true };
            var weather = new RecordSetCacheModel { Id = 2, Title = "Weather", SourceType = "json", IsActive = true, ConsecutiveFailures = 2 };
            var off = new RecordSetCacheModel { Id = 3, Title = "Old", SourceType = "rss", IsActive = false };
            var cache = Substitute.For<IRecordsetCacheRepository>();
            cache.GetRecordSetsToUpdateAsync().Returns(new List<RecordSetCacheModel> { news, weather, off });
            cache.GetActiveRecordSetsAsync().Returns(new List<RecordSetCacheModel>());
            var processor = Substitute.For<IRecordSetProcessorService>();
            processor.ProcessAsync(news, false).Returns(new XmlProcessingResult { Success = true, ItemsProcessed = 12 });
            processor.ProcessAsync(weather, false).Returns(new XmlProcessingResult { Success = false, Error = "HTTP 404" });
            var tasks = Substitute.For<IScheduledTaskRepository>();
            var task = new RecordSetUpdateTask(cache, processor, tasks, NullLogger<RecordSetUpdateTask>.Instance);

            var result = await task.ExecuteAsync("{\"batchSize\":2}", new TaskExecution { Id = 9 });

            Assert.True(result.Success);
            Assert.Equal(3, result.ItemsProcessed);
            var details = JsonDocument.Parse(result.Details!).RootElement;
            Assert.Equal((1, 1, 1, 100), (details.GetProperty("successful").GetInt32(), details.GetProperty("failed").GetInt32(),
                details.GetProperty("skipped").GetInt32(), details.GetProperty("progress").GetInt32()));
            Assert.Equal(12, details.GetProperty("recentFiles")[0].GetProperty("itemsCount").GetInt32());
            await cache.Received().UpdateLastFetchAsync(1);
            await cache.Received().UpdateRecordSetErrorStateAsync(2, 3, "HTTP 404", Arg.Any<DateTime?>());
            await processor.DidNotReceive().ProcessAsync(off, Arg.Any<bool>());
            await tasks.Received(2).UpdateExecutionDetailsAsync(9, Arg.Any<string>(), Arg.Any<int>());
        }

        [Fact]
        public async Task SchedulerRunsATaskOnlyUnderItsLockAndPlansItsNextRun()
        {
            var repository = Substitute.For<IScheduledTaskRepository>();
            foreach (var id in new[] { 5, 6 })
                repository.GetTaskByIdAsync(id).Returns(new ScheduledTask
                {
                    Id = id, TaskType = TaskType.DeviceEnrichment, RecurrenceType = RecurrenceType.Daily,
                    StartTime = TimeSpan.Zero, EndTime = new TimeSpan(23, 59, 0), IntervalMinutes = 2, ConsecutiveFailures = 4
                });
            repository.LogExecutionAsync(Arg.Any<TaskExecution>()).Returns(ci => { var e = ci.Arg<TaskExecution>(); e.Id = 9; return e; });
            var enrichment = Substitute.For<IDeviceEnrichmentService>();
            enrichment.EnrichAllDevicesAsync().Returns(new DeviceEnrichmentResult { Success = true, TotalDevicesProcessed = 3 });
            var taskLock = Substitute.For<IDistributedTaskLock>();
            taskLock.TryAcquireAsync(5, Arg.Any<string>(), Arg.Any<TimeSpan>()).Returns(true);
            var heartbeats = Substitute.For<ITaskHeartbeatFactory>();
            var services = new ServiceCollection().AddLogging().AddSingleton(repository).AddSingleton(enrichment)
                .AddSingleton(taskLock).AddSingleton(heartbeats).BuildServiceProvider();
            var scheduler = new TaskSchedulerService(services.GetRequiredService<IServiceScopeFactory>(),
                new BackgroundTaskQueue(NullLogger<BackgroundTaskQueue>.Instance), NullLogger<TaskSchedulerService>.Instance);
            var before = DateTime.UtcNow;

            await scheduler.RunTaskAsync(5, CancellationToken.None);
            await scheduler.RunTaskAsync(6, CancellationToken.None);

            await repository.Received(1).LogExecutionAsync(Arg.Any<TaskExecution>());
            heartbeats.Received(1).CreateHeartbeat(9);
            await repository.Received().UpdateExecutionAsync(Arg.Is<TaskExecution>(e => e.Id == 9 && e.Status == TaskExecutionStatus.Success && e.ItemsProcessed == 3));
            await repository.Received().UpdateTaskAsync(Arg.Is<ScheduledTask>(t => t.Id == 5 && t.ConsecutiveFailures == 0
                && t.NextExecutionDate > before && t.NextExecutionDate <= DateTime.UtcNow.AddMinutes(2)));
            await taskLock.Received(1).ReleaseAsync(5, Arg.Any<string>());

            // Device Info Update as the migration seeds it: every day between 02:00 and 04:00, no interval.
            var nightly = new ScheduledTask { RecurrenceType = RecurrenceType.Weekly, StartTime = new TimeSpan(2, 0, 0), EndTime = new TimeSpan(4, 0, 0) };
            Assert.Equal(new DateTime(2025, 3, 4, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 14, 0, 0), false));
            Assert.Equal(new DateTime(2025, 3, 3, 2, 30, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), false));
            Assert.Equal(new DateTime(2025, 3, 4, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), true));
            nightly.DaysOfWeek = "1";
            Assert.Equal(new DateTime(2025, 3, 10, 2, 0, 0), TaskSchedulerService.GetNextExecutionDate(nightly, new DateTime(2025, 3, 3, 2, 30, 0), true));
        }
    }
}
