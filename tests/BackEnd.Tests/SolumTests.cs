/*
 * Exercises the e-paper side of the program: a scheduled label-management run against its settings
 * file and label store, the booking state computed for door and floor screens from booking XML,
 * the rendering of a door template, and the run metrics with their alarms. The booking and metrics
 * tests build their services directly, on a configuration that answers only MediasDir, each in its
 * own temporary folder. Only the first test goes through the shared host and its scheduler, by way
 * of ScheduleTests.RunAsync.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations.ImageGeneration;
using NorraRia.Datas.Common.Services.Solum;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Scheduling;
using NorraRia.Models.Solum;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    public class SolumTests : IClassFixture<ProgramHost>
    {
        /// <summary>
        /// Read once, so every event built by Event and every moment passed to CalculateStateAsync
        /// are measured from the same local midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;
        private readonly ProgramHost _host;
        public SolumTests(ProgramHost host) => _host = host;

        [Fact]
        public async Task ASolumRunRenewsTheTokenKeepsTheOtherSolumSettingsAndSyncsTheLabels()
        {
            // The program writes the new tokens back into TVToolsDir's webaccessapi/FenleVia/appsettings.json.
            string tvtoolsDir = Path.Combine(ProgramHost.RunDir, "solum-tvtools");
            // Besides the refresh token, the section holds a store code and a scheduling mode that
            // the run must leave untouched, and a Logging section sits outside it.
            string settingsFile = Path.Combine(tvtoolsDir, "webaccessapi", "FenleVia", "appsettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            File.WriteAllText(settingsFile, """
                { "Logging": { "LogLevel": { "Default": "Warning" } },
                  "Solum": { "BaseUrl": "https://solum.example/common/api/v2", "CompanyCode": "TVT", "StoreCode": "0001", "SchedulingMode": "SMART", "RefreshToken": "standin-solum-refresh" } }
                """);
            // TVToolsDir is changed on the host's shared configuration, so later runs on this host
            // also read and write this folder.
            _host.Configuration.TVToolsDir = tvtoolsDir;

            var run = await ScheduleTests.RunAsync(_host, TaskType.SolumManagement);

            Assert.Equal((TaskExecutionStatus.Success, 2), (run.Status, run.ItemsProcessed));
            // The tokens kept in account.json under Outside's data folder must equal the
            // AccessToken and RefreshToken now in the settings file, which shows the renewed pair
            // was written back to disk.
            var account = JsonNode.Parse(File.ReadAllText(Path.Combine(_host.Outside.DataDir, "solum", "account.json")))!;
            var solum = JsonDocument.Parse(File.ReadAllText(settingsFile)).RootElement.GetProperty("Solum");
            Assert.Equal(((string?)account["accessToken"], (string?)account["refreshToken"]), (solum.GetProperty("AccessToken").GetString(), solum.GetProperty("RefreshToken").GetString()));
            Assert.Equal(("0001", "SMART"), (solum.GetProperty("StoreCode").GetString(), solum.GetProperty("SchedulingMode").GetString()));
            // The synced label is read back by its code; the sync is expected to have stored its
            // 672 by 960 size, BW colour depth and a gateway reference.
            var label = await _host.Get<ISolumLabelRepository>(out var scope).GetByLabelCodeAsync("SL0001");
            scope.Dispose();
            Assert.Equal((672, 960, "BW"), (label!.ImageWidth, label.ImageHeight, label.ColorDepth));
            Assert.NotNull(label.GatewayCompteur);
        }

        [Fact]
        public async Task BookingXmlGivesTheRunningMeetingThenTheFreeGapAndFillsTheDoorTemplate()
        {
            var config = Config();
            // Screen 12 gets one room; the Salle B event names a room the file does not list, and
            // it must not change Salle A's state.
            WriteBooking(config, 12, Room(1, "Salle A", "Board A"),
                Event("Salle A", "Comite <budget>", 10, 0, 11, 0),
                Event("Salle A", "Revue", 11, 30, 12, 0),
                Event("Salle B", "Autre salle", 10, 15, 10, 45));
            var template = Path.Combine(config.MediasDir, "misc", "ePaperTemplates", "door.html");
            Directory.CreateDirectory(Path.GetDirectoryName(template)!);
            // Each placeholder is a double-braced field of the state; the rendered output is
            // compared as plain text, with the fields joined by |.
            File.WriteAllText(template, "{{roomName}}|{{statusText}}|{{eventTitle}}|{{timeRange}}|{{nextEvent}}");

            // At 10:30 the first meeting (10:00 to 11:00) is running and the next booking starts
            // at 11:30, so the 11:00 to 11:30 gap becomes the next state, marked free, and the
            // screen must switch at 11:00.
            var state = await new BookingScreenProcessorV2(config, NullLogger<BookingScreenProcessorV2>.Instance)
                .CalculateStateAsync(12, DateTime.SpecifyKind(Today.AddHours(10).AddMinutes(30), DateTimeKind.Utc));

            Assert.Equal("single_room", state.ScreenType);
            Assert.Equal(("occupied", "Comite <budget>"), (state.CurrentState!.Status, state.CurrentState.Image!.Title));
            Assert.Equal(("free", Today.AddHours(11), Today.AddHours(11).AddMinutes(30)),
                (state.NextState!.Status, state.NextState.StartTime, state.NextState.EndTime));
            Assert.Equal(Today.AddHours(11), state.ScheduleSwitchAt);

            // The meeting title is HTML-encoded on insertion, so < and > come out as &lt; and
            // &gt;; the time range is the running meeting's, and the next-event line shows 11:00.
            var html = await new EpaperImageGenerator(config, NullLogger<EpaperImageGenerator>.Instance)
                .RenderTemplateAsync("door.html", state);
            Assert.Equal("Salle A|OCCUPÉ|Comite &lt;budget&gt;|10:00 - 11:00|Prochaine réservation : 11:00", html);
        }

        [Fact]
        public async Task FloorScreenShowsEveryRoomAndAnAdjacentBookingAsTheNextOccupiedState()
        {
            var config = Config();
            // Screen 100001 is given two rooms; the state is expected as a floor summary with one
            // entry per room, in the order written, each shown by its signage name.
            WriteBooking(config, 100001, Room(1, "Salle A", "A"), Room(2, "Salle B", "B"),
                Event("Salle A", "Atelier", 9, 0, 10, 0),
                Event("Salle A", "Suite", 10, 0, 11, 0),
                Event("Salle B", "Plus tard", 14, 0, 15, 0));

            // At 9:30 room A is in Atelier, and Suite starts the moment Atelier ends, so A's next
            // state is occupied rather than a zero-length free gap, and A switches at 10:00.
            var state = await new BookingScreenProcessorV2(config, NullLogger<BookingScreenProcessorV2>.Instance)
                .CalculateStateAsync(100001, DateTime.SpecifyKind(Today.AddHours(9).AddMinutes(30), DateTimeKind.Utc));

            Assert.Equal("floor_summary", state.ScreenType);
            Assert.Equal(2, state.Rooms!.Count);
            var a = state.Rooms[0];
            Assert.Equal(("A", "occupied", "Suite"), (a.DisplayName, a.NextState!.Status, a.NextState.Image!.Title));
            Assert.Equal(Today.AddHours(10), a.ScheduleSwitchAt);
            var b = state.Rooms[1];
            // Room B has nothing before 14:00: it is free now with DisplayUntil at 14:00, and its
            // next state is the 14:00 booking.
            Assert.Equal(("B", "free", Today.AddHours(14)), (b.DisplayName, b.CurrentState!.Status, b.CurrentState.DisplayUntil));
            Assert.Equal(("occupied", "Plus tard"), (b.NextState!.Status, b.NextState.Image!.Title));
        }

        [Fact]
        public async Task CompletedRunRaisesTheAlarmsOfItsRatesAndTokenAndKeepsThemInTheHistory()
        {
            var metricsService = new SolumMetricsService(NullLogger<SolumMetricsService>.Instance, Config());
            // StartExecution ties the metrics to task execution 7; each AddLabelResult then adds
            // one label with one upload.
            var metrics = metricsService.StartExecution(7);
            // PartialSuccess counts as a success: three of the four labels are successes, the
            // Failed one gives a failure rate of 1 / 4 = 25.0, and no label is skipped, so the
            // skip rate is 0.0.
            foreach (var status in new[] { SolumLabelExecutionStatus.Success, SolumLabelExecutionStatus.PartialSuccess, SolumLabelExecutionStatus.Success, SolumLabelExecutionStatus.Failed })
                metricsService.AddLabelResult(metrics, new SolumLabelExecutionResult { LabelCode = "L" + status, Status = status, UploadsCount = 1 });

            // A token reported as OK but expiring in 30 minutes still raises a TokenExpired
            // warning once the run is completed.
            await metricsService.CompleteExecutionAsync(metrics, new SolumTokenStatus { Status = "OK", ExpiresAt = DateTime.UtcNow.AddMinutes(30) });

            Assert.Equal((3, 1, 25.0, 0.0), (metrics.LabelsSuccess, metrics.LabelsFailed, metrics.FailureRate, metrics.SkipRate));
            // Alarms come in this order: token, then failure rate at 25 %, then skip rate at 0 %,
            // all as warnings.
            Assert.Equal(new[] { (SolumAlarmType.TokenExpired, SolumAlarmSeverity.Warning), (SolumAlarmType.HighFailureRate, SolumAlarmSeverity.Warning), (SolumAlarmType.LowSkipRate, SolumAlarmSeverity.Warning) },
                metrics.Alarms.Select(a => (a.Type, a.Severity)));
            // The history holds this one run, so the 24-hour statistics are 1 execution, 4 labels,
            // the 3 alarms above and an average failure rate equal to its 25.0.
            var history = await metricsService.GetHistoryAsync();
            Assert.Equal(7, Assert.Single(history.RecentExecutions).TaskExecutionId);
            Assert.Equal((1, 4, 3, 25.0), (history.Statistics24h.TotalExecutions, history.Statistics24h.TotalLabelsProcessed,
                history.Statistics24h.TotalAlarms, history.Statistics24h.AverageFailureRate));
        }

        /// <summary>
        /// Rooms and events may be passed in any mix; they are split by type into the booking's two
        /// lists and written as the screen id's .xml file under medias/misc/booking, where the
        /// processor reads that screen's bookings.
        /// </summary>
        private static void WriteBooking(ITVToolsConfiguration config, int screenId, params object[] items)
        {
            var booking = new TVTBooking();
            booking.TVTRoomInfos.AddRange(items.OfType<TVTRoomInfo>());
            booking.TVTRoomEvents.AddRange(items.OfType<TVTRoomEvent>());
            var dir = Path.Combine(config.MediasDir, "misc", "booking");
            Directory.CreateDirectory(dir);
            booking.write(Path.Combine(dir, screenId + ".xml"));
        }

        private static TVTRoomInfo Room(int id, string name, string signage) => new TVTRoomInfo { id = id, name = name, signage_name = signage };

        /// <summary>
        /// Times are built on Today, so the hours and minutes given here are local times of the
        /// test day.
        /// </summary>
        private static TVTRoomEvent Event(string room, string name, int h1, int m1, int h2, int m2) => new TVTRoomEvent
        {
            room_name = room,
            name = name,
            startTime = Today.AddHours(h1).AddMinutes(m1),
            endTime = Today.AddHours(h2).AddMinutes(m2)
        };

        /// <summary>
        /// Each call gives a configuration over a new temporary folder, so tests share no booking
        /// files, templates or metrics.
        /// </summary>
        private static ITVToolsConfiguration Config()
        {
            // DispatchProxy.Create returns an instance of a generated subclass of MediasOnly that
            // implements the interface; the cast through object reaches its Dir field.
            var config = DispatchProxy.Create<ITVToolsConfiguration, MediasOnly>();
            ((MediasOnly)(object)config).Dir = Directory.CreateTempSubdirectory("solum").FullName;
            return config;
        }

        /// <summary>A configuration that knows only its medias folder.</summary>
        public class MediasOnly : DispatchProxy
        {
            public string Dir = "";

            /// <summary>
            /// Only the MediasDir getter is answered; any other member throws
            /// NotSupportedException, so code under test that reads another setting fails visibly.
            /// </summary>
            protected override object? Invoke(MethodInfo? method, object?[]? args) =>
                method!.Name == "get_MediasDir" ? Dir : throw new NotSupportedException(method.Name);
        }
    }
}
