using NorraRia.Models.DeviceInfo;

namespace NorraRia.Datas.Common.Services.DeviceInfo.Interfaces
{
    /// <summary>
    /// Stores the configuration files of the players (files plus ComputersConfigIndex).
    /// </summary>
    public interface IDeviceConfigStorageService
    {
        Task<DeviceConfigMetadata> StoreConfigAsync(int deviceId, string configType, string content, bool hasChanges, string? changesSummary);
    }
}
