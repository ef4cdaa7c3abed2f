using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Reads the data held in a licence key.
    /// </summary>
    public interface IDeviceCryptographicService
    {
        /// <summary>
        /// False when the key is not valid.
        /// </summary>
        Task<bool> ExtractMatruDataAsync(string key, MatruDataResult result);
    }
}
