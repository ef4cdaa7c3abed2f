/*
 * Keeps finished translations as indented JSON files, one per record set and target language, at
 * MediasDir/misc/cache/rss/{recordSetId}/translations/{targetLang}.json. Entries are keyed by an
 * MD5 hex of the trimmed, lowercased source text, so texts differing only in case or surrounding
 * whitespace share one entry. A single SemaphoreSlim serializes the read-modify-write of
 * GetCachedTranslationAsync and SaveTranslationAsync within this instance. It does not coordinate
 * with other instances or processes, and the existence, listing, count and delete methods work on
 * the files without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Translation
{
    public class TranslationCacheService : ITranslationCacheService
    {
        private readonly ITVToolsConfiguration _config;
        private readonly ILogger<TranslationCacheService> _logger;
        /// <summary>
        /// A lookup hit also rewrites the file, so reads take this lock as well as saves.
        /// </summary>
        private readonly SemaphoreSlim _fileLock = new(1, 1);
        
        public TranslationCacheService(
            ITVToolsConfiguration config,
            ILogger<TranslationCacheService> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Returns null on blank text, a missing file, an unknown hash or any read or parse error,
        /// so callers treat every failure as a miss. A hit updates LastUsed and UseCount and writes
        /// the whole file back before returning.
        /// </summary>
        public async Task<string?> GetCachedTranslationAsync(int recordSetId, string text, string targetLang)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var cacheFile = GetCacheFilePath(recordSetId, targetLang);
            
            // Checked before the lock is taken; if the file disappears in between, the read throws
            // and the catch below turns that into a miss.
            if (!File.Exists(cacheFile))
                return null;

            await _fileLock.WaitAsync();
            try
            {
                var json = await File.ReadAllTextAsync(cacheFile);
                var cache = JsonSerializer.Deserialize<RecordSetTranslationCache>(json);
                
                if (cache == null)
                    return null;

                // Calculer le hash MD5 du texte source
                var hash = ComputeHash(text);
                
                // The lookup key comes from normalized text: a lookup for "  Hello " finds an
                // entry saved from "hello" and returns its translation.
                if (cache.Translations.TryGetValue(hash, out var translation))
                {
                    // Mettre à jour LastUsed
                    translation.LastUsed = DateTime.UtcNow;
                    translation.UseCount++;
                    cache.LastUpdate = DateTime.UtcNow;
                    
                    // Sauvegarder
                    var updatedJson = JsonSerializer.Serialize(cache, new JsonSerializerOptions 
                    { 
                        WriteIndented = true 
                    });
                    // Each hit costs a full serialize and rewrite of the language file, done while
                    // holding the lock.
                    await File.WriteAllTextAsync(cacheFile, updatedJson);
                    
                    _logger.LogDebug(
                        "Translation cache HIT for RecordSet {RecordSetId}, lang {Lang}",
                        recordSetId, targetLang);
                    
                    return translation.Target;
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read cached translation");
                return null;
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Adds or replaces the entry for the hash of sourceText and rewrites the file. Replacing
        /// resets UseCount to 1 and TranslatedAt to now. sourceLang and targetLang are stored only
        /// when a new cache object is created, and an existing file keeps its recorded languages.
        /// There is no catch, so IO or JSON errors propagate after the lock is released.
        /// </summary>
        public async Task SaveTranslationAsync(
            int recordSetId, 
            string sourceText, 
            string translatedText, 
            string sourceLang, 
            string targetLang)
        {
            var cacheFile = GetCacheFilePath(recordSetId, targetLang);
            
            await _fileLock.WaitAsync();
            try
            {
                RecordSetTranslationCache cache;
                
                // Charger le cache existant ou créer un nouveau
                if (File.Exists(cacheFile))
                {
                    var json = await File.ReadAllTextAsync(cacheFile);
                    // Deserialize yields null only for a JSON null literal, which starts a fresh
                    // cache; malformed JSON throws instead.
                    cache = JsonSerializer.Deserialize<RecordSetTranslationCache>(json) 
                            ?? CreateNewCache(recordSetId, sourceLang, targetLang);
                }
                else
                {
                    // Créer le répertoire si nécessaire
                    var directory = Path.GetDirectoryName(cacheFile);
                    // CreateDirectory builds every missing level and does nothing if the folder
                    // already exists.
                    Directory.CreateDirectory(directory!);
                    cache = CreateNewCache(recordSetId, sourceLang, targetLang);
                }

                // Calculer le hash et sauvegarder
                var hash = ComputeHash(sourceText);
                
                cache.Translations[hash] = new TranslationEntry
                {
                    Source = sourceText,
                    Target = translatedText,
                    TranslatedAt = DateTime.UtcNow,
                    LastUsed = DateTime.UtcNow,
                    UseCount = 1
                };
                
                cache.LastUpdate = DateTime.UtcNow;
                // Mirrors the entry count, so replacing an existing hash leaves the total
                // unchanged.
                cache.TotalTranslations = cache.Translations.Count;

                // Sauvegarder dans le fichier
                var updatedJson = JsonSerializer.Serialize(cache, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                await File.WriteAllTextAsync(cacheFile, updatedJson);
                
                _logger.LogDebug(
                    "Translation saved to cache for RecordSet {RecordSetId}, lang {Lang}, total: {Count}",
                    recordSetId, targetLang, cache.TotalTranslations);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Only tests that the language file exists; its contents are not read.
        /// </summary>
        public async Task<bool> CacheExistsAsync(int recordSetId, string targetLang)
        {
            var cacheFile = GetCacheFilePath(recordSetId, targetLang);
            return File.Exists(cacheFile);
        }

        /// <summary>
        /// A language counts as activated when its file exists; each *.json name is returned
        /// without its extension, so fr.json and de.json give "fr" and "de" in file-system order.
        /// </summary>
        public async Task<List<string>> GetActivatedLanguagesAsync(int recordSetId)
        {
            var cachePath = GetTranslationsCacheDirectory(recordSetId);
            
            if (!Directory.Exists(cachePath))
                return new List<string>();

            return Directory.GetFiles(cachePath, "*.json")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToList();
        }

        /// <summary>
        /// Deleting is skipped when the file is absent, and then nothing is logged.
        /// </summary>
        public async Task RemoveLanguageCacheAsync(int recordSetId, string targetLang)
        {
            var cacheFile = GetCacheFilePath(recordSetId, targetLang);
            
            if (File.Exists(cacheFile))
            {
                File.Delete(cacheFile);
                _logger.LogInformation(
                    "Translation cache removed for RecordSet {RecordSetId}, language {Lang}",
                    recordSetId, targetLang);
            }
        }

        /// <summary>
        /// Returns the stored TotalTranslations rather than counting entries; a missing file gives
        /// 0, but malformed JSON or a read error throws.
        /// </summary>
        public async Task<int> GetCacheCountAsync(int recordSetId, string targetLang)
        {
            var cacheFile = GetCacheFilePath(recordSetId, targetLang);
            
            if (!File.Exists(cacheFile))
                return 0;

            var json = await File.ReadAllTextAsync(cacheFile);
            var cache = JsonSerializer.Deserialize<RecordSetTranslationCache>(json);
            
            return cache?.TotalTranslations ?? 0;
        }

        /// <summary>
        /// Recursively removes the record set's whole translations folder, with every language in
        /// it.
        /// </summary>
        public async Task ClearRecordSetCacheAsync(int recordSetId)
        {
            var cachePath = GetTranslationsCacheDirectory(recordSetId);
            
            if (Directory.Exists(cachePath))
            {
                Directory.Delete(cachePath, true);
                _logger.LogInformation(
                    "Translation cache cleared for RecordSet {RecordSetId}",
                    recordSetId);
            }
        }

        // MÉTHODES PRIVÉES

        private string GetCacheFilePath(int recordSetId, string targetLang)
        {
            var cacheDir = GetTranslationsCacheDirectory(recordSetId);
            // targetLang is used verbatim as the file name, so "fr" and "FR" are separate files on
            // a case-sensitive file system.
            return Path.Combine(cacheDir, $"{targetLang}.json");
        }

        private string GetTranslationsCacheDirectory(int recordSetId)
        {
            // Utiliser MediasDir comme base (pas de HttpContext ici, c'est un service background)
            var tvToolsMediasBase = _config.MediasDir;
            
            // Construire le chemin : MediasDir/misc/cache/rss/{recordSetId}/translations/
            return Path.Combine(
                tvToolsMediasBase,
                "misc",
                "cache",
                "rss",
                recordSetId.ToString(),
                "translations"
            );
        }

        private RecordSetTranslationCache CreateNewCache(int recordSetId, string sourceLang, string targetLang)
        {
            return new RecordSetTranslationCache
            {
                RecordSetId = recordSetId,
                SourceLanguage = sourceLang,
                TargetLanguage = targetLang,
                LastUpdate = DateTime.UtcNow,
                TotalTranslations = 0,
                Translations = new Dictionary<string, TranslationEntry>()
            };
        }

        /// <summary>
        /// Normalizes with Trim and ToLowerInvariant, hashes the UTF-8 bytes, and turns the 16-byte
        /// digest into 32 lowercase hex characters by dropping BitConverter's dashes; the result
        /// serves only as a dictionary key.
        /// </summary>
        private string ComputeHash(string text)
        {
            using var md5 = MD5.Create();
            var bytes = Encoding.UTF8.GetBytes(text.Trim().ToLowerInvariant());
            var hash = md5.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    // DTOs
    public class RecordSetTranslationCache
    {
        public int RecordSetId { get; set; }
        public string SourceLanguage { get; set; } = null!;
        public string TargetLanguage { get; set; } = null!;
        public DateTime LastUpdate { get; set; }
        public int TotalTranslations { get; set; }
        /// <summary>
        /// Keyed by ComputeHash of the source; each entry's Source keeps the unnormalized text from
        /// the save that wrote it last.
        /// </summary>
        public Dictionary<string, TranslationEntry> Translations { get; set; } = new();
    }

    public class TranslationEntry
    {
        public string Source { get; set; } = null!;
        public string Target { get; set; } = null!;
        public DateTime TranslatedAt { get; set; }
        public DateTime LastUsed { get; set; }
        /// <summary>
        /// Set to 1 on each save and raised by one on each cache hit.
        /// </summary>
        public int UseCount { get; set; }
    }
}
