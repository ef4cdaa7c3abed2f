/*
 * Maps Device entities into DeviceRegistryDto objects, either singly or for a whole sequence.
 * ToRegistryDto calls ExtractProperties on the device before reading it. It then copies the
 * fields, turning null strings into empty strings and passing the other members through unchanged.
 * ToRegistryDtoList returns an empty list for a null sequence; otherwise it maps each element
 * through ToRegistryDto and drops the null results, so null devices never reach the list.
 */
using NorraRia.Models.Devices;
using FenleVia.Models.DTOs;

namespace FenleVia.Extensions
{
    /// <summary>
    /// Extension methods to map Device to DeviceRegistryDto.
    /// </summary>
    public static class DeviceRegistryMappingExtensions
    {
        /// <summary>
        /// Converts a Device entity to a DeviceRegistryDto.
        /// </summary>
        /// <param name="device">The device entity to convert</param>
        /// <returns>The DeviceRegistryDto, or null if device is null</returns>
        public static DeviceRegistryDto? ToRegistryDto(this Device? device)
        {
            // Returning early means ExtractProperties is never called on a null device, and
            // callers get null instead of an exception.
            if (device == null)
                return null;

            // Extract computed properties from device fields
            device.ExtractProperties();

            // Only members mapped with ?? string.Empty are normalised, so the DTO never carries
            // null for those strings. Members copied without it, such as Level, Picture, RdpWidth
            // or HasAlarm, keep whatever value the device holds. All values read here are the ones
            // present after ExtractProperties has run.
            return new DeviceRegistryDto
            {
                Id = device.Id,
                Name = device.Name ?? string.Empty,
                MachineCode = device.MachineCode ?? string.Empty,
                Type = device.Type,
                CompanyId = device.CompanyId,
                Description = device.Description ?? string.Empty,
                MaintenanceType = device.MaintenanceType,

                // Maintenance credentials
                MaintenanceLogin = device.MaintenanceLogin ?? string.Empty,
                MaintenancePassword = device.MaintenancePassword ?? string.Empty,
                MaintenanceName = device.MaintenanceName ?? string.Empty,

                // Schedule and levels
                ScheduleLevel = device.ScheduleLevel ?? string.Empty,

                // Custom/State information
                CustomField2 = device.CustomField2 ?? string.Empty,
                LastActivityDate = device.LastActivityDate ?? string.Empty,
                ConnectionInfo = device.ConnectionInfo ?? string.Empty,
                DeviceInfo = device.DeviceInfo ?? string.Empty,
                CustomField6 = device.CustomField6 ?? string.Empty,

                Level = device.Level,
                DoNotSendAlarm = device.DoNotSendAlarm,
                Picture = device.Picture,

                // Extended fields
                Flag1 = device.Flag1,
                IpAddress = device.IpAddress ?? string.Empty,
                GeoLocationInfo = device.GeoLocationInfo ?? string.Empty,
                Latitude = device.Latitude ?? string.Empty,
                Longitude = device.Longitude ?? string.Empty,
                RdpWidth = device.RdpWidth,
                RdpHeight = device.RdpHeight,
                Kasa1 = device.Kasa1 ?? string.Empty,
                Kasa2 = device.Kasa2 ?? string.Empty,
                Kasa3 = device.Kasa3 ?? string.Empty,
                SelectedDevices = device.SelectedDevices ?? string.Empty,

                MacAddress = device.MacAddress ?? string.Empty,
                FreeSpace = device.FreeSpace,
                LocalIpAddress = device.LocalIpAddress ?? string.Empty,
                LicenseProblem = device.LicenseProblem,
                Variable0 = device.Variable0 ?? string.Empty,
                Variable1 = device.Variable1 ?? string.Empty,
                Variable2 = device.Variable2 ?? string.Empty,

                HasAlarm = device.HasAlarm,
            };
        }

        /// <summary>
        /// Converts a collection of Device entities to DeviceRegistryDtos.
        /// </summary>
        /// <param name="devices">The collection of device entities to convert</param>
        /// <returns>List of DeviceRegistryDto objects</returns>
        public static List<DeviceRegistryDto> ToRegistryDtoList(this IEnumerable<Device>? devices)
        {
            // A null sequence gives a new empty list, so callers can iterate the result without a
            // null check.
            if (devices == null)
                return new List<DeviceRegistryDto>();

            // Null elements come back as null from ToRegistryDto and are filtered out, so the list
            // may be shorter than the input. The ! only suppresses the nullable warning on the
            // element type.
            return devices
                .Select(d => d.ToRegistryDto())
                .Where(dto => dto != null)
                .ToList()!;
        }
    }
}
