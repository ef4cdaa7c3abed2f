/*
 * Turns a screen's booking XML file into what an e-paper screen should show: for each room, what
 * is on now, what comes next and when the display must switch. CalculateStateAsync loads the
 * booking, shifts the reference time into the booking's time zone, and builds either one room
 * state (screen ids below 100000) or one per room. Each room state comes from picking a current
 * and a next event and handing them to BuildCurrentState, BuildNextState and CalculateSwitchTime.
 * ProcessScreenAsync then writes the result to a _res.json file and compares it with the
 * _last_sent.json snapshot, which in this class only SaveLastSentAsync writes.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;
using NorraRia.Datas.Configuration.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Implementations
{
    /// <summary>
    /// V2 implementation of BookingScreenProcessor with multi-timezone support and accurate scheduling.
    /// Calculates current and next states based on room booking events.
    /// </summary>
    public class BookingScreenProcessorV2 : IBookingScreenProcessor
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<BookingScreenProcessorV2> _logger;
        /// <summary>
        /// Per-screen trace log built from the configuration in the constructor rather than
        /// injected; the step-by-step processing trace goes here, while _logger receives errors,
        /// warnings and debug lines.
        /// </summary>
        private readonly EpaperLogger _epaperLogger;

        /// <summary>
        /// Shared by the writes of _res.json and _last_sent.json and by the read of
        /// _last_sent.json, so the camelCase property names written are the ones matched when
        /// reading back; changing the policy would stop matching names in snapshots already on
        /// disk.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public BookingScreenProcessorV2(
            ITVToolsConfiguration configuration,
            ILogger<BookingScreenProcessorV2> logger)
        {
            _configuration = configuration;
            _logger = logger;
            _epaperLogger = new EpaperLogger(configuration);
        }

        /// <summary>
        /// Builds the state without touching the saved JSON files, so callers can use it on its
        /// own; any failure is logged to both loggers and rethrown.
        /// </summary>
        public async Task<EpaperState> CalculateStateAsync(int screenId, DateTime referenceTime)
        {
            _epaperLogger.LogProcessingStart(screenId, referenceTime);

            try
            {
                // A missing booking file is an error, not an empty schedule; the exception is
                // caught below, logged and rethrown.
                string bookingPath = GetBookingFilePath(screenId);
                if (!File.Exists(bookingPath))
                {
                    throw new FileNotFoundException($"Booking file not found: {bookingPath}", bookingPath);
                }

                // A null result from load is treated as a parse failure.
                var booking = new QuaviZo.sources.TVTBooking().load(bookingPath);
                if (booking == null)
                {
                    throw new InvalidOperationException($"Failed to parse booking file: {bookingPath}");
                }

                if (booking.TVTRoomInfos == null || booking.TVTRoomInfos.Count == 0)
                {
                    throw new InvalidOperationException($"No room information found in booking file: {bookingPath}");
                }

                // Event start and end times are compared against this local value. For example,
                // 08:30 UTC with a booking zone of UTC+1 becomes 09:30, so an event from 09:00 to
                // 10:00 counts as current.
                var localReferenceTime = ConvertToLocalTime(booking, referenceTime);

                // The screen id alone picks the layout: 100042 gives floor_summary and 42 gives
                // single_room.
                var screenType = screenId >= 100000 ? "floor_summary" : "single_room";

                EpaperState state;

                if (screenType == "single_room")
                {
                    // Only the first room entry is used for a single-room screen; any further
                    // rooms in the file are ignored, and events are filtered to this room's name.
                    var roomInfo = booking.TVTRoomInfos[0];
                    _epaperLogger.LogRoomInfo(screenId, roomInfo.name ?? "Unknown");

                    var roomState = await CalculateRoomStateAsync(roomInfo, booking.TVTRoomEvents, localReferenceTime);

                    // ReferenceTime keeps the caller's value rather than the local one, and
                    // CalculatedAt is the UTC wall clock at build time.
                    state = new EpaperState
                    {
                        ScreenId = screenId,
                        ScreenType = "single_room",
                        RoomName = roomState.RoomName,
                        CalculatedAt = DateTime.UtcNow,
                        ReferenceTime = referenceTime,
                        CurrentState = roomState.CurrentState,
                        NextState = roomState.NextState,
                        ScheduleSwitchAt = roomState.ScheduleSwitchAt
                    };

                    LogCalculatedState(screenId, state);
                }
                else
                {
                    // Multi-room floor_summary: process all rooms
                    _epaperLogger.LogFloorSummary(screenId, booking.TVTRoomInfos.Count);

                    var roomStates = new List<EpaperRoomState>();
                    // Rooms are processed one after another in file order; each call filters the
                    // full event list by that room's name.
                    foreach (var roomInfo in booking.TVTRoomInfos)
                    {
                        var roomState = await CalculateRoomStateAsync(roomInfo, booking.TVTRoomEvents, localReferenceTime);
                        roomStates.Add(roomState);
                    }

                    // A floor summary does not set the top-level RoomName, CurrentState, NextState
                    // or ScheduleSwitchAt; all per-room data is in Rooms.
                    state = new EpaperState
                    {
                        ScreenId = screenId,
                        ScreenType = "floor_summary",
                        CalculatedAt = DateTime.UtcNow,
                        ReferenceTime = referenceTime,
                        Rooms = roomStates
                    };

                    LogCalculatedStateMultiRoom(screenId, state);
                }

                return state;
            }
            catch (Exception ex)
            {
                // Logged to both the per-screen trace and the application log; the bare throw
                // keeps the original stack trace for the caller.
                _epaperLogger.LogError(screenId, "Failed to calculate state", ex);
                _logger.LogError(ex, "Error calculating state for screen {ScreenId}", screenId);
                throw;
            }
        }

        /// <summary>
        /// Returns the freshly calculated state and whether it differs from the last snapshot sent.
        /// It never writes _last_sent.json itself, so hasChanged is computed against the same old
        /// snapshot until SaveLastSentAsync is called.
        /// </summary>
        public async Task<(EpaperState State, bool HasChanged)> ProcessScreenAsync(int screenId, DateTime referenceTime)
        {
            try
            {
                var currentState = await CalculateStateAsync(screenId, referenceTime);
                // The result file is written before the comparison, so _res.json holds the latest
                // calculation even when nothing has changed.
                await SaveResultAsync(screenId, currentState);

                // Null when no snapshot exists or it cannot be read; DetectChanges then reports
                // "First time processing".
                var lastSent = await LoadLastSentAsync(screenId);
                var hasChanged = currentState.HasChangedFrom(lastSent);

                // The change list only feeds the log text; the returned flag comes from
                // HasChangedFrom, so the two can disagree without affecting the decision.
                var changes = DetectChanges(currentState, lastSent);
                _epaperLogger.LogComparison(screenId, lastSent?.CalculatedAt, hasChanged, changes);
                _epaperLogger.LogDecision(screenId, hasChanged, hasChanged ? string.Join(", ", changes) : "already sent");

                return (currentState, hasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing screen {ScreenId}", screenId);
                throw;
            }
        }

        // MARK: - V2 Logic Implementation

        /// <summary>
        /// V2: Calculates the state for a single room.
        /// </summary>
        private async Task<EpaperRoomState> CalculateRoomStateAsync(TVTRoomInfo roomInfo, List<TVTRoomEvent> allEvents, DateTime localReferenceTime)
        {
            // Picks this room's current and next event and turns them into display states. Runs on
            // the thread pool and touches no shared state, so rooms cannot affect each other.
            return await Task.Run(() =>
            {
                // A null event list gives an empty list, which leaves both events null: a free
                // room with "Aucune réservation prévue" and no next state or switch time.
                var roomEvents = allEvents?
                    .Where(e => e.room_name == roomInfo.name)
                    .OrderBy(e => e.startTime)
                    .ToList() ?? new List<TVTRoomEvent>();

                TVTRoomEvent? currentEvent = null;
                TVTRoomEvent? nextEvent = null;

                // Walks events in start order, skipping ones that have already ended. The first
                // event whose interval contains the reference time becomes current, and its
                // successor in start order becomes next. The interval is half-open: at 10:00 an
                // event from 09:00 to 10:00 is already over. When none contains it, the first
                // event starting later becomes next.
                for (int i = 0; i < roomEvents.Count; i++)
                {
                    var evt = roomEvents[i];

                    // Check if we're currently in this event
                    if (evt.startTime <= localReferenceTime && localReferenceTime < evt.endTime)
                    {
                        currentEvent = evt;
                        // The next event is the one after this one
                        if (i + 1 < roomEvents.Count)
                        {
                            // The successor is taken purely by start order, so it can overlap the
                            // current event or start at the same time.
                            nextEvent = roomEvents[i + 1];
                        }
                        break;
                    }
                    else if (evt.startTime > localReferenceTime)
                    {
                        // This event hasn't started yet
                        nextEvent = evt;
                        break;
                    }
                }

                var roomName = roomInfo.name ?? "Unknown";
                // signage_name is preferred for display, while RoomName stays the raw name used to
                // match events.
                var displayName = roomInfo.signage_name ?? roomInfo.name ?? "Unknown";

                return new EpaperRoomState
                {
                    RoomId = roomInfo.id,
                    RoomName = roomName,
                    DisplayName = displayName,
                    CurrentState = BuildCurrentState(currentEvent, nextEvent, localReferenceTime),
                    NextState = BuildNextState(currentEvent, nextEvent, localReferenceTime),
                    ScheduleSwitchAt = CalculateSwitchTime(currentEvent, nextEvent)
                };
            });
        }

        /// <summary>
        /// V2: Converts UTC reference time to room's local timezone.
        /// </summary>
        private DateTime ConvertToLocalTime(TVTBooking booking, DateTime referenceTime)
        {
            // Normalize to UTC first
            var utcTime = referenceTime.Kind switch
            {
                DateTimeKind.Utc => referenceTime,
                DateTimeKind.Local => referenceTime.ToUniversalTime(),
                DateTimeKind.Unspecified => DateTime.SpecifyKind(referenceTime, DateTimeKind.Utc),
                _ => referenceTime
            };

            // Get booking's timezone
            TimeZoneInfo? tz = null;
            // timeZoneID is tried first, and timeZoneIANA only when timeZoneID is empty, not when
            // its lookup fails. A lookup exception is logged as a warning, and the UTC value is
            // returned. If both ids are empty, UTC is returned without any warning.
            try
            {
                if (!string.IsNullOrEmpty(booking.timeZoneID))
                {
                    tz = TimeZoneInfo.FindSystemTimeZoneById(booking.timeZoneID);
                }
                else if (!string.IsNullOrEmpty(booking.timeZoneIANA))
                {
                    // Try to find by IANA ID
                    tz = TimeZoneInfo.FindSystemTimeZoneById(booking.timeZoneIANA);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to find timezone {TimeZoneId}/{TimeZoneIANA}, using UTC", 
                    booking.timeZoneID, booking.timeZoneIANA);
            }

            if (tz != null)
            {
                // The input was normalized to UTC first; a DateTimeKind.Unspecified value is taken
                // as already UTC, not shifted.
                return TimeZoneInfo.ConvertTimeFromUtc(utcTime, tz);
            }

            // Fallback to UTC
            return utcTime;
        }

        /// <summary>
        /// V2: Finds current event and next event by examining actual event times.
        /// Unlike V1, this searches the actual events array to find the event at the reference time
        /// and the immediately subsequent event.
        /// </summary>
        private Task<(TVTRoomEvent?, TVTRoomEvent?)> FindCurrentAndNextEventsAsync(TVTBooking booking, DateTime localReferenceTime)
        {
            // Runs the same current/next walk as CalculateRoomStateAsync, but over every event in
            // the booking without filtering by room. It returns a pair of nulls when there are no
            // events.
            return Task.Run(() =>
            {
                if (booking.TVTRoomEvents == null || booking.TVTRoomEvents.Count == 0)
                {
                    return (currentEvent: null, nextEvent: null);
                }

                // Get all events sorted by start time
                var sortedEvents = booking.TVTRoomEvents
                    .OrderBy(e => e.startTime)
                    .ToList();

                TVTRoomEvent? currentEvent = null;
                TVTRoomEvent? nextEvent = null;

                for (int i = 0; i < sortedEvents.Count; i++)
                {
                    var evt = sortedEvents[i];

                    // Check if we're currently in this event
                    if (evt.startTime <= localReferenceTime && localReferenceTime < evt.endTime)
                    {
                        currentEvent = evt;
                        // The next event is the one after this one
                        if (i + 1 < sortedEvents.Count)
                        {
                            nextEvent = sortedEvents[i + 1];
                        }
                        break;
                    }
                    else if (evt.startTime > localReferenceTime)
                    {
                        // This event hasn't started yet
                        nextEvent = evt;
                        break;
                    }
                }

                return (currentEvent, nextEvent);
            });
        }

        /// <summary>
        /// V2: Builds the current state based on whether current event exists.
        /// </summary>
        private EpaperStateInfo BuildCurrentState(TVTRoomEvent? currentEvent, TVTRoomEvent? nextEvent, DateTime localTime)
        {
            // An occupied state shows the event name, or "Réservé" when it has none, and stays
            // until the event ends. The localTime argument does not affect the result.
            if (currentEvent != null)
            {
                return new EpaperStateInfo
                {
                    Status = "occupied",
                    StartTime = currentEvent.startTime,
                    EndTime = currentEvent.endTime,
                    DisplayUntil = currentEvent.endTime,
                    Image = new EpaperEventInfo
                    {
                        Title = currentEvent.name ?? "Réservé",
                        Subtitle = $"{FormatTime(currentEvent.startTime)} - {FormatTime(currentEvent.endTime)}",
                        StartTime = currentEvent.startTime,
                        EndTime = currentEvent.endTime
                    }
                };
            }
            else
            {
                // A free state lasts until the next event starts, or indefinitely (null
                // DisplayUntil) when nothing is booked; for example, free with a booking at 10:00
                // shows "Prochaine réservation : 10:00".
                return new EpaperStateInfo
                {
                    Status = "free",
                    DisplayUntil = nextEvent?.startTime,
                    Image = new EpaperEventInfo
                    {
                        Title = "Libre",
                        Subtitle = nextEvent != null 
                            ? $"Prochaine réservation : {FormatTime(nextEvent.startTime)}" 
                            : "Aucune réservation prévue"
                    }
                };
            }
        }

        /// <summary>
        /// V2: Determines the next state based on gap between current and next events.
        /// </summary>
        private EpaperStateInfo? BuildNextState(TVTRoomEvent? currentEvent, TVTRoomEvent? nextEvent, DateTime localTime)
        {
            // Four cases: current and next gives free or occupied depending on the gap; only
            // current gives free with nothing booked; only next gives that event as occupied;
            // neither gives null.
            if (currentEvent != null && nextEvent != null)
            {
                // We have both current and next events

                // Check if there's a significant gap (>= 1 minute) between current event end and next event start
                var gapDuration = nextEvent.startTime - currentEvent.endTime;
                // The gap is measured from current end to next start. Current 09:00–10:00 and next
                // 10:30 give 30 minutes, so the next state is free 10:00–10:30. A next start at
                // 10:00:30 gives 0.5 minutes, and an overlapping start gives a negative gap; both
                // mean the next state is the next event, occupied.
                bool hasGap = gapDuration.TotalMinutes >= 1;

                if (hasGap)
                {
                    // There's a significant gap, so next state is free
                    return new EpaperStateInfo
                    {
                        Status = "free",
                        StartTime = currentEvent.endTime,
                        EndTime = nextEvent.startTime,
                        DisplayUntil = nextEvent.startTime,
                        Image = new EpaperEventInfo
                        {
                            Title = "Libre",
                            Subtitle = $"{FormatTime(currentEvent.endTime)} - {FormatTime(nextEvent.startTime)}",
                            StartTime = currentEvent.endTime,
                            EndTime = nextEvent.startTime
                        }
                    };
                }
                else
                {
                    // They're adjacent (gap < 1 minute), so next state is occupied
                    return new EpaperStateInfo
                    {
                        Status = "occupied",
                        StartTime = nextEvent.startTime,
                        EndTime = nextEvent.endTime,
                        DisplayUntil = nextEvent.endTime,
                        Image = new EpaperEventInfo
                        {
                            Title = nextEvent.name ?? "Réservé",
                            Subtitle = $"{FormatTime(nextEvent.startTime)} - {FormatTime(nextEvent.endTime)}",
                            StartTime = nextEvent.startTime,
                            EndTime = nextEvent.endTime
                        }
                    };
                }
            }
            else if (currentEvent != null && nextEvent == null)
            {
                // Only current event, no upcoming events
                return new EpaperStateInfo
                {
                    Status = "free",
                    DisplayUntil = null,
                    Image = new EpaperEventInfo
                    {
                        Title = "Libre",
                        Subtitle = "Aucune réservation prévue"
                    }
                };
            }
            else if (currentEvent == null && nextEvent != null)
            {
                // No current event, but future event is scheduled
                return new EpaperStateInfo
                {
                    Status = "occupied",
                    StartTime = nextEvent.startTime,
                    EndTime = nextEvent.endTime,
                    DisplayUntil = nextEvent.endTime,
                    Image = new EpaperEventInfo
                    {
                        Title = nextEvent.name ?? "Réservé",
                        Subtitle = $"{FormatTime(nextEvent.startTime)} - {FormatTime(nextEvent.endTime)}",
                        StartTime = nextEvent.startTime,
                        EndTime = nextEvent.endTime
                    }
                };
            }
            else
            {
                // No events at all
                return null;
            }
        }

        /// <summary>
        /// V2: Calculates when the state will next change.
        /// </summary>
        private DateTime? CalculateSwitchTime(TVTRoomEvent? currentEvent, TVTRoomEvent? nextEvent)
        {
            // The switch comes at the end of the current event, otherwise at the start of the next
            // one. For example, free at 09:40 with a booking at 10:00 switches at 10:00. With no
            // events there is no switch time.
            if (currentEvent != null)
            {
                // We're currently in an event, so the switch happens when it ends
                return currentEvent.endTime;
            }
            else if (nextEvent != null)
            {
                // We're not in an event, so switch when next event starts
                return nextEvent.startTime;
            }
            else
            {
                return null;
            }
        }

        private string FormatTime(DateTime dt)
        {
            // Renders 24-hour, zero-padded hours and minutes, so 9:05 pm becomes "21:05".
            return dt.ToString("HH:mm");
        }

        private void LogCalculatedState(int screenId, EpaperState state)
        {
            // A free room with no upcoming booking has a null DisplayUntil, which falls back to
            // DateTime.MinValue and is logged as "until 00:00".
            var currentStateStr = state.CurrentState.Status == "free" 
                ? $"until {FormatTime(state.CurrentState.DisplayUntil ?? DateTime.MinValue)}"
                : $"\"{state.CurrentState.Image.Title}\" ({state.CurrentState.Image.Subtitle})";

            _epaperLogger.LogCurrentState(screenId, state.CurrentState.Status.ToUpper(), currentStateStr);

            if (state.NextState != null)
            {
                var nextStateStr = state.NextState.Status == "free" 
                    ? "FREE"
                    : $"\"{state.NextState.Image.Title}\" ({state.NextState.Image.Subtitle})";
                _epaperLogger.LogNextState(screenId, nextStateStr);
            }
            else
            {
                _epaperLogger.LogNextState(screenId, null);
            }

            _epaperLogger.LogSwitchTime(screenId, state.ScheduleSwitchAt);
        }

        private void LogCalculatedStateMultiRoom(int screenId, EpaperState state)
        {
            // Floor summaries log one block per room through the generic Log call instead of the
            // single-room state methods.
            if (state.Rooms == null || state.Rooms.Count == 0)
            {
                _epaperLogger.Log(screenId, "No rooms processed");
                return;
            }

            foreach (var room in state.Rooms)
            {
                _epaperLogger.Log(screenId, $"--- Room: {room.DisplayName} (id={room.RoomId}) ---");

                var currentStateStr = room.CurrentState.Status == "free" 
                    ? $"until {FormatTime(room.CurrentState.DisplayUntil ?? DateTime.MinValue)}"
                    : $"\"{room.CurrentState.Image.Title}\" ({room.CurrentState.Image.Subtitle})";

                _epaperLogger.Log(screenId, $"  Current: {room.CurrentState.Status.ToUpper()} {currentStateStr}");

                if (room.NextState != null)
                {
                    var nextStateStr = room.NextState.Status == "free" 
                        ? "FREE"
                        : $"\"{room.NextState.Image.Title}\" ({room.NextState.Image.Subtitle})";
                    _epaperLogger.Log(screenId, $"  Next: {nextStateStr}");
                }
                else
                {
                    _epaperLogger.Log(screenId, "  Next: NONE");
                }

                _epaperLogger.Log(screenId, $"  Switch at: {(room.ScheduleSwitchAt.HasValue ? FormatTime(room.ScheduleSwitchAt.Value) : "N/A")}");
            }
        }

        /// <summary>
        /// Compares only top-level fields: current status and title, next-state presence and title,
        /// and switch time; the Rooms list of a floor summary is not compared. The list describes
        /// what differs and does not decide the outcome.
        /// </summary>
        private List<string> DetectChanges(EpaperState current, EpaperState? lastSent)
        {
            var changes = new List<string>();

            if (lastSent == null)
            {
                changes.Add("First time processing");
                return changes;
            }

            if (current.CurrentState.Status != lastSent.CurrentState.Status)
            {
                changes.Add($"Current status changed: {lastSent.CurrentState.Status} → {current.CurrentState.Status}");
            }

            if (current.CurrentState.Image.Title != lastSent.CurrentState.Image.Title)
            {
                changes.Add($"Current title changed: \"{lastSent.CurrentState.Image.Title}\" → \"{current.CurrentState.Image.Title}\"");
            }

            if ((current.NextState == null) != (lastSent.NextState == null))
            {
                changes.Add($"Next state presence changed");
            }
            else if (current.NextState != null && lastSent.NextState != null)
            {
                if (current.NextState.Image.Title != lastSent.NextState.Image.Title)
                {
                    changes.Add($"Next event changed: \"{lastSent.NextState.Image.Title}\" → \"{current.NextState.Image.Title}\"");
                }
            }

            if (current.ScheduleSwitchAt != lastSent.ScheduleSwitchAt)
            {
                // A null switch time formats as an empty string on either side of the arrow.
                changes.Add($"Switch time changed: {lastSent.ScheduleSwitchAt:HH:mm} → {current.ScheduleSwitchAt:HH:mm}");
            }

            return changes;
        }

        private async Task<EpaperState?> LoadLastSentAsync(int screenId)
        {
            var filePath = GetLastSentFilePath(screenId);
            // No snapshot yet returns null, the same result as an unreadable one.
            if (!File.Exists(filePath))
                return null;

            try
            {
                string json = await File.ReadAllTextAsync(filePath);
                // A read or deserialization exception is logged as a warning and also yields null,
                // so a damaged snapshot is handled like a missing one.
                return JsonSerializer.Deserialize<EpaperState>(json, JsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load last sent state for screen {ScreenId}", screenId);
                return null;
            }
        }

        private async Task SaveResultAsync(int screenId, EpaperState state)
        {
            var resultPath = GetResultFilePath(screenId);
            EnsureDirectoryExists(resultPath);

            string json = JsonSerializer.Serialize(state, JsonOptions);
            // Overwrites the whole file on every run; the ePaper folder is created beforehand if
            // needed.
            await File.WriteAllTextAsync(resultPath, json);

            _logger.LogDebug("Saved result for screen {ScreenId} to {Path}", screenId, resultPath);
        }

        /// <summary>
        /// Stores the state as the snapshot that later ProcessScreenAsync calls compare against; it
        /// is the only method here that writes _last_sent.json.
        /// </summary>
        public async Task SaveLastSentAsync(int screenId, EpaperState state)
        {
            var filePath = GetLastSentFilePath(screenId);
            EnsureDirectoryExists(filePath);

            string json = JsonSerializer.Serialize(state, JsonOptions);
            await File.WriteAllTextAsync(filePath, json);

            _logger.LogDebug("Saved last_sent for screen {ScreenId}", screenId);
        }

        // MARK: - File Path Helpers

        private string GetBookingFilePath(int screenId)
        {
            // The booking file sits at <MediasDir>/misc/booking/<screenId>.xml; the JSON outputs
            // go into its ePaper subfolder.
            return Path.Combine(_configuration.MediasDir, "misc", "booking", $"{screenId}.xml");
        }

        private string GetLastSentFilePath(int screenId)
        {
            return Path.Combine(_configuration.MediasDir, "misc", "booking", "ePaper", $"{screenId}_last_sent.json");
        }

        private string GetResultFilePath(int screenId)
        {
            return Path.Combine(_configuration.MediasDir, "misc", "booking", "ePaper", $"{screenId}_res.json");
        }

        private void EnsureDirectoryExists(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            // Directory.CreateDirectory also creates any missing parent folders, so one call
            // covers the whole misc/booking/ePaper chain.
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
