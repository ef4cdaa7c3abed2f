/*
 * Stores the external federated lookup servers in a SQL Server table and records the outcome of
 * each lookup against them. Every public operation first awaits InitializeAsync, which creates the
 * table and its indexes on first use and then sets an instance flag so later calls skip the check.
 * Each operation opens its own SqlConnection, runs one parameterized statement and disposes the
 * connection when the method exits. ReadServer turns rows into OAuthFederatedServer objects and
 * relies on the column order shared by all three SELECT statements. Failures are handled unevenly:
 * initialization and AddServerAsync log and rethrow, reads return null or the list built so far,
 * other writes return false, and UpdateLookupStatsAsync only logs.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Databases.Authentication.Implementations
{
    /// <summary>
    /// Repository for OAuth Federated Server management.
    /// Handles CRUD operations and lookup statistics for external lookup servers.
    /// </summary>
    public class OAuthFederatedServerRepository : IOAuthFederatedServerRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<OAuthFederatedServerRepository> _logger;
        /// <summary>
        /// Set only after the existence check (and any creation) succeeds, so a failed
        /// initialization is tried again on the next call; it belongs to this instance, so each new
        /// repository instance checks the schema once more.
        /// </summary>
        private bool _initialized;

        public OAuthFederatedServerRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<OAuthFederatedServerRepository> logger)
        {
            // A null connection string fails at construction rather than on the first query; the
            // reported parameter name comes out as "ConnectionString".
            _connectionString = tvToolsConfiguration.ConnectionString
                ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Because every public method calls this outside its own try block, a failure here reaches
        /// the caller as an exception, even from methods that otherwise turn errors into null,
        /// false or an empty list.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_initialized)
                return;

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Check if table exists
                var checkTableSql = @"
                    SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_NAME = 'OAuthFederatedServers'";

                using var checkCmd = new SqlCommand(checkTableSql, connection);
                // COUNT(*) comes back as an int boxed as object, so Convert.ToInt32 is enough; the
                // query matches by table name alone, so a table of that name in any schema counts
                // as existing.
                var exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0;

                if (!exists)
                {
                    _logger.LogInformation("[OAuthFederatedServerRepository] Creating OAuthFederatedServers table");

                    // The unique index on ServerId makes the database reject a second row with the
                    // same ServerId, and the (IsActive, DisplayOrder) index matches the filter and
                    // sort used by GetAllServersAsync. Counters default to 0 and
                    // LastSuccessfulLookup and LastError start as NULL, which is what ReadServer
                    // expects.
                    var createSql = @"
                        CREATE TABLE OAuthFederatedServers (
                            Id INT IDENTITY(1,1) PRIMARY KEY,
                            ServerId NVARCHAR(50) NOT NULL,
                            WorkspaceName NVARCHAR(200) NOT NULL,
                            WorkspaceIcon NVARCHAR(100) NULL,
                            ServerUrl NVARCHAR(500) NOT NULL,
                            LookupApiKey NVARCHAR(200) NOT NULL,
                            IsActive BIT NOT NULL DEFAULT 1,
                            TimeoutMs INT NOT NULL DEFAULT 5000,
                            DisplayOrder INT NOT NULL DEFAULT 100,
                            CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(),
                            LastSuccessfulLookup DATETIME NULL,
                            LastError NVARCHAR(500) NULL,
                            SuccessCount INT NOT NULL DEFAULT 0,
                            FailureCount INT NOT NULL DEFAULT 0
                        );

                        CREATE UNIQUE INDEX IX_OAuthFederatedServers_ServerId
                            ON OAuthFederatedServers(ServerId);

                        CREATE INDEX IX_OAuthFederatedServers_IsActive
                            ON OAuthFederatedServers(IsActive, DisplayOrder);";

                    using var createCmd = new SqlCommand(createSql, connection);
                    await createCmd.ExecuteNonQueryAsync();

                    _logger.LogInformation("[OAuthFederatedServerRepository] Table created successfully");
                }

                _initialized = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error initializing table");
                // Rethrown after logging so callers never work against a table that may not exist.
                throw;
            }
        }

        /// <summary>
        /// With the default activeOnly = true, disabled servers are left out; pass false to get
        /// every row, for example on an admin listing.
        /// </summary>
        public async Task<List<OAuthFederatedServer>> GetAllServersAsync(bool activeOnly = true)
        {
            await InitializeAsync();

            var sql = @"
                SELECT Id, ServerId, WorkspaceName, WorkspaceIcon, ServerUrl, LookupApiKey,
                       IsActive, TimeoutMs, DisplayOrder, CreatedAt, LastSuccessfulLookup,
                       LastError, SuccessCount, FailureCount
                FROM OAuthFederatedServers";

            if (activeOnly)
            {
                sql += " WHERE IsActive = 1";
            }

            // Sorts by DisplayOrder first and breaks ties by name: two servers both at the default
            // 100, named "Beta" and "Alpha", come back as Alpha then Beta, and both follow any
            // server with DisplayOrder 10.
            sql += " ORDER BY DisplayOrder, WorkspaceName";

            var servers = new List<OAuthFederatedServer>();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(sql, connection);
                using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // ReadServer reads by ordinal, so the SELECT column list above must keep the
                    // same order it expects.
                    servers.Add(ReadServer(reader));
                }

                _logger.LogDebug(
                    "[OAuthFederatedServerRepository] Retrieved {Count} federated servers",
                    servers.Count);

                return servers;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error getting servers");
                // On a query or connection error the caller gets the list as built so far, which
                // is empty if the failure came before the first row, with no exception, so an
                // outage looks like an empty or short list.
                return servers;
            }
        }

        /// <summary>
        /// Returns null both when no row has this Id and when the query fails, so a caller cannot
        /// tell a missing server from a database error.
        /// </summary>
        public async Task<OAuthFederatedServer?> GetServerByIdAsync(int id)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = @"
                SELECT Id, ServerId, WorkspaceName, WorkspaceIcon, ServerUrl, LookupApiKey,
                       IsActive, TimeoutMs, DisplayOrder, CreatedAt, LastSuccessfulLookup,
                       LastError, SuccessCount, FailureCount
                FROM OAuthFederatedServers
                WHERE Id = @Id";

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return ReadServer(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error getting server by ID {Id}", id);
                return null;
            }
        }

        /// <summary>
        /// Looks a row up by its ServerId string rather than the numeric identity; the unique index
        /// allows at most one match, and as with the Id lookup, null means either not found or a
        /// logged error.
        /// </summary>
        public async Task<OAuthFederatedServer?> GetServerByServerIdAsync(string serverId)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = @"
                SELECT Id, ServerId, WorkspaceName, WorkspaceIcon, ServerUrl, LookupApiKey,
                       IsActive, TimeoutMs, DisplayOrder, CreatedAt, LastSuccessfulLookup,
                       LastError, SuccessCount, FailureCount
                FROM OAuthFederatedServers
                WHERE ServerId = @ServerId";

                using var cmd = new SqlCommand(sql, connection);
                // The parameter length of 50 matches the ServerId column size in the table
                // definition.
                cmd.Parameters.Add("@ServerId", System.Data.SqlDbType.NVarChar, 50).Value = serverId;

                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return ReadServer(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error getting server by ServerId {ServerId}", serverId);
                return null;
            }
        }

        /// <summary>
        /// The Id on the incoming object is ignored; the database assigns it and the new value is
        /// returned. CreatedAt is stamped with GETUTCDATE() on the server, and the counters and
        /// last-lookup columns take their table defaults.
        /// </summary>
        public async Task<int> AddServerAsync(OAuthFederatedServer server)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = @"
                INSERT INTO OAuthFederatedServers
                    (ServerId, WorkspaceName, WorkspaceIcon, ServerUrl, LookupApiKey,
                     IsActive, TimeoutMs, DisplayOrder, CreatedAt)
                VALUES
                    (@ServerId, @WorkspaceName, @WorkspaceIcon, @ServerUrl, @LookupApiKey,
                     @IsActive, @TimeoutMs, @DisplayOrder, GETUTCDATE());
                SELECT SCOPE_IDENTITY();";

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@ServerId", System.Data.SqlDbType.NVarChar, 50).Value = server.ServerId;
                cmd.Parameters.Add("@WorkspaceName", System.Data.SqlDbType.NVarChar, 200).Value = server.WorkspaceName;
                // A null icon has to be sent as DBNull.Value to store SQL NULL; the cast to object
                // lets the ?? operator mix the string and DBNull types.
                cmd.Parameters.Add("@WorkspaceIcon", System.Data.SqlDbType.NVarChar, 100).Value =
                    (object?)server.WorkspaceIcon ?? DBNull.Value;
                cmd.Parameters.Add("@ServerUrl", System.Data.SqlDbType.NVarChar, 500).Value = server.ServerUrl;
                cmd.Parameters.Add("@LookupApiKey", System.Data.SqlDbType.NVarChar, 200).Value = server.LookupApiKey;
                cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = server.IsActive;
                cmd.Parameters.Add("@TimeoutMs", System.Data.SqlDbType.Int).Value = server.TimeoutMs;
                cmd.Parameters.Add("@DisplayOrder", System.Data.SqlDbType.Int).Value = server.DisplayOrder;

                // SCOPE_IDENTITY() returns the identity created by the INSERT in this same batch,
                // typed as numeric, which Convert.ToInt32 narrows to the int Id.
                var result = await cmd.ExecuteScalarAsync();
                var newId = Convert.ToInt32(result);

                _logger.LogInformation(
                    "[OAuthFederatedServerRepository] Added server {ServerId} with ID {Id}",
                    server.ServerId, newId);

                return newId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error adding server {ServerId}", server.ServerId);
                // Unlike the other writes this rethrows, so a duplicate ServerId rejected by the
                // unique index reaches the caller as an exception.
                throw;
            }
        }

        /// <summary>
        /// Rewrites every editable column, including ServerId, for the row matching server.Id;
        /// CreatedAt and the lookup statistics are left untouched so editing a server keeps its
        /// history.
        /// </summary>
        public async Task<bool> UpdateServerAsync(OAuthFederatedServer server)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = @"
                UPDATE OAuthFederatedServers SET
                    ServerId = @ServerId,
                    WorkspaceName = @WorkspaceName,
                    WorkspaceIcon = @WorkspaceIcon,
                    ServerUrl = @ServerUrl,
                    LookupApiKey = @LookupApiKey,
                    IsActive = @IsActive,
                    TimeoutMs = @TimeoutMs,
                    DisplayOrder = @DisplayOrder
                WHERE Id = @Id";

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = server.Id;
                cmd.Parameters.Add("@ServerId", System.Data.SqlDbType.NVarChar, 50).Value = server.ServerId;
                cmd.Parameters.Add("@WorkspaceName", System.Data.SqlDbType.NVarChar, 200).Value = server.WorkspaceName;
                cmd.Parameters.Add("@WorkspaceIcon", System.Data.SqlDbType.NVarChar, 100).Value =
                    (object?)server.WorkspaceIcon ?? DBNull.Value;
                cmd.Parameters.Add("@ServerUrl", System.Data.SqlDbType.NVarChar, 500).Value = server.ServerUrl;
                cmd.Parameters.Add("@LookupApiKey", System.Data.SqlDbType.NVarChar, 200).Value = server.LookupApiKey;
                cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = server.IsActive;
                cmd.Parameters.Add("@TimeoutMs", System.Data.SqlDbType.Int).Value = server.TimeoutMs;
                cmd.Parameters.Add("@DisplayOrder", System.Data.SqlDbType.Int).Value = server.DisplayOrder;

                var rowsAffected = await cmd.ExecuteNonQueryAsync();

                // Logged whether or not a row matched; the return value below is what tells an
                // unknown Id apart.
                _logger.LogInformation("[OAuthFederatedServerRepository] Updated server {ServerId}", server.ServerId);

                // False when no row has this Id, and also from the catch block on any error, such
                // as a ServerId that collides with another row.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error updating server {Id}", server.Id);
                return false;
            }
        }

        public async Task<bool> DeleteServerAsync(int id)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = "DELETE FROM OAuthFederatedServers WHERE Id = @Id";

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                var rowsAffected = await cmd.ExecuteNonQueryAsync();

                _logger.LogInformation("[OAuthFederatedServerRepository] Deleted server ID {Id}", id);

                // Returns false for an Id that does not exist as well as for a failed delete; the
                // information log above is written in both the matched and unmatched cases when no
                // error occurs.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error deleting server {Id}", id);
                return false;
            }
        }

        /// <summary>
        /// Changes only IsActive, so a disabled server keeps its settings and counters and
        /// reappears in the default GetAllServersAsync listing once re-enabled.
        /// </summary>
        public async Task<bool> ToggleServerActiveAsync(int id, bool isActive)
        {
            await InitializeAsync();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = "UPDATE OAuthFederatedServers SET IsActive = @IsActive WHERE Id = @Id";

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;
                cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = isActive;

                var rowsAffected = await cmd.ExecuteNonQueryAsync();

                _logger.LogInformation(
                    "[OAuthFederatedServerRepository] Toggled server {Id} active={IsActive}",
                    id, isActive);

                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error toggling server {Id}", id);
                return false;
            }
        }

        /// <summary>
        /// Records one lookup outcome for a server. Success stamps the UTC time, clears LastError
        /// and adds one to SuccessCount, for example 4 becoming 5; failure stores the message and
        /// adds one to FailureCount while leaving LastSuccessfulLookup as it was.
        /// </summary>
        public async Task UpdateLookupStatsAsync(int id, bool success, string? errorMessage = null)
        {
            await InitializeAsync();

            // The increments happen inside the UPDATE itself rather than by reading the count into
            // C# and writing it back.
            var sql = success
                ? @"
                    UPDATE OAuthFederatedServers SET
                        LastSuccessfulLookup = GETUTCDATE(),
                        LastError = NULL,
                        SuccessCount = SuccessCount + 1
                    WHERE Id = @Id"
                : @"
                    UPDATE OAuthFederatedServers SET
                        LastError = @LastError,
                        FailureCount = FailureCount + 1
                    WHERE Id = @Id";

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                // Only the failure statement contains @LastError, so the parameter is added just
                // on that branch; a null message is stored as SQL NULL.
                if (!success)
                {
                    cmd.Parameters.Add("@LastError", System.Data.SqlDbType.NVarChar, 500).Value =
                        (object?)errorMessage ?? DBNull.Value;
                }

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure to record statistics does not
                // fail the lookup that called this; an unknown Id changes no row and is not
                // reported.
                _logger.LogError(ex, "[OAuthFederatedServerRepository] Error updating stats for server {Id}", id);
            }
        }

        /// <summary>
        /// Expects the fourteen columns in the order of the SELECT statements above; only
        /// WorkspaceIcon, LastSuccessfulLookup and LastError are checked with IsDBNull because they
        /// are the only nullable columns in the table, and the rest would throw if NULL were ever
        /// read.
        /// </summary>
        private static OAuthFederatedServer ReadServer(SqlDataReader reader)
        {
            return new OAuthFederatedServer
            {
                Id = reader.GetInt32(0),
                ServerId = reader.GetString(1),
                WorkspaceName = reader.GetString(2),
                WorkspaceIcon = reader.IsDBNull(3) ? null : reader.GetString(3),
                ServerUrl = reader.GetString(4),
                LookupApiKey = reader.GetString(5),
                IsActive = reader.GetBoolean(6),
                TimeoutMs = reader.GetInt32(7),
                DisplayOrder = reader.GetInt32(8),
                CreatedAt = reader.GetDateTime(9),
                LastSuccessfulLookup = reader.IsDBNull(10) ? null : reader.GetDateTime(10),
                LastError = reader.IsDBNull(11) ? null : reader.GetString(11),
                SuccessCount = reader.GetInt32(12),
                FailureCount = reader.GetInt32(13)
            };
        }
    }
}
