/*
 * Stores, looks up, revokes and purges refresh tokens in the RefreshTokens SQL table, opening a
 * new connection for each call. Lookups map a row to RefreshToken by column name. Revocation only
 * flips is_revoked, so revoked rows stay readable until their expires_at passes and
 * CleanupExpiredTokensAsync deletes them. Argument checks throw before any database work, while
 * database exceptions are logged and reported as false or null.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Authentication.Implementations
{
    /// <summary>
    /// Implémentation du repository pour les refresh tokens
    /// </summary>
    public class RefreshTokenRepository : IRefreshTokenRepository
    {
        /// <summary>
        /// Write connection string; both fields hold the same DeviceConnectionString value, and
        /// _connectionStringRead is used only by the lookup.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _connectionStringRead;
        private readonly ILogger<RefreshTokenRepository> _logger;
        private readonly ILogsRepository _logsRepository;

        public RefreshTokenRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<RefreshTokenRepository> logger, ILogsRepository logsRepository)
        {
            // Rejects a null DeviceConnectionString; the read string is then copied from it, so
            // reads and writes reach the same database.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logsRepository = logsRepository ?? throw new ArgumentNullException(nameof(logsRepository));
        }

        /// <inheritdoc />
        public async Task<bool> StoreRefreshTokenAsync(RefreshToken token)
        {
            // Thrown before the try, so a null token reaches the caller as an exception instead of
            // a false result.
            if (token == null)
                throw new ArgumentNullException(nameof(token));

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = @"
            INSERT INTO RefreshTokens 
            (token, user_id, username, issued_at, expires_at, is_revoked, device_info, ip_address, jwt_id)
            VALUES 
            (@token, @userId, @username, @issuedAt, @expiresAt, @isRevoked, @deviceInfo, @ipAddress, @jwtId)";

                using var command = new SqlCommand(query, connection);
                // AddWithValue infers each SQL type from the .NET value, for example string
                // becomes nvarchar and bool becomes bit.
                command.Parameters.AddWithValue("@token", token.Token);
                command.Parameters.AddWithValue("@userId", token.UserId);
                command.Parameters.AddWithValue("@username", token.Username);
                command.Parameters.AddWithValue("@issuedAt", token.IssuedAt);
                command.Parameters.AddWithValue("@expiresAt", token.ExpiresAt);
                command.Parameters.AddWithValue("@isRevoked", token.IsRevoked);
                // The cast to object lets both operands of ?? share a type; a null DeviceInfo or
                // IpAddress is stored as SQL NULL, while the other fields are passed as they are.
                command.Parameters.AddWithValue("@deviceInfo", token.DeviceInfo ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ipAddress", token.IpAddress ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@jwtId", token.JwtId);

                // Rows affected is not checked; true means the INSERT ran without throwing.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error storing refresh token: {Message}", ex.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<RefreshToken?> GetRefreshTokenAsync(string tokenValue)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                // There is no filter on is_revoked or expires_at, so revoked and expired tokens
                // are returned too, and the caller must inspect IsRevoked and ExpiresAt. The
                // logged preview keeps at most 10 characters: "abcdefghijklmnop" logs as
                // "abcdefghij...", "abc" as "abc...", and a null token as "...".
                var query = "SELECT * FROM RefreshTokens WHERE token = @token";

                // Ajout de log pour la requête SQL
                _logger.LogInformation("Exécution de la requête: {Query} avec token: {TokenPreview}",
                    query, tokenValue?.Substring(0, Math.Min(10, tokenValue?.Length ?? 0)) + "...");

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@token", tokenValue);

                using var reader = await command.ExecuteReaderAsync();

                // Log pour savoir si des résultats ont été retournés
                bool hasResults = reader.HasRows;
                // HasRows is read before ReadAsync and is only logged; whether a token is returned
                // depends on ReadAsync.
                _logger.LogInformation("La requête a retourné des résultats: {HasRows}", hasResults);

                // Only the first matching row is mapped; any further rows with the same token
                // value are ignored.
                if (await reader.ReadAsync())
                {
                    var result = MapReaderToRefreshToken(reader);
                    _logger.LogInformation("Token trouvé: ID={TokenId}, Username={Username}, Révoqué={IsRevoked}",
                        result.Id, result.Username, result.IsRevoked);
                    return result;
                }

                // Log explicite quand aucun token n'est trouvé
                _logger.LogWarning("Aucun token trouvé pour la valeur: {TokenPreview}...",
                    tokenValue?.Substring(0, Math.Min(10, tokenValue?.Length ?? 0)));
                // Null here means no row matched; a database failure below also returns null, so
                // callers cannot tell the two apart.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération du refresh token: {Message}", ex.Message);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<bool> RevokeRefreshTokenAsync(string tokenValue, string reason = "Révocation explicite")
        {
            // Both null and empty input raise ArgumentNullException before any connection is
            // opened.
            if (string.IsNullOrEmpty(tokenValue))
                throw new ArgumentNullException(nameof(tokenValue));

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // Revocation only sets the flag; the row stays until expiry cleanup deletes it.
                var query = "UPDATE RefreshTokens SET is_revoked = 1 WHERE token = @token";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@token", tokenValue);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // False when no row has that token, as well as on a database error.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error revoking refresh token: {Message}", ex.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> RevokeAllUserRefreshTokensAsync(int userId)
        {
            // Zero and negative ids are rejected with ArgumentException before the database is
            // touched.
            if (userId <= 0)
                throw new ArgumentException("User ID must be greater than zero", nameof(userId));

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                var query = "UPDATE RefreshTokens SET is_revoked = 1 WHERE user_id = @userId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@userId", userId);

                // True even when the user had no tokens, because rows affected is ignored.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error revoking all user refresh tokens for user {UserId}: {Message}",
                    userId, ex.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> CleanupExpiredTokensAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {

                await connection.OpenAsync();
                // The strict < keeps a token whose expires_at equals now; revoked tokens that have
                // not yet expired also remain.
                var query = "DELETE FROM RefreshTokens WHERE expires_at < @now";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow);

                int rowsAffected = await command.ExecuteNonQueryAsync();


                // The deleted count is built into the message text, for example
                // "CleanupExpiredTokens 12 tokens expirés ont été supprimés".
                _logger.LogInformation(
                $"CleanupExpiredTokens " +
                $"{rowsAffected} tokens expirés ont été supprimés",
               LogLevel.Information);



                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up expired tokens: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads columns by name, so a missing column throws IndexOutOfRangeException, which
        /// GetRefreshTokenAsync catches and reports as null. Convert.ToInt32, ToDateTime and
        /// ToBoolean throw on DBNull, so id, user_id, issued_at, expires_at and is_revoked must be
        /// non-null. A NULL token, username or jwt_id becomes an empty string through
        /// DBNull.ToString. IsTrustedDevice is not read from the row and is always set to true.
        /// </summary>
        private RefreshToken MapReaderToRefreshToken(SqlDataReader reader)
        {
            return new RefreshToken
            {
                Id = Convert.ToInt32(reader["id"]),
                Token = reader["token"].ToString(),
                UserId = Convert.ToInt32(reader["user_id"]),
                Username = reader["username"].ToString(),
                IssuedAt = Convert.ToDateTime(reader["issued_at"]),
                ExpiresAt = Convert.ToDateTime(reader["expires_at"]),
                IsRevoked = Convert.ToBoolean(reader["is_revoked"]),
                DeviceInfo = reader["device_info"] != DBNull.Value ? reader["device_info"].ToString() : null,
                IpAddress = reader["ip_address"] != DBNull.Value ? reader["ip_address"].ToString() : null,
                JwtId = reader["jwt_id"].ToString(),
                IsTrustedDevice = true  // Valeur par défaut
            };
        }
    }
}
