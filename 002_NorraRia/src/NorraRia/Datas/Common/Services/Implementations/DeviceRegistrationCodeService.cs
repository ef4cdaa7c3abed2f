using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Validates the codes that players show: a pending, unexpired code creates the player in
    /// Computers at the chosen schedule level and marks the code as validated.
    /// </summary>
    public class DeviceRegistrationCodeService : IDeviceRegistrationCodeService
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILogger<DeviceRegistrationCodeService> _logger;

        public DeviceRegistrationCodeService(IDeviceRepository deviceRepository, ILogger<DeviceRegistrationCodeService> logger)
        {
            _deviceRepository = deviceRepository ?? throw new ArgumentNullException(nameof(deviceRepository));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task<List<PendingDeviceRegistration>> GetPendingDeviceRegistrationsAsync()
        {
            return _deviceRepository.GetPendingDeviceRegistrationsAsync();
        }

        /// <summary>
        /// A companyId of 0 takes the company stored with the code.
        /// </summary>
        public async Task<DeviceRegistrationResult> ValidateDeviceRegistrationAsync(string registrationCode, int companyId, string deviceName, int scheduleLevelId)
        {
            var pending = (await _deviceRepository.GetPendingDeviceRegistrationsAsync(registrationCode)).FirstOrDefault();
            if (pending == null)
            {
                _logger.LogWarning("Registration code {RegistrationCode} is unknown, expired or already validated", registrationCode);
                return new DeviceRegistrationResult { ErrorMessage = "Invalid or expired registration code" };
            }

            string levelName = pending.scheduleLevelId == scheduleLevelId ? pending.scheduleLevelName ?? "" : "";
            var device = new Device
            {
                Name = deviceName,
                MachineCode = pending.machineCode,
                Type = pending.deviceType ?? 0,
                CompanyId = companyId > 0 ? companyId : pending.companyId,
                ScheduleLevel = levelName
            };

            int deviceId = await _deviceRepository.InsertAsync(device);
            if (deviceId <= 0)
                return new DeviceRegistrationResult { ErrorMessage = "The device could not be created" };

            await _deviceRepository.UpdateScheduleLevelAsync(deviceId, scheduleLevelId, levelName);
            if (!await _deviceRepository.CompleteDeviceRegistrationAsync(registrationCode, deviceId, deviceName, scheduleLevelId, levelName))
                return new DeviceRegistrationResult { DeviceId = deviceId, ErrorMessage = "The registration code could not be marked as validated" };

            _logger.LogInformation("Registration code {RegistrationCode} validated: device {DeviceId} '{DeviceName}' at level {Level}",
                registrationCode, deviceId, deviceName, scheduleLevelId);
            return new DeviceRegistrationResult
            {
                Success = true,
                DeviceId = deviceId,
                DeviceType = device.Type,
                DeviceName = deviceName,
                Level = scheduleLevelId,
                ScheduleLevel = levelName
            };
        }

        public Task CleanupExpiredRegistrationCodesAsync()
        {
            return _deviceRepository.CleanupExpiredRegistrationCodesAsync();
        }
    }
}
