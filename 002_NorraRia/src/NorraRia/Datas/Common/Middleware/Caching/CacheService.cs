/*
 * Keeps data in memory as named caches, each a concurrent dictionary of object keys to entries
 * that carry data, an expiry time and the stored type. Expiry is enforced lazily: TryGetValue
 * removes a stale entry when it is read, and CleanupExpiredEntries sweeps all caches. Lifetimes
 * come from the per-name table unless Set is given one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NorraRia.Datas.Common.Middleware.Caching;

public class CacheService : ICacheService
{
    /// <summary>
    /// The outer dictionary is keyed by cache name and filled on first Set. Keys are boxed, so int
    /// 1 and long 1 are different keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<object, CacheEntry>> _caches = new();

    private class CacheEntry
    {
        public object Data { get; set; } = null!;
        public DateTime Expiration { get; set; }
        public Type? DataType { get; set; }
    }

    /// <summary>
    /// Names missing from this table are added by Set with the "default" one-hour value.
    /// </summary>
    private readonly ConcurrentDictionary<string, TimeSpan> _defaultExpirations = new ConcurrentDictionary<string, TimeSpan>();

    public CacheService()
    {
        // Configuration des expirations par défaut pour les différents types de caches
        _defaultExpirations["MediaPaths"] = TimeSpan.FromHours(1);
        _defaultExpirations["MediaMetadata"] = TimeSpan.FromMinutes(30);

        _defaultExpirations["TVT.Sessions"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.PPCStates"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.SyncGroups"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.MasterDBVersions"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.Configuration"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.Licenses"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.SyncMaster"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.SyncClasses"] = TimeSpan.FromHours(24);
        _defaultExpirations["TVT.LANVORIXData"] = TimeSpan.FromHours(24);

        _defaultExpirations["default"] = TimeSpan.FromHours(1);
    }

    public bool TryGetValue<TKey, TValue>(string cacheName, TKey key, out TValue? value)
    {
        value = default;

        if (!_caches.TryGetValue(cacheName, out var cache))
        {
            return false;
        }

        if (!cache.TryGetValue(key!, out var entry))
        {
            return false;
        }

        // Local time is used. Example: Set on "MediaMetadata" at 10:00 with no expiration expires
        // at 10:30, and a read at 10:31 removes the entry and returns false.
        if (DateTime.Now > entry.Expiration)
        {
            cache.TryRemove(key!, out _);
            return false;
        }

        // On essaie d'abord une conversion directe
        if (entry.Data is TValue directValue)
        {
            value = directValue;
            return true;
        }

        // Si la conversion directe échoue mais que les types sont compatibles,
        // tenter une réflexion ou un transtypage alternatif
        try
        {
            // Cette approche fonctionne pour certains types compatibles
            if (typeof(TValue).IsAssignableFrom(entry.DataType))
            {
                // A stored null fails the pattern test above, but when its stored type is
                // assignable to TValue it is returned here as a hit with value null. Cast errors
                // are swallowed and give false.
                value = (TValue)entry.Data;
                return true;
            }
        }
        catch
        {
            // Ignorer les erreurs de transtypage
        }

        return false;
    }

    public void Set<TKey, TValue>(string cacheName, TKey key, TValue value, TimeSpan? expiration = null)
    {
        // Null keys are silently ignored, since the inner dictionary cannot hold them.
        if (key == null)
        {
            return;
        }

        var cache = _caches.GetOrAdd(cacheName, _ => new ConcurrentDictionary<object, CacheEntry>());

        // An explicit expiration applies to this entry only and does not change the cache's
        // default.
        var timeSpan = expiration ?? _defaultExpirations.GetOrAdd(cacheName, _ => _defaultExpirations["default"]);
        var dateTime = DateTime.Now.Add(timeSpan);

        var entry = new CacheEntry
        {
            Data = value!
          ,
            Expiration = dateTime
          ,
            DataType = typeof(TValue)
        };

        // Overwrites any existing entry and restarts its expiry.
        cache[key] = entry;
    }

    public void Remove<TKey>(string cacheName, TKey key)
    {
        if (key == null)
        {
            return;
        }

        if (_caches.TryGetValue(cacheName, out var cache))
        {
            cache.TryRemove(key, out _);
        }
    }

    public void ClearCache(string cacheName)
    {
        // Drops the whole inner dictionary. The next Set for this name starts a new one.
        _caches.TryRemove(cacheName, out _);
    }

    public void CleanupExpiredEntries()
    {
        DateTime now = DateTime.Now;

        foreach (var cache in _caches)
        {
            var cacheDict = cache.Value;
            // Keys are copied to a list first, and all entries are judged against the same
            // instant.
            var keysToRemove = cacheDict.Where(kvp => now > kvp.Value.Expiration).Select(kvp => kvp.Key).ToList();

            foreach (var key in keysToRemove)
            {
                cacheDict.TryRemove(key, out _);
            }
        }
    }

    public Dictionary<string, int> GetCacheStats()
    {
        var stats = new Dictionary<string, int>();

        foreach (var cache in _caches)
        {
            // Counts include expired entries not yet removed.
            stats[cache.Key] = cache.Value.Count;
        }

        return stats;
    }
}
