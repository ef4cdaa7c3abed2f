using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Registration of players with the code they show.
    /// </summary>
    public interface IDeviceRegistrationCodeService
    {
        Task<List<PendingDeviceRegistration>> GetPendingDeviceRegistrationsAsync();
        Task<DeviceRegistrationResult> ValidateDeviceRegistrationAsync(string registrationCode, int companyId, string deviceName, int scheduleLevelId);
        Task CleanupExpiredRegistrationCodesAsync();
    }
}
