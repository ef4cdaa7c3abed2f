/*
 * Stores and reads the DataHub tables in SQL Server: API keys looked up by hash, mappings that tie
 * a client server's record set to a server record set and a hashed source URL, subscriptions kept
 * current by heartbeats, cleanup of inactive mappings with a log, and monitoring summaries. Every
 * database method opens its own SqlConnection from the one connection string and disposes it
 * before returning. The only state shared between calls is the pair of in-memory dictionaries
 * behind CheckRateLimitAsync. Lookups and monitoring queries log errors and return null or an
 * empty list, usage, heartbeat, subscription and log writes log and swallow errors, and the create
 * and delete methods log and rethrow. CreateMappingWithSubscriptionAsync and DeleteMappingAsync
 * group their statements in a transaction, while GenerateSourceHash and NormalizeUrl compute URL
 * hashes without touching the database.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Databases.DataHub.Implementations;

/// <summary>
/// Implémentation du repository pour DataHub
/// </summary>
public class DataHubRepository : IDataHubRepository
{
    /// <summary>
    /// Read once in the constructor; each database method builds a fresh SqlConnection from it, so
    /// no connection or transaction outlives a single call.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DataHubRepository> _logger;

    // Cache en mémoire pour rate limiting
    private readonly ConcurrentDictionary<string, DateTime> _rateLimitCache = new();
    /// <summary>
    /// Both dictionaries share the key ratelimit_{serverId}: the first holds the start of the
    /// current one-minute window, the second the number of CheckRateLimitAsync calls counted in
    /// that window. They live only in this instance's memory, so counts are not shared with other
    /// instances and are lost with the instance; no code here ever removes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _requestCountCache = new();

    public DataHubRepository(
        ITVToolsConfiguration tvToolsConfiguration,
        ILogger<DataHubRepository> logger)
    {
        // Only null is rejected here; an empty string is not checked and only fails once a
        // connection is opened.
        _connectionString = tvToolsConfiguration.ConnectionString
            ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _logger = logger;
        _logger.LogInformation("DataHubRepository initialized with connection string");
    }

    #region API Key Management

    /// <summary>
    /// The lookup is by hash, so the caller passes the hashed value, not the raw key. A row matches
    /// only if it is active and either has no expiry or expires after the database server's current
    /// UTC time. Null is returned both when nothing matches and when the query throws, so a caller
    /// cannot tell a rejected key from a database error.
    /// </summary>
    public async Task<DataHubApiKeyInfo?> ValidateApiKeyAsync(string apiKeyHash)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT ServerId, ClientName, AccessLevel, IsActive, ExpiresAt,
                           RateLimitPerMinute, MaxRecordSets, TotalRequests, LastUsedAt
                    FROM DataHubApiKeys
                    WHERE ApiKeyHash = @ApiKeyHash
                      AND IsActive = 1
                      AND (ExpiresAt IS NULL OR ExpiresAt > GETUTCDATE())";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ApiKeyHash", apiKeyHash);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // IsActive is set to true without reading it because the WHERE clause only returns
                // active rows. A NULL limit falls back to 60 requests per minute or 100 record
                // sets, and a NULL request total to 0; if several rows share the hash, only the
                // first one read is used.
                return new DataHubApiKeyInfo
                {
                    ServerId = reader["ServerId"].ToString()!,
                    ClientName = reader["ClientName"].ToString()!,
                    AccessLevel = reader["AccessLevel"].ToString()!,
                    IsActive = true,
                    ExpiresAt = reader["ExpiresAt"] as DateTime?,
                    RateLimitPerMinute = (reader["RateLimitPerMinute"] == DBNull.Value ? 60 : Convert.ToInt32(reader["RateLimitPerMinute"])),
                    MaxRecordSets = (reader["MaxRecordSets"] == DBNull.Value ? 100 : Convert.ToInt32(reader["MaxRecordSets"])),
                    TotalRequests = (reader["TotalRequests"] == DBNull.Value ? 0 : Convert.ToInt32(reader["TotalRequests"])),
                    LastUsedAt = reader["LastUsedAt"] as DateTime?
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating API key");
            return null;
        }
    }

    /// <summary>
    /// Stamps the key row for serverId with the current UTC time, adds one to TotalRequests and
    /// records the caller's address, storing a null address as an empty string. An unknown serverId
    /// updates zero rows without error, and any exception is logged and swallowed, so this call
    /// never fails for its caller.
    /// </summary>
    public async Task UpdateApiKeyUsageAsync(string serverId, string ipAddress)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    UPDATE DataHubApiKeys
                    SET LastUsedAt = GETUTCDATE(),
                        TotalRequests = TotalRequests + 1,
                        LastIpAddress = @IpAddress
                    WHERE ServerId = @ServerId";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ServerId", serverId);
            cmd.Parameters.AddWithValue("@IpAddress", ipAddress ?? "");

            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating API key usage for {ServerId}", serverId);
        }
    }

    /// <summary>
    /// Fixed-window limiter: a server's window starts at its first call and restarts when a call
    /// arrives one minute or more after that start, which also zeroes its count. Every call,
    /// allowed or rejected, then adds one to the count and compares it with the key's
    /// RateLimitPerMinute. Example with a limit of 60: calls 1 to 60 inside the window return true,
    /// call 61 reaches count 61 and returns false, and the first call a minute after the window
    /// start resets the count and is counted as 1.
    /// </summary>
    public async Task<bool> CheckRateLimitAsync(string serverId)
    {
        try
        {
            var cacheKey = $"ratelimit_{serverId}";
            var now = DateTime.UtcNow;

            // On a server's first call only the window start is recorded; its count entry does not
            // exist yet and is created at 1 by the increment further down.
            _rateLimitCache.AddOrUpdate(
                cacheKey,
                _ => now,
                (_, lastReset) =>
                {
                    // A window one minute old or more restarts at now with a zeroed count; a
                    // younger window keeps its original start, so the window does not slide
                    // forward with each call.
                    if ((now - lastReset).TotalMinutes >= 1)
                    {
                        _requestCountCache[cacheKey] = 0;
                        return now;
                    }
                    return lastReset;
                });

            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = "SELECT RateLimitPerMinute FROM DataHubApiKeys WHERE ServerId = @ServerId";
            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ServerId", serverId);

            // ExecuteScalarAsync yields null when no key row exists and DBNull when the column is
            // NULL; neither converts through the as-cast to int?, so both cases use 60 per minute.
            var limit = (await cmd.ExecuteScalarAsync() as int?) ?? 60;
            // The increment comes after the window check, so the compared count already includes
            // this call.
            var count = _requestCountCache.AddOrUpdate(cacheKey, _ => 1, (_, c) => c + 1);

            if (count > limit)
            {
                _logger.LogWarning("Rate limit exceeded for server {ServerId}: {Count}/{Limit}",
                    serverId, count, limit);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking rate limit for {ServerId}", serverId);
            return true; // Fail open
        }
    }

    #endregion

    #region Mappings Management

    /// <summary>
    /// Inserts one mapping with AccessCount 0 and a database-side UTC creation time, then reads the
    /// new identity in the same batch; SCOPE_IDENTITY returns the Id generated by this insert, not
    /// one from another session's concurrent insert. Errors are logged and rethrown, unlike the
    /// lookups. No subscription is created here; CreateMappingWithSubscriptionAsync does both in
    /// one transaction.
    /// </summary>
    public async Task<int> CreateMappingAsync(DataHubMappingDto mapping)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    INSERT INTO DataHubMappings (
                        ClientServerId, ClientRecordSetId, ServerRecordSetId,
                        SourceUrl, SourceHash, CreatedAt, AccessCount, CreatedByServerId
                    ) VALUES (
                        @ClientServerId, @ClientRecordSetId, @ServerRecordSetId,
                        @SourceUrl, @SourceHash, GETUTCDATE(), 0, @CreatedByServerId
                    );
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ClientServerId", mapping.ClientServerId);
            cmd.Parameters.AddWithValue("@ClientRecordSetId", mapping.ClientRecordSetId);
            cmd.Parameters.AddWithValue("@ServerRecordSetId", mapping.ServerRecordSetId);
            cmd.Parameters.AddWithValue("@SourceUrl", mapping.SourceUrl);
            cmd.Parameters.AddWithValue("@SourceHash", mapping.SourceHash);
            cmd.Parameters.AddWithValue("@CreatedByServerId", mapping.CreatedByServerId);

            var result = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating mapping");
            throw;
        }
    }

    /// <summary>
    /// Returns the mapping with this Id, or null when no row exists or the query throws.
    /// </summary>
    public async Task<DataHubMappingDto?> GetMappingAsync(int mappingId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT Id, ClientServerId, ClientRecordSetId, ServerRecordSetId,
                           SourceUrl, SourceHash, CreatedAt, LastAccessedAt,
                           AccessCount, CreatedByServerId
                    FROM DataHubMappings
                    WHERE Id = @Id";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@Id", mappingId);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return ReadMappingFromReader(reader);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mapping {MappingId}", mappingId);
            return null;
        }
    }

    /// <summary>
    /// Matches on the pair of client server id and client record set id; if several rows share the
    /// pair, only the first returned is used, and without an ORDER BY which one comes first is not
    /// fixed.
    /// </summary>
    public async Task<DataHubMappingDto?> GetMappingByClientAsync(string clientServerId, int clientRecordSetId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT Id, ClientServerId, ClientRecordSetId, ServerRecordSetId,
                           SourceUrl, SourceHash, CreatedAt, LastAccessedAt,
                           AccessCount, CreatedByServerId
                    FROM DataHubMappings
                    WHERE ClientServerId = @ClientServerId
                      AND ClientRecordSetId = @ClientRecordSetId";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ClientServerId", clientServerId);
            cmd.Parameters.AddWithValue("@ClientRecordSetId", clientRecordSetId);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return ReadMappingFromReader(reader);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mapping for client {ServerId}/{RecordSetId}",
                clientServerId, clientRecordSetId);
            return null;
        }
    }

    /// <summary>
    /// The comparison is exact string equality, so a match needs the same hash format as the stored
    /// value, for example the lowercase hex produced by GenerateSourceHash; only the first matching
    /// row is returned.
    /// </summary>
    public async Task<DataHubMappingDto?> GetMappingBySourceHashAsync(string sourceHash)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT Id, ClientServerId, ClientRecordSetId, ServerRecordSetId,
                           SourceUrl, SourceHash, CreatedAt, LastAccessedAt,
                           AccessCount, CreatedByServerId
                    FROM DataHubMappings
                    WHERE SourceHash = @SourceHash";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@SourceHash", sourceHash);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return ReadMappingFromReader(reader);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mapping by source hash");
            return null;
        }
    }

    /// <summary>
    /// Adds one to AccessCount and sets LastAccessedAt to now. GetInactiveMappingsAsync measures
    /// inactivity from LastAccessedAt, so each call here restarts the mapping's inactivity count.
    /// Failures are logged only.
    /// </summary>
    public async Task UpdateMappingAccessAsync(int mappingId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    UPDATE DataHubMappings
                    SET LastAccessedAt = GETUTCDATE(),
                        AccessCount = AccessCount + 1
                    WHERE Id = @Id";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@Id", mappingId);

            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating mapping access for {MappingId}", mappingId);
        }
    }

    /// <summary>
    /// Sets LastSyncedAt, which ReadMappingFromReader does not read but GetActiveMappingsAsync
    /// sorts on. An unknown Id updates nothing and still writes the information log.
    /// </summary>
    public async Task UpdateMappingLastSyncAsync(int mappingId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    UPDATE DataHubMappings
                    SET LastSyncedAt = GETUTCDATE()
                    WHERE Id = @Id";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@Id", mappingId);

            await cmd.ExecuteNonQueryAsync();
            _logger.LogInformation("Updated LastSyncedAt for mapping {MappingId}", mappingId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating mapping sync timestamp for {MappingId}", mappingId);
        }
    }

    /// <summary>
    /// Returns only mappings whose ClientServerId has an active API key row; mappings of
    /// deactivated or unknown servers are left out. Rows are ordered by LastSyncedAt ascending, and
    /// SQL Server sorts NULL first, so never-synced mappings come first, then the longest unsynced,
    /// with Id breaking ties.
    /// </summary>
    public async Task<List<DataHubMappingDto>> GetActiveMappingsAsync()
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT m.*, k.IsActive AS ServerIsActive
                    FROM DataHubMappings m
                    INNER JOIN DataHubApiKeys k ON k.ServerId = m.ClientServerId
                    WHERE k.IsActive = 1
                    ORDER BY m.LastSyncedAt, m.Id";

            var result = new List<DataHubMappingDto>();
            await using var cmd = new SqlCommand(query, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // m.* supplies every column ReadMappingFromReader reads by name; the extra
                // ServerIsActive column is not read.
                result.Add(ReadMappingFromReader(reader));
            }

            _logger.LogInformation("Found {Count} active mappings", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active mappings");
            return new List<DataHubMappingDto>();
        }
    }

    #endregion

    #region Subscriptions

    /// <summary>
    /// MERGE on the (ServerId, MappingId) pair: an existing row gets a fresh heartbeat and is
    /// reactivated, and a missing one is inserted active with both timestamps set to now. Errors
    /// are logged and swallowed, so in UpdateHeartbeatAsync a failure for one mapping does not stop
    /// the others.
    /// </summary>
    public async Task UpsertSubscriptionAsync(string serverId, int mappingId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    MERGE DataHubSubscriptions AS target
                    USING (SELECT @ServerId AS ServerId, @MappingId AS MappingId) AS source
                    ON target.ServerId = source.ServerId AND target.MappingId = source.MappingId
                    WHEN MATCHED THEN
                        UPDATE SET LastHeartbeatAt = GETUTCDATE(), IsActive = 1
                    WHEN NOT MATCHED THEN
                        INSERT (ServerId, MappingId, SubscribedAt, LastHeartbeatAt, IsActive)
                        VALUES (@ServerId, @MappingId, GETUTCDATE(), GETUTCDATE(), 1);";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ServerId", serverId);
            cmd.Parameters.AddWithValue("@MappingId", mappingId);

            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error upserting subscription for {ServerId}/{MappingId}",
                serverId, mappingId);
        }
    }

    /// <summary>
    /// Crée un mapping ET un abonnement de manière atomique dans une seule transaction
    /// </summary>
    public async Task<int> CreateMappingWithSubscriptionAsync(DataHubMappingDto mapping, string clientServerId)
    {
        // The connection and transaction are opened outside the try, so a failure to connect
        // propagates without the error log or a rollback.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Both commands below are created with this transaction; a SqlCommand on a connection with
        // a pending local transaction must be given that transaction, or execution throws.
        await using var transaction = connection.BeginTransaction();
        try
        {
            _logger.LogInformation("[DataHubRepository] Creating mapping with subscription atomically - ClientServerId: {ClientServerId}, SourceUrl: {SourceUrl}",
                clientServerId, mapping.SourceUrl);

            // 1. Créer le mapping
            const string insertMappingQuery = @"
                    INSERT INTO DataHubMappings (
                        ClientServerId, ClientRecordSetId, ServerRecordSetId,
                        SourceUrl, SourceHash, CreatedAt, AccessCount, CreatedByServerId
                    ) VALUES (
                        @ClientServerId, @ClientRecordSetId, @ServerRecordSetId,
                        @SourceUrl, @SourceHash, GETUTCDATE(), 0, @CreatedByServerId
                    );
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";

            // Same insert as CreateMappingAsync, here inside the transaction, so the identity read
            // in the same batch feeds the subscription insert.
            await using var cmdMapping = new SqlCommand(insertMappingQuery, connection, transaction);
            cmdMapping.Parameters.AddWithValue("@ClientServerId", mapping.ClientServerId);
            cmdMapping.Parameters.AddWithValue("@ClientRecordSetId", mapping.ClientRecordSetId);
            cmdMapping.Parameters.AddWithValue("@ServerRecordSetId", mapping.ServerRecordSetId);
            cmdMapping.Parameters.AddWithValue("@SourceUrl", mapping.SourceUrl);
            cmdMapping.Parameters.AddWithValue("@SourceHash", mapping.SourceHash);
            cmdMapping.Parameters.AddWithValue("@CreatedByServerId", mapping.CreatedByServerId);

            var mappingIdResult = await cmdMapping.ExecuteScalarAsync();
            var mappingId = Convert.ToInt32(mappingIdResult);

            _logger.LogDebug("[DataHubRepository] Mapping created with ID: {MappingId}", mappingId);

            // 2. Créer l'abonnement
            const string insertSubscriptionQuery = @"
                    INSERT INTO DataHubSubscriptions (ServerId, MappingId, SubscribedAt, LastHeartbeatAt, IsActive)
                    VALUES (@ServerId, @MappingId, GETUTCDATE(), GETUTCDATE(), 1);";

            // The subscriber is the clientServerId argument, not mapping.ClientServerId, so the
            // two can differ. A plain INSERT is used rather than a MERGE because the mapping id
            // was generated just above.
            await using var cmdSubscription = new SqlCommand(insertSubscriptionQuery, connection, transaction);
            cmdSubscription.Parameters.AddWithValue("@ServerId", clientServerId);
            cmdSubscription.Parameters.AddWithValue("@MappingId", mappingId);

            await cmdSubscription.ExecuteNonQueryAsync();

            _logger.LogDebug("[DataHubRepository] Subscription created for ServerId: {ServerId}, MappingId: {MappingId}",
                clientServerId, mappingId);

            // 3. Commit de la transaction
            await transaction.CommitAsync();

            _logger.LogInformation("[DataHubRepository] Mapping and subscription created atomically - MappingId: {MappingId}", mappingId);

            return mappingId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHubRepository] Error creating mapping with subscription, rolling back transaction");
            // Rolling back also undoes the mapping insert, so a failed subscription insert leaves
            // no mapping without its subscription; the exception then goes to the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Brings a server's subscriptions in line with the list it reports: each listed mapping is
    /// upserted as active, and every other subscription of that server is set inactive. Example:
    /// for ids 3 and 7, both are upserted, the string 3,7 is built, and a subscription of this
    /// server to mapping 5 becomes inactive.
    /// </summary>
    public async Task UpdateHeartbeatAsync(string serverId, List<int> mappingIds)
    {
        // A null or empty list returns before any database work, so it deactivates nothing and the
        // server's previous subscriptions stay active.
        if (mappingIds == null || !mappingIds.Any())
        {
            return;
        }

        try
        {
            // This connection serves only the deactivation UPDATE; each UpsertSubscriptionAsync
            // call opens its own connection, one round trip per id.
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Créer les souscriptions pour les mappings si elles n'existent pas
            foreach (var mappingId in mappingIds)
            {
                // Upsert errors are swallowed inside that method, so the deactivation below still
                // runs when some upserts failed.
                await UpsertSubscriptionAsync(serverId, mappingId);
            }

            // Désactiver les souscriptions pour les mappings non envoyés
            const string query = @"
                    UPDATE DataHubSubscriptions
                    SET IsActive = 0
                    WHERE ServerId = @ServerId
                      AND MappingId NOT IN (
                        SELECT CAST(value AS INT) FROM STRING_SPLIT(@MappingIds, ',')
                      )";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ServerId", serverId);
            // The ids are joined with commas and split back into integers by STRING_SPLIT, so the
            // whole list travels as one parameter whatever its length; duplicate ids do not change
            // the NOT IN result.
            cmd.Parameters.AddWithValue("@MappingIds", string.Join(",", mappingIds.Select(id => id.ToString())));

            await cmd.ExecuteNonQueryAsync();

            _logger.LogDebug("Updated heartbeat for {ServerId} with {Count} active mappings",
                serverId, mappingIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating heartbeat for {ServerId}", serverId);
        }
    }

    /// <summary>
    /// Returns the mapping ids of this server's active subscriptions in no fixed order, or an empty
    /// list on error, so an error looks the same as having no subscriptions.
    /// </summary>
    public async Task<List<int>> GetActiveSubscriptionsAsync(string serverId)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    SELECT MappingId
                    FROM DataHubSubscriptions
                    WHERE ServerId = @ServerId
                      AND IsActive = 1";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@ServerId", serverId);

            var result = new List<int>();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                result.Add(Convert.ToInt32(reader["MappingId"]));
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active subscriptions for {ServerId}", serverId);
            return new List<int>();
        }
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Inactivity counts from LastAccessedAt, or from CreatedAt for a mapping never accessed.
    /// DATEDIFF(DAY) counts midnight boundaries crossed rather than full 24-hour periods, and the
    /// test is strictly greater: with inactiveDays 30, a mapping last accessed 31 calendar days
    /// back qualifies and one 30 days back does not. Results come most inactive first.
    /// </summary>
    public async Task<List<DataHubCleanupCandidate>> GetInactiveMappingsAsync(int inactiveDays)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The IsActive filter sits in the join condition rather than WHERE, so mappings with
            // no active subscriber still appear, with COUNT(s.Id) equal to 0.
            const string query = @"
                    SELECT m.Id AS MappingId, m.ServerRecordSetId AS RecordSetId,
                           m.ClientServerId, m.LastAccessedAt, m.CreatedByServerId,
                           DATEDIFF(DAY, ISNULL(m.LastAccessedAt, m.CreatedAt), GETUTCDATE()) AS DaysInactive,
                           COUNT(s.Id) AS SubscriberCount
                    FROM DataHubMappings m
                    LEFT JOIN DataHubSubscriptions s ON s.MappingId = m.Id AND s.IsActive = 1
                    WHERE DATEDIFF(DAY, ISNULL(m.LastAccessedAt, m.CreatedAt), GETUTCDATE()) > @InactiveDays
                    GROUP BY m.Id, m.ServerRecordSetId, m.ClientServerId,
                             m.LastAccessedAt, m.CreatedAt, m.CreatedByServerId
                    ORDER BY DaysInactive DESC";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@InactiveDays", inactiveDays);

            var result = new List<DataHubCleanupCandidate>();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // IsOriginalCreator is true when the creator id and the client server id are equal
                // as strings; a NULL CreatedByServerId turns into an empty string and so differs
                // from any non-empty client id.
                result.Add(new DataHubCleanupCandidate
                {
                    MappingId = Convert.ToInt32(reader["MappingId"]),
                    RecordSetId = Convert.ToInt32(reader["RecordSetId"]),
                    ClientServerId = reader["ClientServerId"].ToString()!,
                    LastAccessedAt = reader["LastAccessedAt"] as DateTime?,
                    DaysInactive = Convert.ToInt32(reader["DaysInactive"]),
                    SubscriberCount = Convert.ToInt32(reader["SubscriberCount"]),
                    IsOriginalCreator = reader["CreatedByServerId"].ToString() == reader["ClientServerId"].ToString()
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting inactive mappings");
            return new List<DataHubCleanupCandidate>();
        }
    }

    /// <summary>
    /// Deletes a mapping and all its subscriptions in one transaction and writes a cleanup log
    /// entry. On failure the inner catch rolls back both deletes and the outer catch logs and
    /// rethrows to the caller.
    /// </summary>
    public async Task DeleteMappingAsync(int mappingId, string reason, int inactiveDays)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            await using var transaction = connection.BeginTransaction();
            try
            {
                // Récupérer les infos avant suppression pour le log
                const string getInfoQuery = @"
                        SELECT m.ServerRecordSetId, COUNT(s.Id) AS SubscriberCount
                        FROM DataHubMappings m
                        LEFT JOIN DataHubSubscriptions s ON s.MappingId = m.Id
                        WHERE m.Id = @MappingId
                        GROUP BY m.ServerRecordSetId";

                // This count includes inactive subscriptions, unlike GetInactiveMappingsAsync,
                // which counts active ones only. If the mapping does not exist no row comes back,
                // both values stay 0, the deletes affect nothing and a log entry is still written.
                await using var getCmd = new SqlCommand(getInfoQuery, connection, transaction);
                getCmd.Parameters.AddWithValue("@MappingId", mappingId);

                int recordSetId = 0;
                int subscriberCount = 0;

                // The reader is disposed before the next command runs, because a connection
                // without multiple active result sets cannot execute a command while a reader is
                // open.
                await using (var reader = await getCmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        recordSetId = Convert.ToInt32(reader["ServerRecordSetId"]);
                        subscriberCount = Convert.ToInt32(reader["SubscriberCount"]);
                    }
                }

                // Supprimer les souscriptions
                const string deleteSubsQuery = "DELETE FROM DataHubSubscriptions WHERE MappingId = @MappingId";
                // Subscriptions are deleted before the mapping, so no subscription row is left
                // referring to a removed mapping id.
                await using var deleteSubsCmd = new SqlCommand(deleteSubsQuery, connection, transaction);
                deleteSubsCmd.Parameters.AddWithValue("@MappingId", mappingId);
                await deleteSubsCmd.ExecuteNonQueryAsync();

                // Supprimer le mapping
                const string deleteMappingQuery = "DELETE FROM DataHubMappings WHERE Id = @MappingId";
                await using var deleteMappingCmd = new SqlCommand(deleteMappingQuery, connection, transaction);
                deleteMappingCmd.Parameters.AddWithValue("@MappingId", mappingId);
                await deleteMappingCmd.ExecuteNonQueryAsync();

                // Logger le nettoyage
                await LogCleanupAsync(recordSetId, mappingId, reason, inactiveDays, subscriberCount);

                // LogCleanupAsync runs on its own connection, outside this transaction, and
                // swallows its own errors, so a failed log entry does not prevent this commit.
                await transaction.CommitAsync();

                _logger.LogInformation("Deleted mapping {MappingId} - Reason: {Reason}", mappingId, reason);
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting mapping {MappingId}", mappingId);
            throw;
        }
    }

    /// <summary>
    /// Writes one cleanup log row stamped with the database's UTC time; these rows become the
    /// Cleanup entries in GetRecentActivityAsync. It opens a separate connection and logs instead
    /// of rethrowing on failure.
    /// </summary>
    public async Task LogCleanupAsync(int recordSetId, int mappingId, string reason, int inactiveDays, int subscriberCount)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                    INSERT INTO DataHubCleanupLog (
                        CleanedAt, RecordSetId, MappingId, Reason,
                        InactiveDays, SubscriberCount
                    ) VALUES (
                        GETUTCDATE(), @RecordSetId, @MappingId, @Reason,
                        @InactiveDays, @SubscriberCount
                    )";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@RecordSetId", recordSetId);
            cmd.Parameters.AddWithValue("@MappingId", mappingId);
            cmd.Parameters.AddWithValue("@Reason", reason);
            cmd.Parameters.AddWithValue("@InactiveDays", inactiveDays);
            cmd.Parameters.AddWithValue("@SubscriberCount", subscriberCount);

            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error logging cleanup for mapping {MappingId}", mappingId);
        }
    }

    #endregion

    #region Monitoring

    /// <summary>
    /// Builds the totals in two queries on one connection: a single row of scalar subqueries for
    /// the counts, then a count of mappings per client server. The result is only returned at the
    /// end, so any error yields null rather than partly filled statistics.
    /// </summary>
    public async Task<DataHubStatistics?> GetStatisticsAsync()
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var stats = new DataHubStatistics
            {
                MappingsByServer = new Dictionary<string, int>(),
                RequestsByHour = new Dictionary<string, int>()
            };

            // Statistiques générales
            const string generalQuery = @"
                    SELECT
                        (SELECT COUNT(DISTINCT ServerId) FROM DataHubApiKeys) AS TotalServers,
                        (SELECT COUNT(DISTINCT ServerId) FROM DataHubApiKeys WHERE IsActive = 1) AS ActiveServers,
                        (SELECT COUNT(*) FROM DataHubMappings) AS TotalMappings,
                        (SELECT COUNT(DISTINCT MappingId) FROM DataHubSubscriptions WHERE IsActive = 1) AS ActiveMappings,
                        (SELECT COUNT(*) FROM DataHubSubscriptions WHERE IsActive = 1) AS TotalSubscriptions,
                        (SELECT SUM(TotalRequests) FROM DataHubApiKeys) AS TotalRequests,
                        (SELECT MAX(LastHeartbeatAt) FROM DataHubSubscriptions) AS LastHeartbeat";

            // ActiveMappings counts distinct mappings with at least one active subscription, while
            // TotalSubscriptions counts the active subscription rows themselves. COUNT always
            // yields a number, so only the SUM and MAX columns can come back NULL.
            await using var cmd = new SqlCommand(generalQuery, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                stats.TotalServers = Convert.ToInt32(reader["TotalServers"]);
                stats.ActiveServers = Convert.ToInt32(reader["ActiveServers"]);
                stats.TotalMappings = Convert.ToInt32(reader["TotalMappings"]);
                stats.ActiveMappings = Convert.ToInt32(reader["ActiveMappings"]);
                stats.TotalSubscriptions = Convert.ToInt32(reader["TotalSubscriptions"]);
                // SUM over an empty key table returns NULL: no requests.
                stats.TotalRequests = reader["TotalRequests"] is DBNull ? 0 : Convert.ToInt64(reader["TotalRequests"]);
                // MAX over an empty subscription table is NULL, which the as-cast turns into a
                // null LastHeartbeat.
                stats.LastHeartbeat = reader["LastHeartbeat"] as DateTime?;
            }

            // Mappings par serveur
            var mappingsByServerQuery = @"
                    SELECT ClientServerId, COUNT(*) AS Count
                    FROM DataHubMappings
                    GROUP BY ClientServerId";

            // GROUP BY gives each ClientServerId one row, so the indexer assignment below sets
            // each key once.
            await using var cmd2 = new SqlCommand(mappingsByServerQuery, connection);
            await using var reader2 = await cmd2.ExecuteReaderAsync();

            while (await reader2.ReadAsync())
            {
                stats.MappingsByServer[reader2["ClientServerId"].ToString()!] = Convert.ToInt32(reader2["Count"]);
            }

            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting statistics");
            return null;
        }
    }

    /// <summary>
    /// One row per API key with its mapping count, active-subscription count and latest heartbeat,
    /// ordered by ServerId. Status comes from the heartbeat age: under one hour is Online, from one
    /// up to 24 hours is Warning, and 24 hours or more, or no heartbeat at all, is Offline.
    /// Example: a heartbeat five hours old gives Warning.
    /// </summary>
    public async Task<List<DataHubServerStatus>> GetServersStatusAsync()
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Joining both mappings and subscriptions multiplies rows per key, so the counts use
            // DISTINCT: 3 mappings and 2 active subscriptions give 6 joined rows but counts of 3
            // and 2.
            const string query = @"
                    SELECT k.ServerId, k.ClientName, k.IsActive, k.CreatedAt,
                           k.TotalRequests, k.LastIpAddress,
                           MAX(s.LastHeartbeatAt) AS LastHeartbeatAt,
                           COUNT(DISTINCT m.Id) AS MappingCount,
                           COUNT(DISTINCT s.Id) AS SubscriptionCount
                    FROM DataHubApiKeys k
                    LEFT JOIN DataHubMappings m ON m.ClientServerId = k.ServerId
                    LEFT JOIN DataHubSubscriptions s ON s.ServerId = k.ServerId AND s.IsActive = 1
                    GROUP BY k.ServerId, k.ClientName, k.IsActive, k.CreatedAt,
                             k.TotalRequests, k.LastIpAddress
                    ORDER BY k.ServerId";

            var result = new List<DataHubServerStatus>();
            await using var cmd = new SqlCommand(query, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Only active subscriptions join, so a server whose subscriptions are all inactive
                // has no heartbeat here and shows as Offline.
                var heartbeat = reader["LastHeartbeatAt"] as DateTime?;
                var statusValue = "Offline";

                if (heartbeat.HasValue)
                {
                    // The age compares the application's UTC clock with a value the database
                    // stamped with GETUTCDATE, so both sides are UTC.
                    var hoursSinceHeartbeat = (DateTime.UtcNow - heartbeat.Value).TotalHours;
                    if (hoursSinceHeartbeat < 1)
                        statusValue = "Online";
                    else if (hoursSinceHeartbeat < 24)
                        statusValue = "Warning";
                }

                // A NULL LastIpAddress arrives as DBNull, whose ToString is an empty string, so
                // the field ends up empty rather than null.
                result.Add(new DataHubServerStatus
                {
                    ServerId = reader["ServerId"].ToString()!,
                    ClientName = reader["ClientName"].ToString()!,
                    IsActive = Convert.ToBoolean(reader["IsActive"]),
                    LastHeartbeatAt = heartbeat,
                    MappingCount = Convert.ToInt32(reader["MappingCount"]),
                    SubscriptionCount = Convert.ToInt32(reader["SubscriptionCount"]),
                    TotalRequests = Convert.ToInt32(reader["TotalRequests"]),
                    CreatedAt = Convert.ToDateTime(reader["CreatedAt"]),
                    Status = statusValue,
                    LastIpAddress = reader["LastIpAddress"]?.ToString() ?? ""
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting servers status");
            return new List<DataHubServerStatus>();
        }
    }

    public async Task<List<DataHubActivity>> GetRecentActivityAsync(int limit = 100)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Cleanup rows carry a NULL ServerId, and the mapping id they name has already been
            // removed from DataHubMappings by DeleteMappingAsync.
            const string query = @"
                    SELECT TOP (@Limit) * FROM (
                        SELECT CreatedAt AS Timestamp, 'Mapping' AS ActivityType,
                               ClientServerId AS ServerId, Id AS MappingId,
                               'New mapping created for RecordSet ' + CAST(ClientRecordSetId AS VARCHAR) AS Description,
                               SourceUrl AS Details
                        FROM DataHubMappings

                        UNION ALL

                        SELECT LastHeartbeatAt AS Timestamp, 'Heartbeat' AS ActivityType,
                               ServerId, MappingId,
                               'Heartbeat received' AS Description,
                               NULL AS Details
                        FROM DataHubSubscriptions
                        WHERE LastHeartbeatAt IS NOT NULL

                        UNION ALL

                        SELECT LastAccessedAt AS Timestamp, 'Access' AS ActivityType,
                               ClientServerId AS ServerId, Id AS MappingId,
                               'Mapping accessed' AS Description,
                               NULL AS Details
                        FROM DataHubMappings
                        WHERE LastAccessedAt IS NOT NULL

                        UNION ALL

                        SELECT CleanedAt AS Timestamp, 'Cleanup' AS ActivityType,
                               NULL AS ServerId, MappingId,
                               'Mapping cleaned: ' + Reason AS Description,
                               'Inactive for ' + CAST(InactiveDays AS VARCHAR) + ' days' AS Details
                        FROM DataHubCleanupLog
                    ) AS AllActivity
                    ORDER BY Timestamp DESC";

            await using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@Limit", limit);

            var result = new List<DataHubActivity>();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // ServerId and Details arrive as DBNull where the query selects NULL, and DBNull's
                // ToString is an empty string, so these properties get an empty string there
                // rather than null. MappingId uses an as-cast to int?, which yields a value for
                // the int columns selected here.
                result.Add(new DataHubActivity
                {
                    Timestamp = Convert.ToDateTime(reader["Timestamp"]),
                    ActivityType = reader["ActivityType"].ToString()!,
                    ServerId = reader["ServerId"]?.ToString(),
                    MappingId = reader["MappingId"] as int?,
                    Description = reader["Description"].ToString()!,
                    Details = reader["Details"]?.ToString()
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recent activity");
            return new List<DataHubActivity>();
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Maps the current row by column name, so every query using it must select Id, ClientServerId,
    /// ClientRecordSetId, ServerRecordSetId, SourceUrl, SourceHash, CreatedAt, LastAccessedAt,
    /// AccessCount and CreatedByServerId; a missing column throws. Only LastAccessedAt may be NULL:
    /// a NULL in an integer column or CreatedAt makes Convert throw, while a NULL text column
    /// becomes an empty string.
    /// </summary>
    private DataHubMappingDto ReadMappingFromReader(SqlDataReader reader)
    {
        return new DataHubMappingDto
        {
            Id = Convert.ToInt32(reader["Id"]),
            ClientServerId = reader["ClientServerId"].ToString()!,
            ClientRecordSetId = Convert.ToInt32(reader["ClientRecordSetId"]),
            ServerRecordSetId = Convert.ToInt32(reader["ServerRecordSetId"]),
            SourceUrl = reader["SourceUrl"].ToString()!,
            SourceHash = reader["SourceHash"].ToString()!,
            CreatedAt = Convert.ToDateTime(reader["CreatedAt"]),
            LastAccessedAt = reader["LastAccessedAt"] as DateTime?,
            AccessCount = Convert.ToInt32(reader["AccessCount"]),
            CreatedByServerId = reader["CreatedByServerId"].ToString()!
        };
    }

    /// <summary>
    /// Normalise une URL pour garantir un hash cohérent
    /// </summary>
    private static string NormalizeUrl(string url)
    {
        // Null, empty or whitespace-only input is returned unchanged, without trimming.
        if (string.IsNullOrWhiteSpace(url))
            return url;

        // 1. Trim des espaces
        url = url.Trim();

        // 2. Convertir en minuscules (les URLs sont case-insensitive en partie)
        url = url.ToLowerInvariant();

        // 3. Supprimer les trailing slashes
        if (url.EndsWith("/"))
        {
            // Vérifier que c'est vraiment un trailing slash et pas la racine
            try
            {
                // Only absolute URLs parse; for them a path of just a slash is the site root and
                // keeps it. Any other run of trailing slashes is removed entirely, so a path
                // ending in two slashes loses both. A relative string makes the Uri constructor
                // throw, and the catch then strips trailing slashes unconditionally. The whole
                // string, path and query included, was lowercased above, so URLs differing only in
                // path case normalize alike.
                var uri = new Uri(url);
                if (uri.AbsolutePath != "/")
                {
                    url = url.TrimEnd('/');
                }
            }
            catch
            {
                // Si ce n'est pas une URL valide, juste trimmer
                url = url.TrimEnd('/');
            }
        }

        return url;
    }

    /// <summary>
    /// Produces the 64-character lowercase hex SHA-256 of the normalized URL's UTF-8 bytes, so URLs
    /// differing only in surrounding spaces, letter case or trailing slashes hash the same.
    /// BitConverter writes dash-separated uppercase pairs, hence the Replace and ToLowerInvariant.
    /// A null URL passes through NormalizeUrl unchanged and makes GetBytes throw
    /// ArgumentNullException.
    /// </summary>
    public static string GenerateSourceHash(string sourceUrl)
    {
        // Normaliser l'URL AVANT de hasher pour garantir la cohérence
        var normalizedUrl = NormalizeUrl(sourceUrl);

        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(normalizedUrl);
        var hash = sha256.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    #endregion
}
