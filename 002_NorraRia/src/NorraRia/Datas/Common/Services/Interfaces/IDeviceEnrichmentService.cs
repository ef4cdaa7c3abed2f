using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Fills the device columns of Computers from what the players reported.
    /// </summary>
    public interface IDeviceEnrichmentService
    {
        Task<DeviceEnrichmentResult> EnrichAllDevicesAsync();
    }
}
