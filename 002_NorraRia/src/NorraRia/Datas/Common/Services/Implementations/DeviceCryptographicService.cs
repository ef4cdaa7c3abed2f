// Stand-in: the format of the licence keys is not part of this tree, so this service reads no
// key and refuses every one. The licence check of the callers (ChangeKeyAsync) stays in force.
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Refuses every licence key (see the note at the top of the file).
    /// </summary>
    public class DeviceCryptographicService : IDeviceCryptographicService
    {
        private readonly ILogger<DeviceCryptographicService> _logger;

        public DeviceCryptographicService(ILogger<DeviceCryptographicService> logger)
        {
            _logger = logger;
        }

        public Task<bool> ExtractMatruDataAsync(string key, MatruDataResult result)
        {
            _logger.LogWarning("Licence key refused: keys cannot be read by this server");
            return Task.FromResult(false);
        }
    }
}
