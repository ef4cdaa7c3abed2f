/*
 * Keeps serialized session data per GUID in the UserSessionCache table with an expiry time,
 * returns it while it is unexpired, and deletes single entries or all expired ones. Each public
 * method opens its own connection inside a try block and catches any exception, logs it and
 * returns false or null instead of throwing, so on reads a database failure looks the same as a
 * missing entry. All times are written and compared using DateTime.UtcNow, so LastAccess and
 * ExpiresAt are UTC throughout. Expired rows are ignored by reads but stay in the table until
 * CleanupExpiredEntriesAsync deletes them.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.Json;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;

namespace NorraRia.Datas.Databases.Users.Implementations
{
    public class UserSessionCacheRepository : IUserSessionCacheRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<UserSessionCacheRepository> _logger;

        public UserSessionCacheRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<UserSessionCacheRepository> logger)
        {
            _connectionString = tvToolsConfiguration.ConnectionString
                ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Upserts by GUID: a count query decides between UPDATE and INSERT, and both paths return
        /// true. An update changes only the data, last access and expiry, so the email and user id
        /// written at insert are kept. Expiry is now plus cacheExpiration; for example, a call at
        /// 10:00 UTC with 30 minutes gives 10:30.
        /// </summary>
        public async Task<bool> StoreSessionDataAsync(string guid, string userEmail, int userId, string serializedData, TimeSpan cacheExpiration)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Check if entry exists
                using var checkCommand = new SqlCommand(
                    "SELECT COUNT(*) FROM UserSessionCache WHERE GuidId = @GuidId", connection);
                checkCommand.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;

                // Convert.ToInt32 unboxes the COUNT result, which is never null because COUNT
                // always returns one row.
                int count = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

                if (count > 0)
                {
                    // Update existing entry
                    using var updateCommand = new SqlCommand(
                        @"UPDATE UserSessionCache 
                          SET UserData = @UserData, 
                              LastAccess = @LastAccess,
                              ExpiresAt = @ExpiresAt
                          WHERE GuidId = @GuidId", connection);

                    updateCommand.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;
                    // Size -1 maps to NVARCHAR(MAX), so serialized data of any length is sent
                    // without being truncated to a fixed width.
                    updateCommand.Parameters.Add("@UserData", SqlDbType.NVarChar, -1).Value = serializedData;
                    updateCommand.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    updateCommand.Parameters.Add("@ExpiresAt", SqlDbType.DateTime).Value = DateTime.UtcNow.Add(cacheExpiration);

                    await updateCommand.ExecuteNonQueryAsync();
                }
                else
                {
                    // Insert new entry
                    using var updateCommand = new SqlCommand(
                        @"INSERT INTO UserSessionCache 
                          (GuidId, UserEmail, UserId, UserData, LastAccess, ExpiresAt)
                          VALUES (@GuidId, @UserEmail, @UserId, @UserData, @LastAccess, @ExpiresAt)", connection);

                    updateCommand.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;
                    // A null email is stored as an empty string; the user id and email are written
                    // only here, on first insert.
                    updateCommand.Parameters.Add("@UserEmail", SqlDbType.NVarChar, 255).Value = userEmail ?? string.Empty;
                    updateCommand.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;
                    updateCommand.Parameters.Add("@UserData", SqlDbType.NVarChar, -1).Value = serializedData;
                    updateCommand.Parameters.Add("@LastAccess", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    updateCommand.Parameters.Add("@ExpiresAt", SqlDbType.DateTime).Value = DateTime.UtcNow.Add(cacheExpiration);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error storing session data for GUID {Guid}: {Message}", guid, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the data only when the GUID exists and ExpiresAt is strictly later than now. A
        /// hit refreshes LastAccess but not ExpiresAt, so reading does not extend the session. It
        /// returns null on a miss, on expiry, on NULL data, or on any error.
        /// </summary>
        public async Task<string?> GetSessionDataAsync(string guid)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                using var command = new SqlCommand(
                    @"SELECT UserData FROM UserSessionCache 
                      WHERE GuidId = @GuidId AND ExpiresAt > @Now", connection);

                command.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;
                command.Parameters.Add("@Now", SqlDbType.DateTime).Value = DateTime.UtcNow;

                object result = await command.ExecuteScalarAsync();

                // Update last access time
                if (result != null && result != DBNull.Value)
                {
                    using var updateCommand = new SqlCommand(
                        "UPDATE UserSessionCache SET LastAccess = @Now WHERE GuidId = @GuidId", connection);

                    updateCommand.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;
                    updateCommand.Parameters.Add("@Now", SqlDbType.DateTime).Value = DateTime.UtcNow;

                    await updateCommand.ExecuteNonQueryAsync();

                    return result.ToString();
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving session data for GUID {Guid}: {Message}", guid, ex.Message);
                return null;
            }
        }

        public async Task<bool> DeleteSessionDataAsync(string guid)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                using var command = new SqlCommand(
                    "DELETE FROM UserSessionCache WHERE GuidId = @GuidId", connection);

                command.Parameters.Add("@GuidId", SqlDbType.NVarChar, 50).Value = guid;

                // True only if at least one row with that GUID was removed, and false when none
                // existed.
                return await command.ExecuteNonQueryAsync() > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting session data for GUID {Guid}: {Message}", guid, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes rows whose ExpiresAt is strictly before now. A row expiring exactly now is
        /// already hidden from GetSessionDataAsync, which needs ExpiresAt &gt; now, but it survives
        /// this pass. The method returns true even when nothing was deleted.
        /// </summary>
        public async Task<bool> CleanupExpiredEntriesAsync()
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                using var command = new SqlCommand(
                    "DELETE FROM UserSessionCache WHERE ExpiresAt < @Now", connection);

                command.Parameters.Add("@Now", SqlDbType.DateTime).Value = DateTime.UtcNow;

                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up expired session entries: {Message}", ex.Message);
                return false;
            }
        }
    }
}
