namespace NorraRia.Datas.Common.Middleware.Caching;

/// <summary>
/// In-memory cache in named sections, each entry with an absolute expiry.
/// </summary>
public interface ICacheService
{
    bool TryGetValue<TKey, TValue>(string cacheName, TKey key, out TValue? value);
    void Set<TKey, TValue>(string cacheName, TKey key, TValue value, TimeSpan? expiration = null);
    void Remove<TKey>(string cacheName, TKey key);
    void ClearCache(string cacheName);
    void CleanupExpiredEntries();
    Dictionary<string, int> GetCacheStats();
}
