using NorraRia.Models.DeviceInfo;

namespace NorraRia.Datas.Common.Services.DeviceInfo.Interfaces
{
    /// <summary>
    /// Updates the device information of the players through OTA commands.
    /// </summary>
    public interface IDeviceInfoUpdateService
    {
        Task<DeviceInfoUpdateBatchResult> UpdateDevicesInfoAsync(IEnumerable<int> deviceIds, bool forceUpdate = false, int maxConcurrency = 5, int? executionId = null);
        Task<List<int>> GetDevicesNeedingUpdateAsync(int daysSinceLastUpdate = 7);
    }
}
