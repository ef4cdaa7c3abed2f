/*
 * Turns TVTComputer entities into DeviceDto objects, either one at a time or as a list. ToDto
 * first calls putArgument on the entity and then copies its fields. Along the way it replaces each
 * null string with an empty string and turns a sinceDate in or before the year 1900 into null.
 * ToDtoList returns an empty list for a null sequence and otherwise runs each element through
 * ToDto, so every non-null element gets the same putArgument call before it is read.
 */
using FenleVia.Models.DTOs;
using QuaviZo.sources;

namespace FenleVia.Extensions
{
    /// <summary>
    /// Extension methods for mapping TVTComputer to DeviceDto
    /// </summary>
    public static class DeviceMappingExtensions
    {
        /// <summary>
        /// Converts a TVTComputer entity to a DeviceDto
        /// </summary>
        public static DeviceDto? ToDto(this TVTComputer computer)
        {
            // A null entity yields null rather than throwing, which lets ToDtoList drop null
            // elements instead of failing on them.
            if (computer == null)
            {
                return null;
            }

            // This call runs before any field is read, so every value copied below reflects
            // whatever state it leaves on the entity.
            computer.putArgument();

            // compteurLANVORIX feeds both Id and EveryWhereId, so the two always match. SinceDate
            // keeps the value only when its year is after 1900: a default value with year 1
            // becomes null, and so does any value in the year 1900 itself.
            return new DeviceDto
            {
                Id = computer.compteurLANVORIX,
                Name = computer.PCName ?? string.Empty,
                Type = computer.type,
                MachineCode = computer.machineCode ?? string.Empty,
                MacAddress = computer.MAC ?? string.Empty,
                CompanyId = computer.company_ID,
                Level = computer.Level,
                LastModified = computer.lastModified,
                EveryWhereId = computer.compteurLANVORIX,
                State = computer.state,
                Since = computer.since ?? string.Empty,
                SinceDate = computer.sinceDate.Year > 1900 ? computer.sinceDate : null,
                Version = computer.version ?? string.Empty,
                TvLauncher = computer.TVLauncher ?? string.Empty,
                TvService = computer.TVService ?? string.Empty,
                Brand = computer.Brand ?? string.Empty,
                Display = computer.Display ?? string.Empty,
                Hardware = computer.Hardware ?? string.Empty,
                Rooted = computer.rooted,
                AndroidVersion = computer.androidVersion ?? string.Empty,
                ScreenResolution = computer.screenResolution ?? string.Empty,
                Audio = computer.audio ?? string.Empty,
                Timezone = computer.timezone ?? string.Empty,
                LevelName = computer.levelName ?? string.Empty,
                ScreenOrientation = computer.ScreenOrientation ?? string.Empty,
                CacheUpdateDelay = computer.CacheUpdateDelay ?? string.Empty,
                StreamExoplayer = computer.StreamExoplayer ?? string.Empty,
                DisableExoplayer = computer.DisableExoplayer ?? string.Empty,
                VideoRenderMode = computer.VideoRenderMode ?? string.Empty,
                DisableWebSocket = computer.DisableWebSocket ?? string.Empty,
                EnableWebSocketServer = computer.EnableWebSocketServer ?? string.Empty,
                WebSocketServer = computer.WebSocketServer ?? string.Empty,
                UserVariable0 = computer.UserVariable0 ?? string.Empty,
                UserVariable1 = computer.UserVariable1 ?? string.Empty,
                UserVariable2 = computer.UserVariable2 ?? string.Empty,
                UserVariable3 = computer.UserVariable3 ?? string.Empty,
                UserVariable4 = computer.UserVariable4 ?? string.Empty,
                UserVariable5 = computer.UserVariable5 ?? string.Empty,
                UserVariable6 = computer.UserVariable6 ?? string.Empty,
                UserVariable7 = computer.UserVariable7 ?? string.Empty,
                UserVariable8 = computer.UserVariable8 ?? string.Empty,
                LanInfo = computer.lanInfo ?? string.Empty,
                Licence = computer.licence ?? string.Empty,
            };
        }

        /// <summary>
        /// Converts a collection of TVTComputer entities to DeviceDtos
        /// </summary>
        public static List<DeviceDto> ToDtoList(this IEnumerable<TVTComputer>? computers)
        {
            if (computers == null)
            {
                return new List<DeviceDto>();
            }

            // Select stays lazy until ToList runs. ToDto returns null only for null elements, and
            // Where removes them, so five entities with one null give a list of four. The trailing
            // ! only silences the nullable warning on the element type.
            return computers
                .Select(c => c.ToDto())
                .Where(dto => dto != null)
                .ToList()!;
        }
    }
}
