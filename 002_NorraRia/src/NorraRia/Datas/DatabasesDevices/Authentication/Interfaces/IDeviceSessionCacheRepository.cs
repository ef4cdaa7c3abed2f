namespace NorraRia.Datas.DatabasesDevices.Authentication.Interfaces
{
    /// <summary>
    /// Interface pour la gestion du cache des sessions CacheDevice
    /// </summary>
    public interface IDeviceSessionCacheRepository
    {
        /// <summary>
        /// Device session cache keyed by guid; same shape as the user cache but stores a device id
        /// instead of an email.
        /// </summary>
        Task<bool> StoreSessionDataAsync(string guid, string deviceId, int userId, string serializedData, TimeSpan cacheExpiration);
        Task<string?> GetSessionDataAsync(string guid);
        Task<bool> DeleteSessionDataAsync(string guid);
        Task<bool> CleanupExpiredEntriesAsync();
    }
}
