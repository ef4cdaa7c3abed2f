/*
 * Stores and reads DataHub API key rows in the DataHubApiKeys SQL Server table, one row per
 * ServerId, with a new connection opened and disposed inside each call. The only shared state is
 * the connection string and logger set in the constructor; nothing is cached between calls.
 * Creation checks for an existing ServerId before inserting and returns the new identity, while
 * the update, regenerate, toggle, delete and expiration methods report whether any row matched the
 * ServerId. The two validation methods look up an active row by key hash and stamp LastUsedAt on
 * success. They log errors and return an invalid result, whereas the other data methods log and
 * rethrow.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Databases.DataHub.Implementations;

/// <summary>
/// Implementation du repository pour la gestion des API Keys du DataHub
/// </summary>
public class DataHubApiKeyRepository : IDataHubApiKeyRepository
{
    /// <summary>
    /// Read once in the constructor; each method builds its own SqlConnection from it, so no
    /// connection is held between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DataHubApiKeyRepository> _logger;

    public DataHubApiKeyRepository(
        ITVToolsConfiguration tvToolsConfiguration,
        ILogger<DataHubApiKeyRepository> logger)
    {
        // A null connection string fails construction with ArgumentNullException, so every method
        // can rely on a non-null value.
        _connectionString = tvToolsConfiguration.ConnectionString
            ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _logger = logger;

        // Only the string's length is written to the log, not its content.
        _logger.LogDebug("[DataHubApiKeyRepository] Initialized with ConnectionString length: {Length}",
            _connectionString?.Length ?? 0);
    }

    /// <summary>
    /// Recupere toutes les API Keys existantes
    /// </summary>
    public async Task<List<DataHubApiKeyInfo>> GetAllApiKeysAsync()
    {
        // Created before the try block so that an empty table yields an empty list rather than
        // null.
        var apiKeys = new List<DataHubApiKeyInfo>();

        try
        {
            _logger.LogDebug("[DataHubApiKeyRepository] GetAllApiKeysAsync - Starting query");

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Rows come back newest first by CreatedAt; because RegenerateApiKeyAsync resets
            // CreatedAt, a regenerated key moves to the top of this list.
            var query = @"
                        SELECT Id, ServerId, ClientName, ApiKeyPrefix, ApiKeyHash,
                               AccessLevel, IsActive, CreatedAt, LastUsedAt,
                               TotalRequests, LastIpAddress, ExpiresAt,
                               RateLimitPerMinute, MaxRecordSets
                        FROM DataHubApiKeys
                        ORDER BY CreatedAt DESC";

            using var command = new SqlCommand(query, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Columns guarded by IsDBNull map to null. Id, ServerId, IsActive, CreatedAt and
                // TotalRequests are read directly, so a NULL in any of them throws from the
                // reader, reaches the catch below and is rethrown.
                apiKeys.Add(new DataHubApiKeyInfo
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    ServerId = reader.GetString(reader.GetOrdinal("ServerId")),
                    ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? null : reader.GetString(reader.GetOrdinal("ClientName")),
                    ApiKeyPrefix = reader.IsDBNull(reader.GetOrdinal("ApiKeyPrefix")) ? null : reader.GetString(reader.GetOrdinal("ApiKeyPrefix")),
                    AccessLevel = reader.IsDBNull(reader.GetOrdinal("AccessLevel")) ? null : reader.GetString(reader.GetOrdinal("AccessLevel")),
                    IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive")),
                    CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
                    LastUsedAt = reader.IsDBNull(reader.GetOrdinal("LastUsedAt")) ? null : reader.GetDateTime(reader.GetOrdinal("LastUsedAt")),
                    TotalRequests = reader.GetInt32(reader.GetOrdinal("TotalRequests")),
                    LastIpAddress = reader.IsDBNull(reader.GetOrdinal("LastIpAddress")) ? null : reader.GetString(reader.GetOrdinal("LastIpAddress")),
                    ExpiresAt = reader.IsDBNull(reader.GetOrdinal("ExpiresAt")) ? null : reader.GetDateTime(reader.GetOrdinal("ExpiresAt")),
                    RateLimitPerMinute = reader.IsDBNull(reader.GetOrdinal("RateLimitPerMinute")) ? null : reader.GetInt32(reader.GetOrdinal("RateLimitPerMinute")),
                    MaxRecordSets = reader.IsDBNull(reader.GetOrdinal("MaxRecordSets")) ? null : reader.GetInt32(reader.GetOrdinal("MaxRecordSets"))
                });
            }

            _logger.LogInformation("[DataHubApiKeyRepository] GetAllApiKeysAsync - Retrieved {Count} API keys",
                apiKeys.Count);
        }
        catch (Exception ex)
        {
            // A bare throw keeps the original exception and stack trace for the caller after
            // logging.
            _logger.LogError(ex, "[DataHubApiKeyRepository] Error getting all API keys");
            throw;
        }

        return apiKeys;
    }

    /// <summary>
    /// Recupere une API Key par son Server ID
    /// </summary>
    public async Task<DataHubApiKeyInfo?> GetApiKeyByServerIdAsync(string serverId)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                        SELECT Id, ServerId, ClientName, ApiKeyPrefix, ApiKeyHash,
                               AccessLevel, IsActive, CreatedAt, LastUsedAt,
                               TotalRequests, LastIpAddress, ExpiresAt,
                               RateLimitPerMinute, MaxRecordSets
                        FROM DataHubApiKeys
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read and no ORDER BY is given; CreateApiKeyAsync refuses a
            // second row for the same ServerId, so normally there is at most one.
            if (await reader.ReadAsync())
            {
                // Same column mapping and null handling as in GetAllApiKeysAsync.
                return new DataHubApiKeyInfo
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    ServerId = reader.GetString(reader.GetOrdinal("ServerId")),
                    ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? null : reader.GetString(reader.GetOrdinal("ClientName")),
                    ApiKeyPrefix = reader.IsDBNull(reader.GetOrdinal("ApiKeyPrefix")) ? null : reader.GetString(reader.GetOrdinal("ApiKeyPrefix")),
                    AccessLevel = reader.IsDBNull(reader.GetOrdinal("AccessLevel")) ? null : reader.GetString(reader.GetOrdinal("AccessLevel")),
                    IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive")),
                    CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
                    LastUsedAt = reader.IsDBNull(reader.GetOrdinal("LastUsedAt")) ? null : reader.GetDateTime(reader.GetOrdinal("LastUsedAt")),
                    TotalRequests = reader.GetInt32(reader.GetOrdinal("TotalRequests")),
                    LastIpAddress = reader.IsDBNull(reader.GetOrdinal("LastIpAddress")) ? null : reader.GetString(reader.GetOrdinal("LastIpAddress")),
                    ExpiresAt = reader.IsDBNull(reader.GetOrdinal("ExpiresAt")) ? null : reader.GetDateTime(reader.GetOrdinal("ExpiresAt")),
                    RateLimitPerMinute = reader.IsDBNull(reader.GetOrdinal("RateLimitPerMinute")) ? null : reader.GetInt32(reader.GetOrdinal("RateLimitPerMinute")),
                    MaxRecordSets = reader.IsDBNull(reader.GetOrdinal("MaxRecordSets")) ? null : reader.GetInt32(reader.GetOrdinal("MaxRecordSets"))
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting API key for ServerId: {ServerId}", serverId);
            throw;
        }

        // Reached only when no row has this ServerId, so callers get null instead of an exception.
        return null;
    }

    /// <summary>
    /// Crée une nouvelle API Key
    /// </summary>
    public async Task<int> CreateApiKeyAsync(string serverId, string? clientName, string apiKeyHash, string apiKeyPrefix, string accessLevel = "Basic")
    {
        try
        {
            // The prefix is logged but the hash is not.
            _logger.LogInformation("[DataHubApiKeyRepository] CreateApiKeyAsync - ServerId={ServerId}, ClientName={ClientName}, AccessLevel={AccessLevel}, Prefix={Prefix}",
                serverId, clientName, accessLevel, apiKeyPrefix);

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            _logger.LogDebug("[DataHubApiKeyRepository] Connection opened successfully");

            // Vérifier si le ServerId existe déjà
            var checkQuery = "SELECT COUNT(*) FROM DataHubApiKeys WHERE ServerId = @ServerId";
            // A ServerId that already has a row is rejected here with InvalidOperationException
            // before any insert; the catch below logs that exception and rethrows it.
            using (var checkCommand = new SqlCommand(checkQuery, connection))
            {
                checkCommand.Parameters.AddWithValue("@ServerId", serverId);
                // SQL Server returns COUNT(*) as an int, which is why a direct cast is used
                // instead of Convert.
                var count = (int)await checkCommand.ExecuteScalarAsync()!;
                _logger.LogDebug("[DataHubApiKeyRepository] Existing keys for ServerId {ServerId}: {Count}", serverId, count);

                if (count > 0)
                {
                    _logger.LogWarning("[DataHubApiKeyRepository] API Key already exists for ServerId: {ServerId}", serverId);
                    throw new InvalidOperationException($"Une API Key existe déjà pour le ServerId: {serverId}");
                }
            }

            // Insérer la nouvelle API Key
            var query = @"
                        INSERT INTO DataHubApiKeys (ServerId, ClientName, ApiKeyHash, ApiKeyPrefix, AccessLevel, IsActive, CreatedAt, TotalRequests)
                        VALUES (@ServerId, @ClientName, @ApiKeyHash, @ApiKeyPrefix, @AccessLevel, 1, GETUTCDATE(), 0);
                        SELECT CAST(SCOPE_IDENTITY() as int)";

            // The batch inserts the row with IsActive 1, CreatedAt set to the server's UTC time
            // and TotalRequests 0, leaving ExpiresAt, LastUsedAt and the limit columns to their
            // defaults. SCOPE_IDENTITY then returns the identity made by this insert as the scalar
            // result.
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);
            // A null clientName is sent as DBNull so the column is stored as NULL; the prefix gets
            // the same treatment.
            command.Parameters.AddWithValue("@ClientName", clientName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ApiKeyHash", apiKeyHash);
            command.Parameters.AddWithValue("@ApiKeyPrefix", apiKeyPrefix ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@AccessLevel", accessLevel);

            _logger.LogDebug("[DataHubApiKeyRepository] Executing INSERT query");

            // The scalar from SCOPE_IDENTITY is converted and returned; for example, if the new
            // row receives identity 42, the method returns 42.
            var id = Convert.ToInt32(await command.ExecuteScalarAsync());

            _logger.LogInformation("[DataHubApiKeyRepository] API key created successfully with ID={Id} for ServerId={ServerId}", id, serverId);

            return id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHubApiKeyRepository] Error creating API key for ServerId: {ServerId}", serverId);
            throw;
        }
    }

    /// <summary>
    /// Met à jour une API Key existante
    /// </summary>
    public async Task<bool> UpdateApiKeyAsync(string serverId, string? clientName, string? accessLevel)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Both columns are always overwritten. Passing null for either one clears it to NULL
            // instead of keeping the current value.
            var query = @"
                        UPDATE DataHubApiKeys
                        SET ClientName = @ClientName,
                            AccessLevel = @AccessLevel
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);
            command.Parameters.AddWithValue("@ClientName", clientName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@AccessLevel", accessLevel ?? (object)DBNull.Value);

            // True when at least one row matched; an unknown ServerId returns false without an
            // exception.
            return await command.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating API key for ServerId: {ServerId}", serverId);
            throw;
        }
    }

    /// <summary>
    /// Régénère une API Key (nouvelle clé pour le même ServerId)
    /// </summary>
    public async Task<bool> RegenerateApiKeyAsync(string serverId, string newApiKeyHash, string newApiKeyPrefix)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Only the hash, prefix, CreatedAt and LastUsedAt change. IsActive, ExpiresAt and
            // TotalRequests keep their values, so a disabled or expiring key stays disabled or
            // expiring after regeneration.
            var query = @"
                        UPDATE DataHubApiKeys
                        SET ApiKeyHash = @NewApiKeyHash,
                            ApiKeyPrefix = @NewApiKeyPrefix,
                            CreatedAt = GETUTCDATE(),
                            LastUsedAt = NULL
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);
            command.Parameters.AddWithValue("@NewApiKeyHash", newApiKeyHash);
            command.Parameters.AddWithValue("@NewApiKeyPrefix", newApiKeyPrefix);

            // False means no row had this ServerId, so nothing was regenerated.
            return await command.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error regenerating API key for ServerId: {ServerId}", serverId);
            throw;
        }
    }

    /// <summary>
    /// Active ou désactive une API Key
    /// </summary>
    public async Task<bool> ToggleApiKeyStatusAsync(string serverId, bool isActive)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Sets an explicit value instead of flipping the flag. Calling twice with true leaves
            // the key active, and both calls return true because the row still matches.
            var query = @"
                        UPDATE DataHubApiKeys
                        SET IsActive = @IsActive
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);
            command.Parameters.AddWithValue("@IsActive", isActive);

            return await command.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling API key status for ServerId: {ServerId}", serverId);
            throw;
        }
    }

    /// <summary>
    /// Supprime une API Key
    /// </summary>
    public async Task<bool> DeleteApiKeyAsync(string serverId)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                        DELETE FROM DataHubApiKeys
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);

            // Removes every row with this ServerId and returns true if any was deleted.
            return await command.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting API key for ServerId: {ServerId}", serverId);
            throw;
        }
    }

    /// <summary>
    /// Valide une API Key hashée et retourne le ServerId associé
    /// </summary>
    public async Task<(bool IsValid, string? ServerId)> ValidateApiKeyAsync(string apiKeyHash)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Filtering on IsActive = 1 makes a disabled key indistinguishable from an unknown
            // hash, since both end in (false, null). This method does not look at ExpiresAt;
            // ValidateApiKeyWithExpirationAsync does.
            var query = @"
                        SELECT ServerId
                        FROM DataHubApiKeys
                        WHERE ApiKeyHash = @ApiKeyHash AND IsActive = 1";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ApiKeyHash", apiKeyHash);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var serverId = reader.GetString(reader.GetOrdinal("ServerId"));
                // The reader has to be closed before the update runs on the same connection,
                // because SqlClient without MARS allows only one open reader per connection.
                await reader.CloseAsync();

                // Mettre à jour LastUsedAt
                var updateQuery = @"
                            UPDATE DataHubApiKeys
                            SET LastUsedAt = GETUTCDATE()
                            WHERE ServerId = @ServerId";

                using var updateCommand = new SqlCommand(updateQuery, connection);
                updateCommand.Parameters.AddWithValue("@ServerId", serverId);
                // LastUsedAt is stamped by ServerId, which is taken from the row the hash matched.
                await updateCommand.ExecuteNonQueryAsync();

                return (true, serverId);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and returned as (false, null), so the caller sees a database
            // failure the same way as an invalid key.
            _logger.LogError(ex, "Error validating API key");
            return (false, null);
        }

        return (false, null);
    }

    /// <summary>
    /// Valide une API Key hashée et retourne le ServerId associé ainsi que la date d'expiration
    /// </summary>
    public async Task<(bool IsValid, string? ServerId, DateTime? ExpiresAt)> ValidateApiKeyWithExpirationAsync(string apiKeyHash)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                        SELECT ServerId, ExpiresAt
                        FROM DataHubApiKeys
                        WHERE ApiKeyHash = @ApiKeyHash AND IsActive = 1";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ApiKeyHash", apiKeyHash);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var serverId = reader.GetString(reader.GetOrdinal("ServerId"));
                // A NULL ExpiresAt means the key has no expiry and passes the check below.
                DateTime? expiresAt = reader.IsDBNull(reader.GetOrdinal("ExpiresAt"))
                    ? null
                    : reader.GetDateTime(reader.GetOrdinal("ExpiresAt"));

                // Vérifier si la clé a expiré
                if (expiresAt.HasValue && expiresAt.Value < DateTime.UtcNow)
                {
                    // ExpiresAt is compared with DateTime.UtcNow, so stored values are read as
                    // UTC. A key that expired one minute ago returns false together with its
                    // ServerId and ExpiresAt, and its LastUsedAt is not stamped.
                    _logger.LogWarning(
                        "[DataHubApiKeyRepository] API key for ServerId {ServerId} is expired (ExpiresAt: {ExpiresAt})",
                        serverId, expiresAt.Value);
                    return (false, serverId, expiresAt); // Retourner false mais avec le ServerId pour logging
                }

                // Mettre à jour LastUsedAt
                var updateQuery = @"
                            UPDATE DataHubApiKeys
                            SET LastUsedAt = GETUTCDATE()
                            WHERE ServerId = @ServerId";

                // A second connection is used because the reader on the first connection is still
                // open at this point, and a second command on that connection would fail without
                // MARS.
                using (var updateConnection = new SqlConnection(_connectionString))
                {
                    await updateConnection.OpenAsync();
                    using (var updateCommand = new SqlCommand(updateQuery, updateConnection))
                    {
                        updateCommand.Parameters.AddWithValue("@ServerId", serverId);
                        await updateCommand.ExecuteNonQueryAsync();
                    }
                }

                // On success ExpiresAt may still be null, meaning the key never expires.
                return (true, serverId, expiresAt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHubApiKeyRepository] Error validating API key with expiration");
            // As in ValidateApiKeyAsync, errors become an invalid result with both values null
            // instead of being rethrown.
            return (false, null, null);
        }

        return (false, null, null);
    }

    /// <summary>
    /// Met a jour la date d'expiration d'une API Key
    /// </summary>
    public async Task<bool> UpdateApiKeyExpirationAsync(string serverId, DateTime? expiresAt)
    {
        try
        {
            // The log shows only the date part of ExpiresAt or the text NULL; the full value,
            // including the time, is stored.
            _logger.LogInformation("[DataHubApiKeyRepository] UpdateApiKeyExpirationAsync - ServerId={ServerId}, ExpiresAt={ExpiresAt}",
                serverId, expiresAt?.ToString("yyyy-MM-dd") ?? "NULL");

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                        UPDATE DataHubApiKeys
                        SET ExpiresAt = @ExpiresAt
                        WHERE ServerId = @ServerId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ServerId", serverId);
            // A null expiresAt writes NULL, which removes the expiry, so
            // ValidateApiKeyWithExpirationAsync then treats the key as never expiring.
            command.Parameters.AddWithValue("@ExpiresAt", expiresAt.HasValue ? expiresAt.Value : DBNull.Value);

            var rowsAffected = await command.ExecuteNonQueryAsync();

            if (rowsAffected > 0)
            {
                _logger.LogInformation("[DataHubApiKeyRepository] ExpiresAt updated successfully for ServerId={ServerId}", serverId);
            }
            else
            {
                _logger.LogWarning("[DataHubApiKeyRepository] No rows affected when updating ExpiresAt for ServerId={ServerId}", serverId);
            }

            // False with a warning already logged means no row had this ServerId.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHubApiKeyRepository] Error updating expiration date for ServerId: {ServerId}", serverId);
            throw;
        }
    }
}
