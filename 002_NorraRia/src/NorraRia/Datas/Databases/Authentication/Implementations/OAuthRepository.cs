/*
 * Stores and reads OAuth clients and authorization codes in SQL Server, using two tables that
 * EnsureTablesExistAsync creates when they are missing and then seeds with a client named
 * test-client. Every public method opens its own SqlConnection from the stored connection string
 * and disposes it when the method ends, so calls share no connection or transaction. Methods map
 * reader columns by position, so each SELECT list and its mapping must stay in the same order.
 * Every public method except EnsureTablesExistAsync catches any exception, logs it and returns a
 * fallback of an empty or partial list, null, false or 0. This means callers cannot tell a missing
 * row from a database error.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Databases.Authentication.Implementations;

/// <summary>
/// OAuth Repository Implementation - SQL Server database operations for OAuth 2.0/OpenID Connect
/// </summary>
public class OAuthRepository : IOAuthRepository
{
    /// <summary>
    /// Only the constructor sets this; each method opens a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<OAuthRepository> _logger;

    public OAuthRepository(ITVToolsConfiguration braraLinConfiguration, ILogger<OAuthRepository> logger)
    {
        // A null ConnectionString fails here at construction rather than later at the first query.
        _connectionString = braraLinConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(braraLinConfiguration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<List<OAuthClient>> GetAllClientsAsync()
    {
        // Declared outside the try so the catch can return whatever rows were read before a
        // failure, which may be an empty list or a partial one.
        var clients = new List<OAuthClient>();

        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                SELECT ClientId, ClientSecret, ClientName, RedirectUris, CreatedAt, IsActive
                FROM OAuthClients
                ORDER BY ClientName";

            using var cmd = new SqlCommand(query, connection);
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Ordinals 0 to 5 follow the SELECT list. All six OAuthClients columns are NOT
                // NULL in the table definition, so no IsDBNull checks are made.
                clients.Add(new OAuthClient
                {
                    ClientId = reader.GetString(0),
                    ClientSecret = reader.GetString(1),
                    ClientName = reader.GetString(2),
                    RedirectUris = reader.GetString(3),
                    CreatedAt = reader.GetDateTime(4),
                    IsActive = reader.GetBoolean(5)
                });
            }

            _logger.LogDebug("[OAuthRepository] Retrieved {Count} OAuth clients", clients.Count);
            return clients;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error getting all clients");
            return clients;
        }
    }

    /// <inheritdoc/>
    public async Task<OAuthClient?> GetClientAsync(string clientId)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                SELECT ClientId, ClientSecret, ClientName, RedirectUris, CreatedAt, IsActive
                FROM OAuthClients
                WHERE ClientId = @ClientId";

            using var cmd = new SqlCommand(query, connection);
            // The value is passed as a parameter instead of being built into the SQL text, and it
            // is sized to match the NVARCHAR(100) key column.
            cmd.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 100).Value = clientId;

            using var reader = await cmd.ExecuteReaderAsync();

            // ClientId is the primary key, so at most one row can match, and only the first is
            // read.
            if (await reader.ReadAsync())
            {
                return new OAuthClient
                {
                    ClientId = reader.GetString(0),
                    ClientSecret = reader.GetString(1),
                    ClientName = reader.GetString(2),
                    RedirectUris = reader.GetString(3),
                    CreatedAt = reader.GetDateTime(4),
                    IsActive = reader.GetBoolean(5)
                };
            }

            // Null here means no matching row. The catch also returns null, so an error looks the
            // same as an unknown client.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error getting client {ClientId}", clientId);
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> CreateClientAsync(OAuthClient client)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                INSERT INTO OAuthClients (ClientId, ClientSecret, ClientName, RedirectUris, CreatedAt, IsActive)
                VALUES (@ClientId, @ClientSecret, @ClientName, @RedirectUris, @CreatedAt, @IsActive)";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 100).Value = client.ClientId;
            cmd.Parameters.Add("@ClientSecret", System.Data.SqlDbType.NVarChar, 256).Value = client.ClientSecret;
            cmd.Parameters.Add("@ClientName", System.Data.SqlDbType.NVarChar, 100).Value = client.ClientName;
            cmd.Parameters.Add("@RedirectUris", System.Data.SqlDbType.NVarChar, 4000).Value = client.RedirectUris;
            // CreatedAt is written from the model, so the column DEFAULT GETUTCDATE() only applies
            // to inserts that leave it out, such as the seed row.
            cmd.Parameters.Add("@CreatedAt", System.Data.SqlDbType.DateTime2).Value = client.CreatedAt;
            cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = client.IsActive;

            var result = await cmd.ExecuteNonQueryAsync();

            _logger.LogInformation("[OAuthRepository] Created client {ClientId} ({ClientName})", client.ClientId, client.ClientName);

            // A duplicate ClientId breaks the primary key and raises a SqlException, which the
            // catch turns into false.
            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error creating client {ClientId}", client.ClientId);
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> UpdateClientAsync(OAuthClient client)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // ClientId picks the row and is not itself changed, and CreatedAt is left as it is.
            // Renaming a client therefore needs a delete and a create.
            var query = @"
                UPDATE OAuthClients
                SET ClientSecret = @ClientSecret, ClientName = @ClientName,
                    RedirectUris = @RedirectUris, IsActive = @IsActive
                WHERE ClientId = @ClientId";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 100).Value = client.ClientId;
            cmd.Parameters.Add("@ClientSecret", System.Data.SqlDbType.NVarChar, 256).Value = client.ClientSecret;
            cmd.Parameters.Add("@ClientName", System.Data.SqlDbType.NVarChar, 100).Value = client.ClientName;
            cmd.Parameters.Add("@RedirectUris", System.Data.SqlDbType.NVarChar, 4000).Value = client.RedirectUris;
            cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = client.IsActive;

            var result = await cmd.ExecuteNonQueryAsync();

            // Returns false when no row has this ClientId, because zero rows are affected.
            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error updating client {ClientId}", client.ClientId);
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteClientAsync(string clientId)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Only the client row is removed. OAuthAuthorizationCodes has no foreign key to this
            // table, so codes that name this ClientId stay in place.
            var query = "DELETE FROM OAuthClients WHERE ClientId = @ClientId";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 100).Value = clientId;

            var result = await cmd.ExecuteNonQueryAsync();

            if (result > 0)
            {
                _logger.LogInformation("[OAuthRepository] Deleted client {ClientId}", clientId);
            }

            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error deleting client {ClientId}", clientId);
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> CreateAuthorizationCodeAsync(OAuthAuthorizationCode code)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The column list and the VALUES list must stay in matching order, and each parameter
            // size matches its column in CreateOAuthAuthorizationCodesTableAsync.
            var query = @"
                INSERT INTO OAuthAuthorizationCodes
                (Code, ClientId, UserId, UserEmail, RedirectUri, CodeChallenge, CodeChallengeMethod,
                 Scope, State, ExpiresAt, CreatedAt, Used, AuthMethod)
                VALUES
                (@Code, @ClientId, @UserId, @UserEmail, @RedirectUri, @CodeChallenge, @CodeChallengeMethod,
                 @Scope, @State, @ExpiresAt, @CreatedAt, @Used, @AuthMethod)";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@Code", System.Data.SqlDbType.NVarChar, 128).Value = code.Code;
            cmd.Parameters.Add("@ClientId", System.Data.SqlDbType.NVarChar, 100).Value = code.ClientId;
            cmd.Parameters.Add("@UserId", System.Data.SqlDbType.Int).Value = code.UserId;
            cmd.Parameters.Add("@UserEmail", System.Data.SqlDbType.NVarChar, 255).Value = code.UserEmail;
            cmd.Parameters.Add("@RedirectUri", System.Data.SqlDbType.NVarChar, 500).Value = code.RedirectUri;
            // A parameter whose Value is null counts as not supplied, so DBNull.Value is used to
            // store SQL NULL in these four nullable columns.
            cmd.Parameters.Add("@CodeChallenge", System.Data.SqlDbType.NVarChar, 128).Value = (object?)code.CodeChallenge ?? DBNull.Value;
            cmd.Parameters.Add("@CodeChallengeMethod", System.Data.SqlDbType.NVarChar, 10).Value = (object?)code.CodeChallengeMethod ?? DBNull.Value;
            cmd.Parameters.Add("@Scope", System.Data.SqlDbType.NVarChar, 500).Value = (object?)code.Scope ?? DBNull.Value;
            cmd.Parameters.Add("@State", System.Data.SqlDbType.NVarChar, 256).Value = (object?)code.State ?? DBNull.Value;
            cmd.Parameters.Add("@ExpiresAt", System.Data.SqlDbType.DateTime2).Value = code.ExpiresAt;
            cmd.Parameters.Add("@CreatedAt", System.Data.SqlDbType.DateTime2).Value = code.CreatedAt;
            cmd.Parameters.Add("@Used", System.Data.SqlDbType.Bit).Value = code.Used;
            cmd.Parameters.Add("@AuthMethod", System.Data.SqlDbType.NVarChar, 20).Value = code.AuthMethod;

            var result = await cmd.ExecuteNonQueryAsync();

            _logger.LogInformation("[OAuthRepository] Created authorization code for user {UserId} ({UserEmail}), client {ClientId}",
                code.UserId, code.UserEmail, code.ClientId);

            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error creating authorization code for user {UserId}", code.UserId);
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<OAuthAuthorizationCode?> GetAuthorizationCodeAsync(string code)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var query = @"
                SELECT Code, ClientId, UserId, UserEmail, RedirectUri, CodeChallenge, CodeChallengeMethod,
                       Scope, State, ExpiresAt, CreatedAt, Used, AuthMethod
                FROM OAuthAuthorizationCodes
                WHERE Code = @Code";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@Code", System.Data.SqlDbType.NVarChar, 128).Value = code;

            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                // Ordinals 0 to 12 follow the SELECT list. Columns 5 to 8 are the only nullable
                // ones, so only they are checked with IsDBNull before reading. The caller must
                // check ExpiresAt and Used itself, because this query returns the row no matter
                // its expiry or use.
                return new OAuthAuthorizationCode
                {
                    Code = reader.GetString(0),
                    ClientId = reader.GetString(1),
                    UserId = reader.GetInt32(2),
                    UserEmail = reader.GetString(3),
                    RedirectUri = reader.GetString(4),
                    CodeChallenge = reader.IsDBNull(5) ? null : reader.GetString(5),
                    CodeChallengeMethod = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Scope = reader.IsDBNull(7) ? null : reader.GetString(7),
                    State = reader.IsDBNull(8) ? null : reader.GetString(8),
                    ExpiresAt = reader.GetDateTime(9),
                    CreatedAt = reader.GetDateTime(10),
                    Used = reader.GetBoolean(11),
                    AuthMethod = reader.GetString(12)
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            // The code value is not included in this log entry, unlike the ClientId in the client
            // methods.
            _logger.LogError(ex, "[OAuthRepository] Error getting authorization code");
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> MarkCodeAsUsedAsync(string code)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The WHERE clause does not test Used, so a second call on the same code also matches
            // one row and reports true. Telling a first use from a repeat depends on the Used
            // value read by GetAuthorizationCodeAsync.
            var query = "UPDATE OAuthAuthorizationCodes SET Used = 1 WHERE Code = @Code";

            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.Add("@Code", System.Data.SqlDbType.NVarChar, 128).Value = code;

            var result = await cmd.ExecuteNonQueryAsync();

            if (result > 0)
            {
                _logger.LogInformation("[OAuthRepository] Marked authorization code as used");
            }

            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error marking code as used");
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<int> DeleteExpiredCodesAsync()
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The strict less-than keeps a row whose ExpiresAt equals the cutoff exactly. The
            // IX_OAuthCodes_ExpiresAt index covers this range filter.
            var query = "DELETE FROM OAuthAuthorizationCodes WHERE ExpiresAt < @CutoffDate";

            using var cmd = new SqlCommand(query, connection);
            // The cutoff is one hour before now in UTC. For example, a run at 11:30 UTC deletes
            // codes that expired before 10:30, while a code that expired at 11:00 stays until a
            // run after 12:00. ExpiresAt must therefore be stored in UTC for this comparison to
            // hold.
            cmd.Parameters.Add("@CutoffDate", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow.AddHours(-1);

            var result = await cmd.ExecuteNonQueryAsync();

            if (result > 0)
            {
                _logger.LogInformation("[OAuthRepository] Deleted {Count} expired authorization codes", result);
            }

            // This is the number of rows deleted. It is 0 both when nothing had expired and when
            // the delete failed.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error deleting expired codes");
            return 0;
        }
    }

    /// <inheritdoc/>
    public async Task EnsureTablesExistAsync()
    {
        // The three steps share one connection and must run in this order, because the seed insert
        // needs OAuthClients to exist first.
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Create OAuthClients table
            await CreateOAuthClientsTableAsync(connection);

            // Create OAuthAuthorizationCodes table
            await CreateOAuthAuthorizationCodesTableAsync(connection);

            // Insert test client if not exists
            await InsertTestClientIfNotExistsAsync(connection);

            _logger.LogInformation("[OAuthRepository] OAuth tables verified/created");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthRepository] Error ensuring tables exist");
            // Unlike the other methods, a failure here is rethrown after logging, so a startup
            // that depends on the tables sees the error.
            throw;
        }
    }

    private async Task CreateOAuthClientsTableAsync(SqlConnection connection)
    {
        // The existence check matches the table name in sys.tables only. An existing OAuthClients
        // table is left untouched even if its columns differ from this definition.
        var query = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'OAuthClients')
                BEGIN
                    CREATE TABLE OAuthClients (
                        ClientId NVARCHAR(100) NOT NULL PRIMARY KEY,
                        ClientSecret NVARCHAR(256) NOT NULL,
                        ClientName NVARCHAR(100) NOT NULL,
                        RedirectUris NVARCHAR(MAX) NOT NULL,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                        IsActive BIT NOT NULL DEFAULT 1
                    )
                END";

        using var cmd = new SqlCommand(query, connection);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task CreateOAuthAuthorizationCodesTableAsync(SqlConnection connection)
    {
        // The table and its ExpiresAt index are created together inside the same IF block. Because
        // of that, the index is never added to a table that already exists.
        var query = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'OAuthAuthorizationCodes')
                BEGIN
                    CREATE TABLE OAuthAuthorizationCodes (
                        Code NVARCHAR(128) NOT NULL PRIMARY KEY,
                        ClientId NVARCHAR(100) NOT NULL,
                        UserId INT NOT NULL,
                        UserEmail NVARCHAR(255) NOT NULL,
                        RedirectUri NVARCHAR(500) NOT NULL,
                        CodeChallenge NVARCHAR(128) NULL,
                        CodeChallengeMethod NVARCHAR(10) NULL,
                        Scope NVARCHAR(500) NULL,
                        State NVARCHAR(256) NULL,
                        ExpiresAt DATETIME2 NOT NULL,
                        CreatedAt DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                        Used BIT NOT NULL DEFAULT 0,
                        AuthMethod NVARCHAR(20) NOT NULL DEFAULT 'password'
                    );

                    CREATE INDEX IX_OAuthCodes_ExpiresAt ON OAuthAuthorizationCodes(ExpiresAt);
                END";

        using var cmd = new SqlCommand(query, connection);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task InsertTestClientIfNotExistsAsync(SqlConnection connection)
    {
        // The id is written literally into the SQL text. It matches the ClientId value used in
        // insertQuery below.
        var checkQuery = "SELECT COUNT(*) FROM OAuthClients WHERE ClientId = 'test-client'";
        using var checkCmd = new SqlCommand(checkQuery, connection);
        // COUNT(*) returns an int, so the cast holds. The ?? 0 only covers a null scalar.
        var count = (int)(await checkCmd.ExecuteScalarAsync() ?? 0);

        if (count == 0)
        {
            // CreatedAt is left out, so the column default GETUTCDATE() sets it. RedirectUris is
            // stored as a JSON array text holding two URIs, and the doubled quotes inside the
            // verbatim string give single double-quote characters.
            var insertQuery = @"
                INSERT INTO OAuthClients (ClientId, ClientSecret, ClientName, RedirectUris, IsActive)
                VALUES ('test-client', 'test-secret-for-dev-only', 'OAuth Test Client',
                        '[""http://localhost:5500/callback.html"",""http://localhost:3000/callback""]', 1)";

            using var insertCmd = new SqlCommand(insertQuery, connection);
            await insertCmd.ExecuteNonQueryAsync();
            _logger.LogInformation("[OAuthRepository] Inserted test-client OAuth client");
        }
    }
}
