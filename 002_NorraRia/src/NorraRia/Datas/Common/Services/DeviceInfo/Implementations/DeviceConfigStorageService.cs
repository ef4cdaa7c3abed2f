/*
 * Stores device configuration snapshots as plain UTF-8 files under
 * MediasDir/misc/cache/deviceconfigs and records one metadata row per snapshot in the
 * ComputersConfigIndex table. StoreConfigAsync hashes the content with SHA-256 and asks
 * GetLatestConfigMetadataAsync for the newest row of the same device and type. If the hashes
 * match, it returns that row and writes nothing; otherwise it writes a new file and inserts a row
 * through InsertMetadataAsync. Rows keep paths relative to the base directory, which
 * LoadConfigContentAsync and CleanupOldConfigsAsync resolve against the same base. Each database
 * method opens its own SqlConnection, and both SELECT queries return columns in the order
 * MapMetadataFromReader reads by position.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using NorraRia.Datas.Common.Services.DeviceInfo.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.DeviceInfo;

namespace NorraRia.Datas.Common.Services.DeviceInfo.Implementations
{
    /// <summary>
    /// Service de stockage des configurations (traits inline)
    /// - Stockage fichiers sans compression
    /// - Metadata en table SQL
    /// - Detection changements avec hash SHA256
    /// </summary>
    public class DeviceConfigStorageService : IDeviceConfigStorageService
    {
        private readonly ILogger<DeviceConfigStorageService> _logger;
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Root folder that all relative FilePath values in the table are combined with; it is
        /// fixed at construction, so changing MediasDir later does not move it.
        /// </summary>
        private readonly string _baseStoragePath;

        public DeviceConfigStorageService(
            ILogger<DeviceConfigStorageService> logger,
            ITVToolsConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Utiliser le meme pattern que les tutoriels (MediasDir configuration)
            _baseStoragePath = Path.Combine(_configuration.MediasDir, "misc", "cache", "deviceconfigs");

            // Creates the root at construction so later reads and cleanup find it even before
            // anything is stored; StoreConfigAsync still creates its own month subfolder.
            EnsureStorageDirectoryExists();
        }

        public async Task<DeviceConfigMetadata> StoreConfigAsync(int deviceId, string configType, string content, bool hasChanges, string? changesSummary)
        {
            try
            {
                _logger.LogDebug("[DeviceConfigStorage] Storing config for device {DeviceId}, type {ConfigType}", deviceId, configType);

                // Calculer hash
                string contentHash = CalculateContentHash(content);

                // Verifier si dernier config a le meme hash (deduplication)
                var lastConfig = await GetLatestConfigMetadataAsync(deviceId, configType);
                // Compares only with the newest row for this device and type, not the whole
                // history. Content that matches an older snapshot but differs from the latest is
                // stored again as a new file and row.
                if (lastConfig != null && lastConfig.ContentHash == contentHash)
                {
                    _logger.LogInformation("[DeviceConfigStorage] Config with hash {Hash} already exists for device {DeviceId} (deduplication), skipping storage",
                        contentHash.Substring(0, 8), deviceId);
                    // The existing metadata is returned as is, so the caller's hasChanges and
                    // changesSummary are not recorded for this call.
                    return lastConfig;
                }

                // Preparer chemin stockage
                var now = DateTime.UtcNow;
                // Relative folder is the lowercased type, the four-digit year and the two-digit
                // month, e.g. type "IniFile" gives inifile/<year>/<MM>.
                var yearMonth = Path.Combine(configType.ToLower(), now.Year.ToString(), now.Month.ToString("D2"));
                var storageDir = Path.Combine(_baseStoragePath, yearMonth);
                Directory.CreateDirectory(storageDir);

                // Nom fichier (eviter collision)
                var extension = GetExtensionForConfigType(configType);
                // Example for device 42 and type IniFile: device_42_<yyyyMMdd_HHmmss>.ini. The
                // name is unique only down to the second of the UTC timestamp.
                var fileName = $"device_{deviceId}_{now:yyyyMMdd_HHmmss}.{extension}";
                var filePath = Path.Combine(storageDir, fileName);

                // Ecrire fichier SANS compression
                await File.WriteAllTextAsync(filePath, content, Encoding.UTF8);

                // Size is the UTF-8 byte count of the string, computed from the content rather
                // than read from the written file.
                var fileSize = (int)Encoding.UTF8.GetByteCount(content);
                _logger.LogInformation("[DeviceConfigStorage] File written: {FilePath} ({Size} bytes)", filePath, fileSize);

                // Creer metadata
                var relativeFilePath = Path.Combine(yearMonth, fileName);
                // Only the relative path goes into the row, so the storage root can be relocated
                // without rewriting the table. IndexId is filled in later by InsertMetadataAsync.
                var metadata = new DeviceConfigMetadata
                {
                    CompteurLANVORIX = deviceId,
                    ConfigType = configType,
                    ContentHash = contentHash,
                    FilePath = relativeFilePath,
                    FileSize = fileSize,
                    HasChanges = hasChanges,
                    ChangesSummary = changesSummary,
                    CreatedAt = now
                };

                // Inserer metadata dans SQL
                await InsertMetadataAsync(metadata);

                // The file is written before the row is inserted; if the insert throws, the file
                // stays on disk with no row pointing to it.
                _logger.LogInformation("[DeviceConfigStorage] Config stored successfully for device {DeviceId}", deviceId);
                return metadata;
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown unchanged, so callers see the original
                // exception type.
                _logger.LogError(ex, "[DeviceConfigStorage] Error storing config for device {DeviceId}", deviceId);
                throw;
            }
        }

        public async Task<DeviceConfigMetadata?> GetLatestConfigMetadataAsync(int deviceId, string configType)
        {
            try
            {
                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();

                // Newest first with TOP 1 yields the latest snapshot; the column order must stay
                // in step with MapMetadataFromReader.
                var sql = @"
                    SELECT TOP 1
                        IndexId, CompteurLANVORIX, ConfigType, ContentHash, FilePath, FileSize,
                        HasChanges, ChangesSummary, CreatedAt
                    FROM ComputersConfigIndex
                    WHERE CompteurLANVORIX = @DeviceId AND ConfigType = @ConfigType
                    ORDER BY CreatedAt DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                command.Parameters.AddWithValue("@ConfigType", configType);

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return MapMetadataFromReader(reader);
                }

                // Null means no snapshot yet for this device and type, which StoreConfigAsync
                // treats as "always store".
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error getting latest config metadata for device {DeviceId}", deviceId);
                throw;
            }
        }

        public async Task<string> LoadConfigContentAsync(string filePath)
        {
            try
            {
                // Expects the relative FilePath saved in the metadata row, resolved against the
                // same root used when writing.
                var fullPath = Path.Combine(_baseStoragePath, filePath);

                // A missing file raises FileNotFoundException with the full path; it is logged and
                // rethrown by the catch below.
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException($"Config file not found: {fullPath}");
                }

                // Lire fichier SANS decompression (stockage non compresse)
                var content = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);

                return content;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error loading config content from {FilePath}", filePath);
                throw;
            }
        }

        /// <summary>
        /// Public so callers can hash content themselves and pass the result to
        /// ConfigExistsByHashAsync.
        /// </summary>
        public string CalculateContentHash(string content)
        {
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(content));
            // Yields 64 lowercase hex characters for the 32-byte digest, the format stored in
            // ContentHash and compared in StoreConfigAsync.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Synchronous work wrapped in a completed Task; it never throws and returns an error text
        /// instead.
        /// </summary>
        public Task<string> CompareConfigsAsync(string oldContent, string newContent)
        {
            // Comparaison simple ligne par ligne
            try
            {
                // Splitting on both '\r' and '\n' and dropping empty entries makes CRLF and LF
                // files compare equal and ignores blank lines.
                var oldLines = oldContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var newLines = newContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // Except works on distinct values, so repeated lines count once and reordered
                // lines count as no change. Example: old a,b,c and new a,c,d give added 1, removed
                // 1, reported as "2 changes: 1 added, 1 removed".
                var added = newLines.Except(oldLines).Count();
                var removed = oldLines.Except(newLines).Count();

                var totalChanges = added + removed;

                if (totalChanges == 0)
                {
                    return Task.FromResult("No changes detected");
                }

                return Task.FromResult($"{totalChanges} changes: {added} added, {removed} removed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error comparing configs");
                return Task.FromResult("Error comparing configs");
            }
        }

        /// <summary>
        /// Returns how many files were actually deleted, not how many rows were removed.
        /// </summary>
        public async Task<int> CleanupOldConfigsAsync(int retentionDays = 365)
        {
            try
            {
                _logger.LogInformation("[DeviceConfigStorage] Starting cleanup of configs older than {Days} days", retentionDays);

                // Cutoff is UTC, matching CreatedAt written by StoreConfigAsync; with the default
                // 365, rows created more than 365 days before now qualify, using a strict
                // less-than.
                var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
                var deletedCount = 0;

                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();

                // Obtenir fichiers a supprimer
                var selectSql = @"
                    SELECT FilePath
                    FROM ComputersConfigIndex
                    WHERE CreatedAt < @CutoffDate";

                var filesToDelete = new List<string>();

                // The reader is scoped in its own block so it is closed before the same connection
                // runs the DELETE below.
                using (var selectCommand = new SqlCommand(selectSql, connection))
                {
                    selectCommand.Parameters.AddWithValue("@CutoffDate", cutoffDate);

                    using var reader = await selectCommand.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var filePath = reader.GetString(0);
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            filesToDelete.Add(filePath);
                        }
                    }
                }

                // Supprimer fichiers physiques
                foreach (var relativeFilePath in filesToDelete)
                {
                    // Each file is deleted independently; a failure is logged as a warning and the
                    // loop continues with the next path.
                    try
                    {
                        var fullPath = Path.Combine(_baseStoragePath, relativeFilePath);
                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                            // Paths whose file is already gone are skipped without counting.
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[DeviceConfigStorage] Failed to delete file {FilePath}", relativeFilePath);
                    }
                }

                // Supprimer metadata SQL
                var deleteSql = @"DELETE FROM ComputersConfigIndex WHERE CreatedAt < @CutoffDate";
                // Rows are removed with the same cutoff whether or not their files could be
                // deleted.
                using (var deleteCommand = new SqlCommand(deleteSql, connection))
                {
                    deleteCommand.Parameters.AddWithValue("@CutoffDate", cutoffDate);
                    await deleteCommand.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("[DeviceConfigStorage] Cleanup completed: {Count} files deleted", deletedCount);
                return deletedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error during cleanup");
                throw;
            }
        }

        /// <summary>
        /// Returns up to limit rows, newest first, and an empty list when there is no history.
        /// </summary>
        public async Task<List<DeviceConfigMetadata>> GetConfigHistoryAsync(int deviceId, string configType, int limit = 10)
        {
            try
            {
                var history = new List<DeviceConfigMetadata>();

                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();

                // TOP (@Limit) needs the parentheses to accept a parameter; the column order
                // matches MapMetadataFromReader.
                var sql = @"
                    SELECT TOP (@Limit)
                        IndexId, CompteurLANVORIX, ConfigType, ContentHash, FilePath, FileSize,
                        HasChanges, ChangesSummary, CreatedAt
                    FROM ComputersConfigIndex
                    WHERE CompteurLANVORIX = @DeviceId AND ConfigType = @ConfigType
                    ORDER BY CreatedAt DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                command.Parameters.AddWithValue("@ConfigType", configType);
                command.Parameters.AddWithValue("@Limit", limit);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    history.Add(MapMetadataFromReader(reader));
                }

                return history;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error getting config history for device {DeviceId}", deviceId);
                throw;
            }
        }

        /// <summary>
        /// Looks across all devices and config types, not one device.
        /// </summary>
        public async Task<bool> ConfigExistsByHashAsync(string contentHash)
        {
            try
            {
                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();

                var sql = "SELECT COUNT(*) FROM ComputersConfigIndex WHERE ContentHash = @ContentHash";
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@ContentHash", contentHash);

                // COUNT(*) comes back as a SQL int, hence the cast to int.
                var count = (int)await command.ExecuteScalarAsync();
                return count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceConfigStorage] Error checking if config exists by hash");
                // Errors are logged and reported as false, unlike the other database methods,
                // which rethrow.
                return false;
            }
        }

        // ==================== HELPER METHODS ====================

        private void EnsureStorageDirectoryExists()
        {
            if (!Directory.Exists(_baseStoragePath))
            {
                Directory.CreateDirectory(_baseStoragePath);
                _logger.LogInformation("[DeviceConfigStorage] Created storage directory: {Path}", _baseStoragePath);
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower; any unknown type, including "license",
        /// gets "txt".
        /// </summary>
        private string GetExtensionForConfigType(string configType)
        {
            return configType.ToLower() switch
            {
                "inifile" => "ini",
                "license" => "txt",
                "deviceinfo" => "json",
                _ => "txt"
            };
        }

        /// <summary>
        /// Runs on its own connection, separate from the one used by GetLatestConfigMetadataAsync
        /// during the same store.
        /// </summary>
        private async Task InsertMetadataAsync(DeviceConfigMetadata metadata)
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            // SCOPE_IDENTITY in the same batch returns the identity generated by this INSERT, read
            // back through ExecuteScalarAsync.
            var sql = @"
                INSERT INTO ComputersConfigIndex
                    (CompteurLANVORIX, ConfigType, ContentHash, FilePath, FileSize, HasChanges, ChangesSummary, CreatedAt)
                VALUES
                    (@CompteurLANVORIX, @ConfigType, @ContentHash, @FilePath, @FileSize, @HasChanges, @ChangesSummary, @CreatedAt);
                SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@CompteurLANVORIX", metadata.CompteurLANVORIX);
            command.Parameters.AddWithValue("@ConfigType", metadata.ConfigType);
            command.Parameters.AddWithValue("@ContentHash", metadata.ContentHash);
            // Null optional values are sent as DBNull, because AddWithValue with a null value does
            // not send SQL NULL.
            command.Parameters.AddWithValue("@FilePath", metadata.FilePath ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FileSize", metadata.FileSize ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@HasChanges", metadata.HasChanges);
            command.Parameters.AddWithValue("@ChangesSummary", metadata.ChangesSummary ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CreatedAt", metadata.CreatedAt);

            // The new identity is written back into the object, so StoreConfigAsync returns
            // metadata with IndexId set.
            metadata.IndexId = Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        /// <summary>
        /// Reads by ordinal, so it depends on the exact SELECT column order; nullable columns 4, 5
        /// and 7 are checked with IsDBNull before reading.
        /// </summary>
        private DeviceConfigMetadata MapMetadataFromReader(SqlDataReader reader)
        {
            return new DeviceConfigMetadata
            {
                IndexId = reader.GetInt32(0),
                CompteurLANVORIX = reader.GetInt32(1),
                ConfigType = reader.GetString(2),
                ContentHash = reader.GetString(3),
                FilePath = reader.IsDBNull(4) ? null : reader.GetString(4),
                FileSize = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                HasChanges = reader.GetBoolean(6),
                ChangesSummary = reader.IsDBNull(7) ? null : reader.GetString(7),
                CreatedAt = reader.GetDateTime(8)
            };
        }
    }
}
