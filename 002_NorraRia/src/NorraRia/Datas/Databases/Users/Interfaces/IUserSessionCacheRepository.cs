/*
 * Declares a cache of serialized session data keyed by a guid string and tagged with a user email
 * and id. Entries are stored with an expiration and purged in bulk.
 */
namespace NorraRia.Datas.Databases.Users.Interfaces
{
    public interface IUserSessionCacheRepository
    {
        Task<bool> StoreSessionDataAsync(string guid, string userEmail, int userId, string serializedData, TimeSpan cacheExpiration);
        Task<string?> GetSessionDataAsync(string guid);
        Task<bool> DeleteSessionDataAsync(string guid);
        Task<bool> CleanupExpiredEntriesAsync();
    }
}
