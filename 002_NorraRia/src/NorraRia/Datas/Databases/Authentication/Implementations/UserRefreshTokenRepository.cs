/*
 * Stores refresh token records in the SQL Server table UserRefreshTokens and reads them back. Each
 * public method opens its own connection from the connection string captured in the constructor,
 * runs one parameterized statement, and disposes everything before returning. The three query
 * methods select the same ten columns in the same order and pass each row to MapReaderToToken.
 * Most methods catch any exception, log it and return a neutral value (false, null, 0 or an empty
 * list), so callers cannot tell a failure from an empty result. RevokeAllForUserAsync is the one
 * method that logs and then rethrows.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication;

namespace NorraRia.Datas.Databases.Authentication.Implementations
{
    /// <summary>
    /// Repository for managing user refresh tokens in SQL Server
    /// </summary>
    public class UserRefreshTokenRepository : IUserRefreshTokenRepository
    {
        /// <summary>
        /// The only shared state, set once in the constructor, so instances hold no open connection
        /// between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<UserRefreshTokenRepository> _logger;

        public UserRefreshTokenRepository(
            ITVToolsConfiguration braraLinConfiguration,
            ILogger<UserRefreshTokenRepository> logger)
        {
            // Only a null connection string is rejected here; any other problem with it shows up
            // at the first OpenAsync, inside a method's try block.
            _connectionString = braraLinConfiguration.ConnectionString
                ?? throw new ArgumentNullException(nameof(braraLinConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Create a new refresh token record
        /// </summary>
        public async Task<bool> CreateAsync(UserRefreshToken token)
        {
            try
            {
                // The using declarations dispose the connection at the end of the method, on both
                // the return and the exception path.
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(@"
                INSERT INTO UserRefreshTokens (Token, UserId, UserEmail, IssuedAt, ExpiresAt, IsRevoked, DeviceInfo, IpAddress, JwtId)
                VALUES (@Token, @UserId, @UserEmail, @IssuedAt, @ExpiresAt, @IsRevoked, @DeviceInfo, @IpAddress, @JwtId)", connection);

                // Parameter types and sizes are given explicitly. A value is sent as a parameter,
                // never spliced into the SQL text.
                cmd.Parameters.Add("@Token", System.Data.SqlDbType.NVarChar, 255).Value = token.Token;
                cmd.Parameters.Add("@UserId", System.Data.SqlDbType.Int).Value = token.UserId;
                cmd.Parameters.Add("@UserEmail", System.Data.SqlDbType.NVarChar, 255).Value = token.UserEmail;
                cmd.Parameters.Add("@IssuedAt", System.Data.SqlDbType.DateTime2).Value = token.IssuedAt;
                cmd.Parameters.Add("@ExpiresAt", System.Data.SqlDbType.DateTime2).Value = token.ExpiresAt;
                cmd.Parameters.Add("@IsRevoked", System.Data.SqlDbType.Bit).Value = token.IsRevoked;
                // ADO.NET needs DBNull.Value rather than a C# null to write SQL NULL, so the two
                // optional fields are converted here.
                cmd.Parameters.Add("@DeviceInfo", System.Data.SqlDbType.NVarChar, 1000).Value = (object?)token.DeviceInfo ?? DBNull.Value;
                cmd.Parameters.Add("@IpAddress", System.Data.SqlDbType.NVarChar, 50).Value = (object?)token.IpAddress ?? DBNull.Value;
                cmd.Parameters.Add("@JwtId", System.Data.SqlDbType.NVarChar, 255).Value = token.JwtId;

                var result = await cmd.ExecuteNonQueryAsync();

                _logger.LogInformation("[UserRefreshTokenRepository] Created refresh token for user {UserId} ({UserEmail})", token.UserId, token.UserEmail);

                // A successful single-row insert reports 1, so true means the row was written.
                return result > 0;
            }
            catch (Exception ex)
            {
                // Any error returns false, whether it is a duplicate key, an oversized value or a
                // lost connection.
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error creating refresh token for user {UserId}", token.UserId);
                return false;
            }
        }

        /// <summary>
        /// Get a refresh token by its token string
        /// </summary>
        public async Task<UserRefreshToken?> GetByTokenAsync(string token)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(@"
                SELECT Id, Token, UserId, UserEmail, IssuedAt, ExpiresAt, IsRevoked, DeviceInfo, IpAddress, JwtId
                FROM UserRefreshTokens
                WHERE Token = @Token", connection);

                cmd.Parameters.Add("@Token", System.Data.SqlDbType.NVarChar, 255).Value = token;

                // Declared after the command, so the reader is disposed first, then the command,
                // then the connection.
                using var reader = await cmd.ExecuteReaderAsync();
                // Only the first matching row is read. With no ORDER BY, which row that is would
                // be undefined if a token string were stored twice.
                if (await reader.ReadAsync())
                {
                    return MapReaderToToken(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error getting token");
                // An error returns null, the same value as an unknown token.
                return null;
            }
        }

        /// <summary>
        /// Get a refresh token by JWT ID
        /// </summary>
        public async Task<UserRefreshToken?> GetByJwtIdAsync(string jwtId)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(@"
                SELECT Id, Token, UserId, UserEmail, IssuedAt, ExpiresAt, IsRevoked, DeviceInfo, IpAddress, JwtId
                FROM UserRefreshTokens
                WHERE JwtId = @JwtId", connection);

                cmd.Parameters.Add("@JwtId", System.Data.SqlDbType.NVarChar, 255).Value = jwtId;

                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Same mapping and first-row rule as the lookup by token, keyed on JwtId
                    // instead.
                    return MapReaderToToken(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error getting token by JwtId");
                return null;
            }
        }

        /// <summary>
        /// Revoke a refresh token
        /// </summary>
        public async Task<bool> RevokeAsync(string token)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // The IsRevoked = 0 condition makes the affected-row count say whether this call
                // did the revoking.
                using var cmd = new SqlCommand(@"UPDATE UserRefreshTokens SET IsRevoked = 1 WHERE Token = @Token AND IsRevoked = 0", connection);
                cmd.Parameters.Add("@Token", System.Data.SqlDbType.NVarChar, 255).Value = token;

                var result = await cmd.ExecuteNonQueryAsync();

                // Logs only when a row actually changed, so repeat or unknown revokes stay silent.
                if (result > 0)
                {
                    _logger.LogInformation("[UserRefreshTokenRepository] Revoked refresh token");
                }

                // False covers an unknown token and one already revoked, so only one of two
                // concurrent uses of a token revokes it.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error revoking token");
                return false;
            }
        }

        /// <summary>
        /// Revoke all refresh tokens for a user (e.g., on password change, security breach)
        /// </summary>
        public async Task<int> RevokeAllForUserAsync(int userId)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Only live rows are touched. Example: a user with three tokens, one already
                // revoked, gives a result of 2.
                using var cmd = new SqlCommand(@"UPDATE UserRefreshTokens SET IsRevoked = 1 WHERE UserId = @UserId AND IsRevoked = 0", connection);
                cmd.Parameters.Add("@UserId", System.Data.SqlDbType.Int).Value = userId;

                var result = await cmd.ExecuteNonQueryAsync();

                // Logged even when the count is 0.
                _logger.LogInformation("[UserRefreshTokenRepository] Revoked {Count} refresh tokens for user {UserId}", result, userId);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error revoking all tokens for user {UserId}", userId);
                // A failure is rethrown so it is not mistaken for a user who had no live tokens.
                throw;
            }
        }

        /// <summary>
        /// Get all active (non-revoked, non-expired) tokens for a user
        /// </summary>
        public async Task<List<UserRefreshToken>> GetActiveTokensForUserAsync(int userId)
        {
            // Created before the try, so on an error the caller gets whatever rows were read
            // before the failure, possibly none.
            var tokens = new List<UserRefreshToken>();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                using var cmd = new SqlCommand(@"
                SELECT Id, Token, UserId, UserEmail, IssuedAt, ExpiresAt, IsRevoked, DeviceInfo, IpAddress, JwtId
                FROM UserRefreshTokens
                WHERE UserId = @UserId AND IsRevoked = 0 AND ExpiresAt > @Now
                ORDER BY IssuedAt DESC", connection);

                cmd.Parameters.Add("@UserId", System.Data.SqlDbType.Int).Value = userId;
                // The cut-off is UTC now, so this filter is correct only if ExpiresAt is written
                // in UTC. The strict > leaves out a token expiring at exactly this instant.
                cmd.Parameters.Add("@Now", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;

                using var reader = await cmd.ExecuteReaderAsync();
                // Rows arrive newest first because of the ORDER BY IssuedAt DESC.
                while (await reader.ReadAsync())
                {
                    tokens.Add(MapReaderToToken(reader));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error getting active tokens for user {UserId}", userId);
            }

            return tokens;
        }

        /// <summary>
        /// Delete expired tokens (cleanup job)
        /// </summary>
        public async Task<int> DeleteExpiredAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Delete tokens that have been expired for more than 7 days
                var cutoffDate = DateTime.UtcNow.AddDays(-7);
                // Only expiry decides. A token that expired eight days ago is deleted, one that
                // expired six days ago is kept, and a revoked but unexpired token is kept.
                using var cmd = new SqlCommand(@"DELETE FROM UserRefreshTokens WHERE ExpiresAt < @CutoffDate", connection);
                cmd.Parameters.Add("@CutoffDate", System.Data.SqlDbType.DateTime2).Value = cutoffDate;

                var result = await cmd.ExecuteNonQueryAsync();

                if (result > 0)
                {
                    _logger.LogInformation("[UserRefreshTokenRepository] Deleted {Count} expired refresh tokens", result);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UserRefreshTokenRepository] Error deleting expired tokens");
                // An error returns 0, the same value as a run with nothing to delete.
                return 0;
            }
        }

        /// <summary>
        /// Map a SQL data reader to UserRefreshToken model
        /// </summary>
        private static UserRefreshToken MapReaderToToken(SqlDataReader reader)
        {
            // Reads by ordinal, so it depends on the column order of the SELECT lists above.
            // Reordering a SELECT would put values in the wrong properties or throw on a type
            // mismatch. Only DeviceInfo and IpAddress are checked for NULL. A NULL in any other
            // column throws here, and the calling method catches that, returning null or stopping
            // the list.
            return new UserRefreshToken
            {
                Id = reader.GetInt32(0),
                Token = reader.GetString(1),
                UserId = reader.GetInt32(2),
                UserEmail = reader.GetString(3),
                IssuedAt = reader.GetDateTime(4),
                ExpiresAt = reader.GetDateTime(5),
                IsRevoked = reader.GetBoolean(6),
                DeviceInfo = reader.IsDBNull(7) ? null : reader.GetString(7),
                IpAddress = reader.IsDBNull(8) ? null : reader.GetString(8),
                JwtId = reader.GetString(9)
            };
        }
    }
}
