namespace NorraRia.Datas.Common.Services.DeviceInfo.Interfaces
{
    /// <summary>
    /// Reads the answers of the OTA commands into a DeviceInfo.
    /// </summary>
    public interface IDeviceInfoParser
    {
        Task<NorraRia.Models.DeviceInfo.DeviceInfo> Parse060InfoResponseAsync(string response, int deviceId);
        Task<NorraRia.Models.DeviceInfo.DeviceInfo> Parse066IniFileResponseAsync(string response, NorraRia.Models.DeviceInfo.DeviceInfo deviceInfo);
        Task<NorraRia.Models.DeviceInfo.DeviceInfo> Parse092LicenseResponseAsync(string response, NorraRia.Models.DeviceInfo.DeviceInfo deviceInfo);
    }
}
