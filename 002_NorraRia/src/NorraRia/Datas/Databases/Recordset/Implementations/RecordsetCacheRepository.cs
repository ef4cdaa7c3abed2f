/*
 * Stores and queries rows of the RecordSetCache SQL Server table, where each row describes one
 * cached source URL with its timestamps, reference count, visibility, featured flags and failure
 * state. Each public method opens its own SqlConnection, runs one parameterized command, and maps
 * any rows read through MapReaderToRecordSetCache, which falls back to defaults per column when a
 * value is NULL or the column is absent. RefCount also serves as a marker: -1 means a temporary
 * row made by CreateTemporaryRecordSetAsync, which the increment keeps, the active list excludes
 * and the temporary and session lookups select. A temporary row is tied to a browser session by a
 * [SESSION:id] prefix in Title, written by UpdateRecordSetSessionIdAsync and matched with LIKE by
 * GetTemporaryRecordSetForSessionAsync. Most methods log and swallow errors, returning null, a
 * possibly partial list, false or 0; only the two create methods and the two session methods
 * rethrow.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Databases.Recordset.Implementations
{
    /// <summary>
    /// Implémentation du repository pour le cache des RecordSets (URLs)
    /// </summary>
    public class RecordsetCacheRepository : IRecordsetCacheRepository
    {
        /// <summary>
        /// Connection string used by every write and also by the source-URL and session lookups;
        /// the constructor throws ArgumentNullException when the configuration supplies null, so it
        /// is never null once the object exists.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string for the remaining read queries. Because it currently holds the same
        /// value as _connectionString, a read issued right after a write sees that write.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<RecordsetCacheRepository> _logger;
        private const string fromWho = "RecordsetCacheRepository";

        /// <summary>
        /// Liste des colonnes pour RecordSetCacheModel
        /// </summary>
        private const string ALL_COLUMNS = @"Id, SourceUrl, UrlHash, CachePath, LastFetch, LastAccess, 
                                RefCount, ExpiresAt, SourceType, UpdateFrequency, Title,
                                IsPrivate, MediaRootId, MediaRootPath, CreatorUserId, IsActive,
                                LastDeviceAccess, DeactivatedDate, DeactivationReason, ScheduledDeletionDate,
                                IsFeatured, FeaturedOrder, FeaturedDate, FeaturedByUserId,
                                ConsecutiveFailures, LastErrorMessage, LastErrorDate, DeactivationType";

        /// <summary>
        /// Constructeur avec injection de dépendances
        /// </summary>
        public RecordsetCacheRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<RecordsetCacheRepository> logger)
        {
            // Only null is rejected here; an empty string is not checked at this point and would
            // only cause trouble when a connection is opened.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString; // Même connection string pour l'instant
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Ajoute une requête SQL au debug pour la console de développement
        /// </summary>
        private async Task AjouteDebugSQLAsync(string message)
        {
            // The method contains no await, so its task is already complete when it returns and
            // its sole effect is a Debug-level log entry that the logging configuration may filter
            // out. Every catch block in this class calls it after LogError, so an error is logged
            // twice when Debug output is on.
            _logger.LogDebug("RecordsetCacheRepository: {Message}", message);
        }

        /// <summary>
        /// Récupère un RecordSet par son ID
        /// </summary>
        public async Task<RecordSetCacheModel> GetRecordSetByIdAsync(int id)
        {
            // Reads at most one row by primary key on the read connection. Null comes back both
            // when no row has this Id and when the query fails, because the catch only logs, so
            // the result alone does not tell the two apart.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                RecordSetCacheModel record = null;

                try
                {
                    await connection.OpenAsync();
                    
                    // ALL_COLUMNS names each column MapReaderToRecordSetCache reads. If the table
                    // lacks one of them, SQL Server rejects the whole statement, so the method
                    // returns null through the catch instead of the mapper's per-column fallback
                    // taking over.
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                record = MapReaderToRecordSetCache(reader);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetRecordSetByIdAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetRecordSetByIdAsync error: {ex.Message}");
                }

                return record;
            }
        }

        /// <summary>
        /// Crée un nouvel enregistrement RecordSet ou retourne l'existant
        /// </summary>
        public async Task<int> CreateRecordSetAsync(string sourceUrl, string cachePath, string sourceType, int? updateFrequency)
        {
            // Creates or reuses the row for sourceUrl, so repeated calls with the same URL give
            // the same Id. The lookup below opens its own connection; this one is opened only when
            // an insert is needed, so the early-return path never opens it.
            using (var connection = new SqlConnection(_connectionString))
            {
                int newId = 0;

                try
                {
                    // First check if a RecordSet with this SourceUrl already exists
                    var existing = await GetRecordSetBySourceUrlAsync(sourceUrl);
                    // GetRecordSetBySourceUrlAsync filters on SourceUrl alone, with no RefCount or
                    // IsActive condition, so a temporary row (RefCount -1) or a deactivated row
                    // with this URL is returned here as the existing one. If that lookup fails it
                    // logs and returns null, and execution continues to the insert.
                    if (existing != null)
                    {
                        _logger.LogInformation("RecordSet with SourceUrl {SourceUrl} already exists with ID {Id}, IsActive={IsActive}",
                            sourceUrl, existing.Id, existing.IsActive);

                        // If the RecordSet is inactive, reactivate it when user creates one manually
                        if (!existing.IsActive)
                        {
                            // Reactivation also clears the deactivation fields and resets the
                            // failure counter and last error. The existing Id is returned whatever
                            // boolean this update reports.
                            await ReactivateRecordSetAsync(existing.Id);
                            _logger.LogInformation("RecordSet {Id} reactivated for URL {SourceUrl}",
                                existing.Id, sourceUrl);
                        }

                        // The existing row's CachePath, SourceType, UpdateFrequency and RefCount
                        // stay as they were; the arguments of this call are used only when a new
                        // row is inserted.
                        return existing.Id;
                    }

                    await connection.OpenAsync();

                    // No existing RecordSet, create a new one
                    string query = @"INSERT INTO RecordSetCache
                                (SourceUrl, CachePath, LastFetch, LastAccess, RefCount, SourceType, UpdateFrequency, IsActive)
                                VALUES
                                (@SourceUrl, @CachePath, NULL, @LastAccess, 0, @SourceType, @UpdateFrequency, 1);
                                SELECT SCOPE_IDENTITY();";
                    
                    // The new row starts with LastFetch NULL, RefCount 0 and IsActive 1. While
                    // LastFetch is NULL, DATEADD in GetRecordSetsToUpdateAsync yields NULL and the
                    // comparison is never true, so the row is not due for update until
                    // UpdateLastFetchAsync stores a date; the mapper reports it as
                    // DateTime.MinValue.
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@SourceUrl", SqlDbType.NVarChar, 2000).Value = sourceUrl;
                        command.Parameters.Add("@CachePath", SqlDbType.NVarChar, 500).Value = cachePath;
                        // LastAccess is the client's local time, the same clock
                        // GetExpiredRecordSetsAsync uses for its thresholds.
                        command.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = DateTime.Now;
                        // A null sourceType or updateFrequency becomes SQL NULL; with
                        // UpdateFrequency NULL the row never appears in
                        // GetRecordSetsToUpdateAsync.
                        command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType ?? (object)DBNull.Value;
                        command.Parameters.Add("@UpdateFrequency", SqlDbType.Int).Value = updateFrequency ?? (object)DBNull.Value;
                        
                        var result = await command.ExecuteScalarAsync();
                        // SCOPE_IDENTITY returns the identity generated by the INSERT in this same
                        // batch as a numeric value, hence the conversion to int; inserts from
                        // other sessions do not affect it.
                        newId = Convert.ToInt32(result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in CreateRecordSetAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository CreateRecordSetAsync error: {ex.Message}");
                    // Creation rethrows after logging, unlike the read and update methods, so a
                    // failed insert reaches the caller as an exception instead of an Id of 0.
                    throw;
                }

                return newId;
            }
        }

        /// <summary>
        /// Récupère un RecordSet par son URL source
        /// </summary>
        public async Task<RecordSetCacheModel> GetRecordSetBySourceUrlAsync(string sourceUrl)
        {
            // Uses the write connection string and SELECT *, so the row comes back with whatever
            // columns the table has; a column absent from the table is filled by the mapper's
            // default instead of failing the statement. The match is on the whole URL, so a URL
            // differing by a trailing slash is a different row.
            using (var connection = new SqlConnection(_connectionString))
            {
                RecordSetCacheModel record = null;

                try
                {
                    await connection.OpenAsync();
                    
                    string query = "SELECT * FROM RecordSetCache WHERE SourceUrl = @SourceUrl";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@SourceUrl", SqlDbType.NVarChar, 2000).Value = sourceUrl;
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // Only the first row read is mapped. CreateTemporaryRecordSetAsync
                                // inserts without looking for an existing URL, so several rows can
                                // share a SourceUrl, and with no ORDER BY the query does not
                                // determine which of them is read first.
                                record = MapReaderToRecordSetCache(reader);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetRecordSetBySourceUrlAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetRecordSetBySourceUrlAsync error: {ex.Message}");
                }

                return record;
            }
        }

        /// <summary>
        /// Met à jour la date du dernier accès
        /// </summary>
        public async Task UpdateLastAccessAsync(int id)
        {
            // Stamps LastAccess with the client's local time. That column drives the newest-first
            // ordering of several lists and the LastAccess criteria of GetExpiredRecordSetsAsync
            // and GetUnusedRecordSetsAsync, so refreshing it keeps a row out of those cleanup
            // lists. An unknown Id updates nothing and raises no error.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET LastAccess = @LastAccess 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = DateTime.Now;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in UpdateLastAccessAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateLastAccessAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Met à jour la date du dernier téléchargement
        /// </summary>
        public async Task UpdateLastFetchAsync(int id)
        {
            // Stamps LastFetch with local time; GetRecordSetsToUpdateAsync measures
            // UpdateFrequency from this value, so each call restarts the wait. With a frequency of
            // 30 and a fetch at 09:00, the row is due again once the clock passes 09:30.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET LastFetch = @LastFetch 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@LastFetch", SqlDbType.DateTime).Value = DateTime.Now;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in UpdateLastFetchAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateLastFetchAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Supprime un RecordSet de la base de données
        /// </summary>
        public async Task DeleteRecordSetAsync(int id)
        {
            // Removes the row whatever its RefCount or IsActive, so a row still referenced by a
            // count above 0 is deleted as well. Errors are logged and swallowed, so the caller
            // cannot learn from this call whether the row is gone.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = "DELETE FROM RecordSetCache WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in DeleteRecordSetAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository DeleteRecordSetAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Incrémente le compteur de références
        /// </summary>
        public async Task IncrementRefCountAsync(int id)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    // Incrémenter seulement si ce n'est pas un RecordSet temporaire (RefCount != -1)
                    string query = @"UPDATE RecordSetCache
                                SET RefCount = CASE
                                    WHEN RefCount = -1 THEN -1  -- Les temporaires restent temporaires
                                    ELSE RefCount + 1            -- Les permanents sont incrémentés
                                END
                                WHERE Id = @Id";
                    
                    // Traced through the CASE: RefCount 2 becomes 3, 0 becomes 1, and -1 stays -1.
                    // The read and the write of RefCount happen inside one UPDATE statement, so
                    // two concurrent increments on the same row each add one instead of one
                    // overwriting the other.
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in IncrementRefCountAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository IncrementRefCountAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Décrémente le compteur de références
        /// </summary>
        public async Task DecrementRefCountAsync(int id)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    // The CASE floors the count at zero: 3 becomes 2, 1 becomes 0, and 0 stays 0.
                    // A temporary row's -1 is not above zero either, so it takes the ELSE branch
                    // and becomes 0, after which the RefCount = -1 queries no longer find it and
                    // GetUnusedRecordSetsAsync can.
                    string query = @"UPDATE RecordSetCache 
                                SET RefCount = CASE 
                                    WHEN RefCount > 0 THEN RefCount - 1 
                                    ELSE 0 
                                END 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in DecrementRefCountAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository DecrementRefCountAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Récupère tous les RecordSets actifs
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetActiveRecordSetsAsync()
        {
            // Returns active, non-temporary rows, since RefCount >= 0 drops the -1 markers, most
            // recently accessed first. If the read fails partway, the rows already added are
            // returned, so a short or empty list can come back without an exception.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE IsActive = 1 
                                AND RefCount >= 0
                                ORDER BY LastAccess DESC";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetActiveRecordSetsAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetActiveRecordSetsAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Récupère les RecordSets expirés
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetExpiredRecordSetsAsync(int daysThreshold)
        {
            // No RefCount or IsActive filter applies, so temporary rows, whose ExpiresAt is set 24
            // hours after creation, show up here once that time passes, along with deactivated
            // rows. Oldest access first. A zero or negative daysThreshold puts the threshold at or
            // after now, so nearly every row without ExpiresAt qualifies, while a NULL LastAccess
            // never matches.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();

                    // Date limite d'expiration
                    DateTime expirationDate = DateTime.Now.AddDays(-daysThreshold);

                    // Query includes two criteria:
                    // 1. RecordSets with expiration date set and expired (ExpiresAt < Now)
                    // 2. RecordSets without expiration date but unused for more than threshold days (LastAccess < Threshold)
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE (ExpiresAt IS NOT NULL AND ExpiresAt < @Now) 
                                   OR (ExpiresAt IS NULL AND LastAccess < @Threshold)
                                ORDER BY LastAccess";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        // Both parameters come from the client clock. With daysThreshold 30, a row
                        // with no ExpiresAt last accessed 31 days ago is returned and one accessed
                        // 29 days ago is not, whereas a row with ExpiresAt set is judged by that
                        // date alone, however recently it was accessed.
                        command.Parameters.Add("@Now", SqlDbType.DateTime).Value = DateTime.Now;
                        command.Parameters.Add("@Threshold", SqlDbType.DateTime).Value = expirationDate;
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetExpiredRecordSetsAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetExpiredRecordSetsAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Récupère les RecordSets non utilisés depuis une date
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetUnusedRecordSetsAsync(DateTime lastAccessThreshold)
        {
            // Only rows with RefCount exactly 0 qualify, so referenced rows and temporaries at -1
            // are excluded; IsActive is not checked. lastAccessThreshold is compared as given
            // against stored local times, and a NULL LastAccess never compares below it, so such
            // rows are not returned.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE LastAccess < @Threshold AND RefCount = 0
                                ORDER BY LastAccess";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Threshold", SqlDbType.DateTime).Value = lastAccessThreshold;
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetUnusedRecordSetsAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetUnusedRecordSetsAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Récupère les RecordSets qui nécessitent une mise à jour
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetRecordSetsToUpdateAsync()
        {
            // Selects rows with an UpdateFrequency, in minutes, whose next due time has passed.
            // With UpdateFrequency 60 and LastFetch 10:15 the due time is 11:15, so the row
            // appears once @Now is later. There is no IsActive or RefCount filter, so deactivated
            // and temporary rows with a frequency are included; the longest-unfetched row comes
            // first.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE UpdateFrequency IS NOT NULL 
                                  AND DATEADD(MINUTE, UpdateFrequency, LastFetch) < @Now
                                ORDER BY LastFetch";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Now", SqlDbType.DateTime).Value = DateTime.Now;
                        
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result = result ?? new List<RecordSetCacheModel>();
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetRecordSetsToUpdateAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetRecordSetsToUpdateAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Définit la date d'expiration d'un RecordSet
        /// </summary>
        public async Task SetExpirationDateAsync(int id, DateTime? expiresAt)
        {
            // Null clears ExpiresAt, which puts the row back under the LastAccess rule of
            // GetExpiredRecordSetsAsync; a date already past makes the row expired on the next
            // call. The value is stored as given and later compared against DateTime.Now on the
            // client.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET ExpiresAt = @ExpiresAt 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@ExpiresAt", SqlDbType.DateTime).Value = expiresAt ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in SetExpirationDateAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository SetExpirationDateAsync error: {ex.Message}");
                }
            }
        }


        /// <summary>
        /// Crée un nouvel enregistrement RecordSet temporaire (pour le mode ResaltOnTheFly)
        /// </summary>
        public async Task<int> CreateTemporaryRecordSetAsync(string sourceUrl, string cachePath, string sourceType, int? updateFrequency)
        {
            // Unlike CreateRecordSetAsync, no lookup happens first: each call inserts a new row,
            // even for a URL that already has one. The -1 marker set below is kept by
            // IncrementRefCountAsync and excluded by GetActiveRecordSetsAsync.
            _logger.LogInformation("[VERSION 1.0.3 REPO] CreateTemporaryRecordSetAsync called - URL: {Url}", sourceUrl);
            using (var connection = new SqlConnection(_connectionString))
            {
                int newId = 0;

                try
                {
                    await connection.OpenAsync();

                    // Pour les temporaires, on crée toujours un nouveau RecordSet avec expiration dans 24h
                    // RefCount = -1 pour marquer comme temporaire
                    string query = @"INSERT INTO RecordSetCache
                                (SourceUrl, CachePath, LastFetch, LastAccess, RefCount, ExpiresAt, SourceType, UpdateFrequency)
                                VALUES
                                (@SourceUrl, @CachePath, @LastFetch, @LastAccess, -1, @ExpiresAt, @SourceType, @UpdateFrequency);
                                SELECT SCOPE_IDENTITY();";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@SourceUrl", SqlDbType.NVarChar, 2000).Value = sourceUrl;
                        command.Parameters.Add("@CachePath", SqlDbType.NVarChar, 500).Value = cachePath;
                        // LastFetch is set to now, unlike CreateRecordSetAsync, so with an
                        // UpdateFrequency of 15 the row first becomes due 15 minutes after
                        // creation. IsActive is not in the column list, so it takes whatever the
                        // table's default gives, and the session and recycling lookups find the
                        // row only if that value is 1.
                        command.Parameters.Add("@LastFetch", SqlDbType.DateTime).Value = DateTime.Now;
                        command.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = DateTime.Now;
                        // GetExpiredRecordSetsAsync starts listing the row once DateTime.Now
                        // passes this value.
                        command.Parameters.Add("@ExpiresAt", SqlDbType.DateTime).Value = DateTime.Now.AddHours(24); // Expiration dans 24h
                        command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType ?? (object)DBNull.Value;
                        command.Parameters.Add("@UpdateFrequency", SqlDbType.Int).Value = updateFrequency ?? (object)DBNull.Value;

                        var result = await command.ExecuteScalarAsync();
                        newId = Convert.ToInt32(result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in CreateTemporaryRecordSetAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository CreateTemporaryRecordSetAsync error: {ex.Message}");
                    // Rethrown like in CreateRecordSetAsync, so a failed insert never hands the
                    // caller an Id of 0.
                    throw;
                }

                return newId;
            }
        }

        /// <summary>
        /// Gets all temporary RecordSets (RefCount = -1) for cache refresh and debugging
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetTemporaryRecordSetsAsync()
        {
            // Includes both active and deactivated temporaries, most recently accessed first; on
            // error, the rows read before the failure are returned.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE RefCount = -1
                                ORDER BY LastAccess DESC";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result = result ?? new List<RecordSetCacheModel>();
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetTemporaryRecordSetsAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetTemporaryRecordSetsAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Récupère tous les RecordSets pour refresh
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetAllRecordSetsAsync()
        {
            // Every row, temporary and deactivated ones included, in ascending Id order; the whole
            // table is loaded into one list.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                ORDER BY Id ASC";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetAllRecordSetsAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetAllRecordSetsAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Met à jour le compteur de références directement (valeur absolue)
        /// </summary>
        public async Task UpdateRefCountAsync(int id, int refCount)
        {
            // Stores the count as given, bypassing the zero floor of DecrementRefCountAsync and
            // the -1 guard of IncrementRefCountAsync. Passing -1 makes the row temporary for every
            // RefCount = -1 query, and passing 0 makes it eligible for GetUnusedRecordSetsAsync.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET RefCount = @RefCount 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@RefCount", SqlDbType.Int).Value = refCount;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in UpdateRefCountAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateRefCountAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Récupère un RecordSet par son URL
        /// </summary>
        public async Task<RecordSetCacheModel> GetByUrlAsync(string sourceUrl)
        {
            // Same filter as GetRecordSetBySourceUrlAsync, but on the read connection and with the
            // explicit column list. If the table is missing one of those columns, this lookup
            // fails and returns null while the SELECT * variant still succeeds.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                RecordSetCacheModel record = null;

                try
                {
                    await connection.OpenAsync();

                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE SourceUrl = @SourceUrl";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@SourceUrl", SqlDbType.NVarChar, 2000).Value = sourceUrl;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                record = MapReaderToRecordSetCache(reader);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetByUrlAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetByUrlAsync error: {ex.Message}");
                }

                return record;
            }
        }

        /// <summary>
        /// Met à jour le titre d'un RecordSet
        /// </summary>
        public async Task<bool> UpdateRecordSetTitleAsync(int recordSetId, string title)
        {
            // True only when a row with this Id exists; false covers both an unknown Id and a
            // database error. Title also holds the [SESSION:id] marker of temporary rows, so
            // retitling one removes that link and GetTemporaryRecordSetForSessionAsync stops
            // finding it.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET Title = @Title 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Title", SqlDbType.NVarChar, 255).Value = title ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;
                        
                        var rowsAffected = await command.ExecuteNonQueryAsync();
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating RecordSet title: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"UpdateRecordSetTitleAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Stores the title and the visibility of a RecordSet: private flag and owner (MediaRoot and creator), active flag, featured flag and order
        /// </summary>
        public async Task<bool> UpdateRecordSetVisibilityAsync(RecordSetCacheModel recordSet)
        {
            // Overwrites all ten listed columns from the model in one statement. Nullable fields
            // left null in the model become NULL in the row, and IsPrivate, IsActive and
            // IsFeatured take the model's values, so passing back a model read from the row and
            // then edited keeps the other columns as they were. Title is rewritten too, with the
            // same effect on session markers as UpdateRecordSetTitleAsync.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache 
                                SET Title = @Title, IsPrivate = @IsPrivate, MediaRootId = @MediaRootId,
                                    MediaRootPath = @MediaRootPath, CreatorUserId = @CreatorUserId, IsActive = @IsActive,
                                    IsFeatured = @IsFeatured, FeaturedOrder = @FeaturedOrder, FeaturedDate = @FeaturedDate, FeaturedByUserId = @FeaturedByUserId
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Title", SqlDbType.NVarChar, 255).Value = recordSet.Title ?? (object)DBNull.Value;
                        command.Parameters.Add("@IsPrivate", SqlDbType.Bit).Value = recordSet.IsPrivate;
                        command.Parameters.Add("@MediaRootId", SqlDbType.Int).Value = recordSet.MediaRootId ?? (object)DBNull.Value;
                        command.Parameters.Add("@MediaRootPath", SqlDbType.NVarChar, 500).Value = recordSet.MediaRootPath ?? (object)DBNull.Value;
                        command.Parameters.Add("@CreatorUserId", SqlDbType.Int).Value = recordSet.CreatorUserId ?? (object)DBNull.Value;
                        // IsActive is written directly, without the DeactivatedDate, deactivation
                        // reason or error-field changes that DeactivateRecordSetAsync and
                        // ReactivateRecordSetAsync make together with it.
                        command.Parameters.Add("@IsActive", SqlDbType.Bit).Value = recordSet.IsActive;
                        command.Parameters.Add("@IsFeatured", SqlDbType.Bit).Value = recordSet.IsFeatured;
                        command.Parameters.Add("@FeaturedOrder", SqlDbType.Int).Value = recordSet.FeaturedOrder ?? (object)DBNull.Value;
                        command.Parameters.Add("@FeaturedDate", SqlDbType.DateTime2).Value = recordSet.FeaturedDate ?? (object)DBNull.Value;
                        command.Parameters.Add("@FeaturedByUserId", SqlDbType.Int).Value = recordSet.FeaturedByUserId ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSet.Id;

                        return await command.ExecuteNonQueryAsync() > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating RecordSet visibility: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"UpdateRecordSetVisibilityAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Met à jour le type de source d'un RecordSet
        /// </summary>
        public async Task<bool> UpdateRecordSetSourceTypeAsync(int recordSetId, string sourceType)
        {
            // Same contract as the title update: true only when the Id matched, false for an
            // unknown Id or an error, and a null sourceType clears the column.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache
                                SET SourceType = @SourceType
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;

                        var rowsAffected = await command.ExecuteNonQueryAsync();
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating RecordSet SourceType: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"UpdateRecordSetSourceTypeAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Met à jour la fréquence de mise à jour d'un RecordSet (en minutes)
        /// </summary>
        public async Task<bool> UpdateRecordSetFrequencyAsync(int recordSetId, int frequencyMinutes)
        {
            // The int parameter cannot be null, so this method never clears UpdateFrequency back
            // to NULL; once set, the row stays within the scope of GetRecordSetsToUpdateAsync. A
            // value of 0 makes the row due on each call to that query as soon as LastFetch is
            // earlier than now.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string query = @"UPDATE RecordSetCache 
                                SET UpdateFrequency = @UpdateFrequency 
                                WHERE Id = @Id";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@UpdateFrequency", SqlDbType.Int).Value = frequencyMinutes;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;
                        
                        var rowsAffected = await command.ExecuteNonQueryAsync();
                        
                        if (rowsAffected > 0)
                        {
                            // Logged only when a row matched; an unknown Id returns false with
                            // nothing logged.
                            _logger.LogInformation($"UpdateFrequency set to {frequencyMinutes} minutes for RecordSet {recordSetId}");
                            await AjouteDebugSQLAsync($"UpdateFrequency set to {frequencyMinutes}min for RecordSet {recordSetId}");
                        }
                        
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating RecordSet UpdateFrequency: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"UpdateRecordSetFrequencyAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Met à jour le timestamp du dernier accès device à ce RecordSet
        /// </summary>
        public async Task UpdateLastDeviceAccessAsync(int recordSetId)
        {
            // The time comes from the database server in UTC through GETUTCDATE, not from
            // DateTime.Now on the client, so this column and LastAccess are on different clocks
            // and are not directly comparable. Errors are logged and swallowed.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache 
                               SET LastDeviceAccess = GETUTCDATE() 
                               WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in UpdateLastDeviceAccessAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateLastDeviceAccessAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Récupère tous les RecordSets en vedette
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetFeaturedAsync()
        {
            // Public, active, featured rows only. SQL Server sorts NULL first in ascending order,
            // so featured rows without a FeaturedOrder come before numbered ones: orders NULL, 1,
            // 2 come back in that sequence, and rows sharing an order appear newest FeaturedDate
            // first.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();

                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE IsPrivate = 0 
                                AND IsActive = 1 
                                AND IsFeatured = 1
                                ORDER BY FeaturedOrder, FeaturedDate DESC";

                    using (var command = new SqlCommand(query, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetFeaturedAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetFeaturedAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Récupère tous les RecordSets d'une MediaRoot spécifique
        /// </summary>
        public async Task<List<RecordSetCacheModel>> GetByMediaRootIdAsync(int mediaRootId)
        {
            // Active rows of one MediaRoot sorted by Title; private and temporary rows are not
            // filtered out. An Id with no rows, or a failed query, gives an empty list.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                List<RecordSetCacheModel> result = new List<RecordSetCacheModel>();

                try
                {
                    await connection.OpenAsync();

                    string query = $@"SELECT {ALL_COLUMNS} 
                                FROM RecordSetCache 
                                WHERE MediaRootId = @MediaRootId 
                                AND IsActive = 1
                                ORDER BY Title";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@MediaRootId", SqlDbType.Int).Value = mediaRootId;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                result.Add(MapReaderToRecordSetCache(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetByMediaRootIdAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetByMediaRootIdAsync error: {ex.Message}");
                }

                return result;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Safe method to read nullable boolean column with fallback for compatibility with old DB schema
        /// </summary>
        private bool GetSafeBoolean(SqlDataReader reader, string columnName, bool defaultValue = false)
        {
            // GetOrdinal throws IndexOutOfRangeException when the result set has no column of that
            // name, which is the only case caught. Other errors, such as GetBoolean meeting a
            // non-bit column, still propagate to the catch of the calling query method.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? defaultValue : reader.GetBoolean(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                // Column doesn't exist in old DB schema - return default value
                return defaultValue;
            }
        }

        /// <summary>
        /// Safe method to read nullable integer column with fallback for compatibility with old DB schema
        /// </summary>
        private int? GetSafeNullableInt(SqlDataReader reader, string columnName)
        {
            // A NULL value and an absent column both yield null, so callers cannot tell them
            // apart. The column is read with GetInt32, so it has to be an int column.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                // Column doesn't exist in old DB schema - return null
                return null;
            }
        }

        /// <summary>
        /// Safe method to read integer column with default value for compatibility with old DB schema
        /// </summary>
        private int GetSafeInt(SqlDataReader reader, string columnName, int defaultValue = 0)
        {
            // For counters where NULL or absence should read as a number: ConsecutiveFailures
            // comes back as 0 in both cases.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? defaultValue : reader.GetInt32(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                // Column doesn't exist in old DB schema - return default value
                return defaultValue;
            }
        }

        /// <summary>
        /// Safe method to read nullable string column with fallback for compatibility with old DB schema
        /// </summary>
        private string GetSafeNullableString(SqlDataReader reader, string columnName)
        {
            // Returns null, not an empty string, for a NULL or absent column; the mapper turns
            // CachePath into an empty string itself because the model needs a value there.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                // Column doesn't exist in old DB schema - return null
                return null;
            }
        }

        /// <summary>
        /// Safe method to read nullable DateTime column with fallback for compatibility with old DB schema
        /// </summary>
        private DateTime? GetSafeNullableDateTime(SqlDataReader reader, string columnName)
        {
            // The stored value is returned without any time-zone conversion, as SqlDataReader
            // gives it with DateTimeKind.Unspecified, so client-local columns such as LastAccess
            // and server-UTC columns such as LastDeviceAccess come back looking alike.
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                // Column doesn't exist in old DB schema - return null
                return null;
            }
        }

        /// <summary>
        /// Mappe un résultat SQL vers une classe RecordSetCacheModel
        /// </summary>
        private RecordSetCacheModel MapReaderToRecordSetCache(SqlDataReader reader)
        {
            // Id, SourceUrl and RefCount are read without the fallback helpers, so these columns
            // must be present and non-NULL or the mapping throws; every other column falls back to
            // a default. That exception is caught by the calling read method, which then returns
            // null or the rows mapped so far.
            var record = new RecordSetCacheModel
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                SourceUrl = reader.GetString(reader.GetOrdinal("SourceUrl")),
                UrlHash = GetSafeNullableString(reader, "UrlHash"),
            };

            // Fichier cache (non-nullable dans le modèle)
            record.CachePath = GetSafeNullableString(reader, "CachePath") ?? "";

            // Dates (non-nullables dans le modèle)
            var lastFetch = GetSafeNullableDateTime(reader, "LastFetch");
            // A NULL LastFetch (never fetched) becomes DateTime.MinValue, so the row reads as
            // never fetched.
            record.LastFetch = lastFetch ?? DateTime.MinValue;

            var lastAccess = GetSafeNullableDateTime(reader, "LastAccess");
            // A NULL LastAccess is replaced by the current UTC time. Stored values, by contrast,
            // are local times from DateTime.Now or GETDATE.
            record.LastAccess = lastAccess ?? DateTime.UtcNow;

            record.RefCount = reader.GetInt32(reader.GetOrdinal("RefCount"));
            record.ExpiresAt = GetSafeNullableDateTime(reader, "ExpiresAt");
            record.SourceType = GetSafeNullableString(reader, "SourceType");
            record.UpdateFrequency = GetSafeNullableInt(reader, "UpdateFrequency");
            record.Title = GetSafeNullableString(reader, "Title");
            record.IsPrivate = GetSafeBoolean(reader, "IsPrivate", false);
            record.MediaRootId = GetSafeNullableInt(reader, "MediaRootId");
            record.MediaRootPath = GetSafeNullableString(reader, "MediaRootPath");
            record.CreatorUserId = GetSafeNullableInt(reader, "CreatorUserId");
            // IsActive defaults to true when NULL or absent, so such rows count as active in the
            // model, even though the IsActive = 1 filters in the SQL do not match a NULL.
            record.IsActive = GetSafeBoolean(reader, "IsActive", true);
            record.LastDeviceAccess = GetSafeNullableDateTime(reader, "LastDeviceAccess");
            record.DeactivatedDate = GetSafeNullableDateTime(reader, "DeactivatedDate");
            record.DeactivationReason = GetSafeNullableString(reader, "DeactivationReason");
            record.ScheduledDeletionDate = GetSafeNullableDateTime(reader, "ScheduledDeletionDate");
            record.ConsecutiveFailures = GetSafeInt(reader, "ConsecutiveFailures", 0);
            record.LastErrorMessage = GetSafeNullableString(reader, "LastErrorMessage");
            record.LastErrorDate = GetSafeNullableDateTime(reader, "LastErrorDate");
            record.DeactivationType = GetSafeNullableString(reader, "DeactivationType");
            // IsFeatured and IsPrivate both default to false, so a missing column leaves the row
            // unfeatured and public in the model.
            record.IsFeatured = GetSafeBoolean(reader, "IsFeatured", false);
            record.FeaturedOrder = GetSafeNullableInt(reader, "FeaturedOrder");
            record.FeaturedDate = GetSafeNullableDateTime(reader, "FeaturedDate");
            record.FeaturedByUserId = GetSafeNullableInt(reader, "FeaturedByUserId");

            return record;
        }

        #endregion

        #region Failure Tracking & Deactivation (TVToolsCache Cron System)

        /// <summary>
        /// Met à jour l'état d'échec d'un RecordSet
        /// </summary>
        public async Task<bool> UpdateRecordSetErrorStateAsync(int recordSetId, int consecutiveFailures, string lastErrorMessage, DateTime? lastErrorDate)
        {
            // Stores the failure counter as given instead of incrementing it. The caller computes
            // the new value, for example 2 read from the model becomes 3 passed here, and passes 0
            // with a null message and date to clear the state. This method does not deactivate the
            // row; that happens only through DeactivateRecordSetAsync or SetAllActiveStatusAsync.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache 
                                SET ConsecutiveFailures = @ConsecutiveFailures,
                                    LastErrorMessage = @LastErrorMessage,
                                    LastErrorDate = @LastErrorDate
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@ConsecutiveFailures", SqlDbType.Int).Value = consecutiveFailures;
                        command.Parameters.Add("@LastErrorMessage", SqlDbType.NVarChar, 500).Value = lastErrorMessage ?? (object)DBNull.Value;
                        command.Parameters.Add("@LastErrorDate", SqlDbType.DateTime).Value = lastErrorDate ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;

                        var rowsAffected = await command.ExecuteNonQueryAsync();
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating RecordSet error state: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"UpdateRecordSetErrorStateAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Désactive un RecordSet avec un type et une raison
        /// </summary>
        public async Task<bool> DeactivateRecordSetAsync(int recordSetId, string deactivationType, string reason)
        {
            // Sets IsActive to 0 and stamps DeactivatedDate with server UTC time, while
            // ConsecutiveFailures and the last error stay as they were. An already inactive row
            // still matches the Id, so its date, type and reason are overwritten and true is
            // returned. Afterwards the row is dropped by every query that requires IsActive = 1,
            // including the featured, MediaRoot and temporary-row lookups.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache 
                                SET IsActive = 0,
                                    DeactivatedDate = GETUTCDATE(),
                                    DeactivationType = @DeactivationType,
                                    DeactivationReason = @DeactivationReason
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@DeactivationType", SqlDbType.NVarChar, 50).Value = deactivationType ?? (object)DBNull.Value;
                        command.Parameters.Add("@DeactivationReason", SqlDbType.NVarChar, 500).Value = reason ?? (object)DBNull.Value;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;

                        var rowsAffected = await command.ExecuteNonQueryAsync();

                        if (rowsAffected > 0)
                        {
                            _logger.LogInformation($"RecordSet {recordSetId} désactivé - Type: {deactivationType}, Raison: {reason}");
                        }

                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deactivating RecordSet: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"DeactivateRecordSetAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Active ou désactive tous les RecordSets selon le paramètre
        /// </summary>
        public async Task<int> SetAllActiveStatusAsync(bool isActive, string deactivationType = null, string reason = null)
        {
            // Bulk switch over the whole table, temporaries included. Each branch's WHERE touches
            // only rows in the opposite state, so the count returned is the number that actually
            // changed: with 10 rows of which 7 are active, deactivating all returns 7 and an
            // identical second call returns 0.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query;
                    if (isActive)
                    {
                        // Make active: reset deactivation fields and error counters
                        query = @"UPDATE RecordSetCache 
                             SET IsActive = 1,
                                 DeactivatedDate = NULL,
                                 DeactivationType = NULL,
                                 DeactivationReason = NULL,
                                 ConsecutiveFailures = 0,
                                 LastErrorMessage = NULL,
                                 LastErrorDate = NULL
                             WHERE IsActive = 0";
                    }
                    else
                    {
                        // Make inactive: set deactivation fields
                        query = @"UPDATE RecordSetCache 
                             SET IsActive = 0,
                                 DeactivatedDate = GETUTCDATE(),
                                 DeactivationType = @DeactivationType,
                                 DeactivationReason = @DeactivationReason
                             WHERE IsActive = 1";
                    }

                    using (var command = new SqlCommand(query, connection))
                    {
                        // Only the deactivation query declares @DeactivationType and
                        // @DeactivationReason, so they are added only on that branch. A null type
                        // or reason falls back to fixed text, so rows deactivated here always
                        // carry a type, whereas DeactivateRecordSetAsync stores NULL for a null
                        // argument.
                        if (!isActive)
                        {
                            command.Parameters.Add("@DeactivationType", SqlDbType.NVarChar, 50).Value = deactivationType ?? "Manual";
                            command.Parameters.Add("@DeactivationReason", SqlDbType.NVarChar, 500).Value = reason ?? "Désactivation globale d'urgence";
                        }
                        
                        var rowsAffected = await command.ExecuteNonQueryAsync();

                        // Written at warning level after each successful call, even when no row
                        // changed.
                        _logger.LogWarning($"Statut global des RecordSets changé : {(isActive ? "ACTIVATION" : "DÉSACTIVATION")} - {rowsAffected} RecordSets affectés");

                        return rowsAffected;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error setting all RecordSets active status: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"SetAllActiveStatusAsync error: {ex.Message}");
                    // Returns 0 on failure, the same value as a successful call that found no row
                    // to change.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Réactive un RecordSet désactivé
        /// </summary>
        public async Task<bool> ReactivateRecordSetAsync(int recordSetId)
        {
            // Counterpart of DeactivateRecordSetAsync that also resets ConsecutiveFailures and the
            // last error, leaving the row with no failure history; ScheduledDeletionDate is not
            // touched. True for any existing Id, whether it was inactive or already active.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache 
                                SET IsActive = 1,
                                    DeactivatedDate = NULL,
                                    DeactivationType = NULL,
                                    DeactivationReason = NULL,
                                    ConsecutiveFailures = 0,
                                    LastErrorMessage = NULL,
                                    LastErrorDate = NULL
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;

                        var rowsAffected = await command.ExecuteNonQueryAsync();

                        if (rowsAffected > 0)
                        {
                            _logger.LogInformation($"RecordSet {recordSetId} réactivé");
                        }

                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error reactivating RecordSet: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"ReactivateRecordSetAsync error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Récupère N'IMPORTE QUEL RecordSet temporaire actif existant pour le recycler
        /// </summary>
        public async Task<RecordSetCacheModel> GetAnyTemporaryRecordSetAsync()
        {
            // Picks one active temporary row from any session, the most recently accessed, for
            // reuse through UpdateRecordSetSourceAsync. Null means either none exists or the query
            // failed.
            using (var connection = new SqlConnection(_connectionStringRead))
            {
                RecordSetCacheModel result = null;

                try
                {
                    await connection.OpenAsync();
                    
                    string query = $@"SELECT TOP 1 {ALL_COLUMNS}
                                FROM RecordSetCache
                                WHERE RefCount = -1
                                AND IsActive = 1
                                ORDER BY LastAccess DESC";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                result = MapReaderToRecordSetCache(reader);
                                _logger.LogInformation("[VERSION 1.0.4 REPO] GetAnyTemporaryRecordSetAsync found RecordSet ID={Id}", result.Id);
                            }
                            else
                            {
                                _logger.LogInformation("[VERSION 1.0.4 REPO] GetAnyTemporaryRecordSetAsync found no temporary RecordSet");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GetAnyTemporaryRecordSetAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository GetAnyTemporaryRecordSetAsync error: {ex.Message}");
                }

                return result;
            }
        }

        /// <summary>
        /// Met à jour l'URL source d'un RecordSet pour le recyclage d'instance
        /// </summary>
        public async Task UpdateRecordSetSourceAsync(int recordSetId, string sourceUrl, string sourceType)
        {
            // Points an existing row at a new URL and type and stamps LastFetch and LastAccess
            // with the server's local GETDATE time. RefCount, ExpiresAt, CachePath and Title stay
            // as they were, so a recycled temporary row keeps its -1 marker, its original expiry
            // and its session title. The information log follows the command whether or not a row
            // matched.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string query = @"UPDATE RecordSetCache
                                SET SourceUrl = @SourceUrl,
                                    SourceType = @SourceType,
                                    LastFetch = GETDATE(),
                                    LastAccess = GETDATE()
                                WHERE Id = @Id";

                    using (var command = new SqlCommand(query, connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = recordSetId;
                        command.Parameters.Add("@SourceUrl", SqlDbType.NVarChar, 1000).Value = sourceUrl;
                        command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType ?? (object)DBNull.Value;

                        await command.ExecuteNonQueryAsync();

                        _logger.LogInformation("[VERSION 1.0.4 REPO] UpdateRecordSetSourceAsync ID={Id}, URL={Url}",
                            recordSetId, sourceUrl);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in UpdateRecordSetSourceAsync: {Message}", ex.Message);
                    await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateRecordSetSourceAsync error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// BROWSER SESSION: Récupère le RecordSet temporaire associé à une session spécifique
        /// </summary>
        public async Task<RecordSetCacheModel> GetTemporaryRecordSetForSessionAsync(string sessionId)
        {
            // A null or empty sessionId returns null before any database work, so a pattern
            // matching every [SESSION:] title is never searched.
            if (string.IsNullOrEmpty(sessionId))
            {
                _logger.LogWarning("[VERSION 1.0.5 REPO] GetTemporaryRecordSetForSessionAsync called with null/empty sessionId");
                return null;
            }

            _logger.LogInformation("[VERSION 1.0.6 REPO] GetTemporaryRecordSetForSessionAsync START for session: {SessionId}", sessionId);

            // Marqueur RefCount=-1 et motif [SESSION:id] dans Title
            string query = @"SELECT TOP 1 Id, SourceUrl, UrlHash, CachePath, LastFetch, LastAccess, 
                                RefCount, ExpiresAt, SourceType, UpdateFrequency, Title,
                                IsPrivate, MediaRootId, MediaRootPath, CreatorUserId, IsActive,
                                LastDeviceAccess, DeactivatedDate, DeactivationReason, ScheduledDeletionDate,
                                IsFeatured, FeaturedOrder, FeaturedDate, FeaturedByUserId,
                                ConsecutiveFailures, LastErrorMessage, LastErrorDate, DeactivationType
                           FROM RecordSetCache
                           WHERE RefCount = -1
                           AND IsActive = 1
                           AND Title LIKE @SessionPattern ESCAPE '\'
                           ORDER BY LastAccess DESC";

            // The column list is written out here instead of coming from ALL_COLUMNS, so a column
            // added to one must also be added to the other for this lookup's results to carry it;
            // otherwise the mapper gives its default.
            try
            {
                // Uses the write connection string, so a session link stored just before by
                // UpdateRecordSetSessionIdAsync is read from the same database.
                using (var connection = new Microsoft.Data.SqlClient.SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    // In LIKE, [ opens a character set; ESCAPE '\' makes \[ and \] match literal
                    // brackets. For sessionId abc the pattern \[SESSION:abc\]% matches the title
                    // [SESSION:abc] Temporary RSS Feed written by UpdateRecordSetSessionIdAsync,
                    // and the trailing % accepts anything after the closing bracket. Only rows
                    // with RefCount -1 and IsActive 1 qualify.
                    using (var command = new Microsoft.Data.SqlClient.SqlCommand(query, connection))
                    {
                        // Motif Title LIKE [SESSION:id]
                        command.Parameters.AddWithValue("@SessionPattern", $"\\[SESSION:{sessionId}\\]%");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                var result = MapReaderToRecordSetCache(reader);
                                _logger.LogInformation("[VERSION 1.0.6 REPO] Found existing temporary RecordSet ID={Id} for session {SessionId}",
                                    result.Id, sessionId);
                                // Returning from inside the using blocks still disposes the
                                // reader, command and connection.
                                return result;
                            }
                            else
                            {
                                _logger.LogInformation("[VERSION 1.0.6 REPO] No temporary RecordSet found for session {SessionId}", sessionId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetTemporaryRecordSetForSessionAsync: {Message}", ex.Message);
                await AjouteDebugSQLAsync($"RecordsetCacheRepository GetTemporaryRecordSetForSessionAsync error: {ex.Message}");
                // Rethrown, unlike GetAnyTemporaryRecordSetAsync, so a database failure is not
                // mistaken for a session that has no row.
                throw;
            }

            // Reached only when the query ran and matched no row.
            return null;
        }

        /// <summary>
        /// BROWSER SESSION: Met à jour le sessionId associé à un RecordSet temporaire
        /// </summary>
        public async Task UpdateRecordSetSessionIdAsync(int recordSetId, string sessionId)
        {
            // Replaces the whole Title with the session marker, so any earlier title is lost. The
            // format has to stay in step with the LIKE pattern of
            // GetTemporaryRecordSetForSessionAsync, which expects the title to begin with the
            // bracketed marker. A null sessionId interpolates as empty text, giving a title that
            // begins [SESSION:].
            _logger.LogInformation("[VERSION 1.0.5 REPO] UpdateRecordSetSessionIdAsync START - ID: {Id}, SessionId: {SessionId}",
                recordSetId, sessionId);

            // Stocke le sessionId dans Title avec le préfixe [SESSION:xxxxx]
            string sessionTitle = $"[SESSION:{sessionId}] Temporary RSS Feed";

            // LastAccess is refreshed with server GETDATE, which moves this row to the front of
            // the newest-first temporary and session lookups.
            string query = @"UPDATE RecordSetCache
                           SET Title = @Title,
                               LastAccess = GETDATE()
                           WHERE Id = @Id";

            try
            {
                using (var connection = new Microsoft.Data.SqlClient.SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new Microsoft.Data.SqlClient.SqlCommand(query, connection))
                    {
                        // AddWithValue infers the SQL types from the values: int for the Id and
                        // nvarchar for the title text.
                        command.Parameters.AddWithValue("@Id", recordSetId);
                        command.Parameters.AddWithValue("@Title", sessionTitle);

                        await command.ExecuteNonQueryAsync();

                        _logger.LogInformation("[VERSION 1.0.5 REPO] RecordSet {Id} linked to session {SessionId}",
                            recordSetId, sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateRecordSetSessionIdAsync: {Message}", ex.Message);
                await AjouteDebugSQLAsync($"RecordsetCacheRepository UpdateRecordSetSessionIdAsync error: {ex.Message}");
                // Rethrown so the caller learns the link was not stored; an Id that matches no
                // row, by contrast, completes without error or signal.
                throw;
            }
        }

        #endregion
    }
}
