/*
 * Persists device session payloads in the DeviceSessionCache SQL table, keyed by GuidId, opening a
 * fresh connection for each call. Storing upserts by first counting matching rows and then running
 * either an UPDATE or an INSERT. Reading returns the payload only while ExpiresAt is still in the
 * future, and it stamps LastAccess on a hit. Deletion and expiry cleanup remove rows. Every method
 * logs database exceptions and turns them into false or null instead of throwing, so callers
 * cannot tell a missing row from a failed query.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Authentication.Interfaces;

namespace NorraRia.Datas.DatabasesDevices.Authentication.Implementations
{
    /// <summary>
    /// Implémentation du repository pour le cache des sessions d'appareils en mécanisme de persistance BDD
    /// </summary>
    public class DeviceSessionCacheRepository : IDeviceSessionCacheRepository
    {
        /// <summary>
        /// Taken from DeviceConnectionString; each method opens its own SqlConnection with it, so
        /// no connection is held between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<DeviceSessionCacheRepository> _logger;

        /// <summary>
        /// Constructeur du repository
        /// </summary>
        /// <param name="tvToolsConfiguration">Configuration de l'application</param>
        /// <param name="logger">Logger</param>
        public DeviceSessionCacheRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<DeviceSessionCacheRepository> logger)
        {
            // Construction fails when DeviceConnectionString is null; nameof yields only
            // "DeviceConnectionString" as the reported parameter name.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<bool> StoreSessionDataAsync(string guid, string deviceId, int userId, string serializedData, TimeSpan cacheExpiration)
        {
            // Created outside the try, so only failures from OpenAsync onward are logged and
            // reported as false.
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // Vérifier si la session existe déjà
                using var checkCommand = new SqlCommand(
                    "SELECT COUNT(*) FROM DeviceSessionCache WHERE GuidId = @GuidId", connection);
                // GuidId is sent as NVarChar with size 50 in every query of this class, keeping
                // the parameter type the same across lookups and writes.
                checkCommand.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;

                // COUNT(*) comes back as a boxed int; any positive count, including duplicate
                // GuidId rows, takes the update path, which then rewrites every matching row.
                int exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

                // The update branch leaves DeviceId and UserId as they were first inserted; only
                // the payload, LastAccess and ExpiresAt change.
                if (exists > 0)
                {
                    // Mettre à jour la session existante
                    using var updateCommand = new SqlCommand(
                        @"UPDATE DeviceSessionCache 
                          SET DeviceData = @DeviceData, 
                              LastAccess = @LastAccess,
                              ExpiresAt = @ExpiresAt
                          WHERE GuidId = @GuidId", connection);

                    updateCommand.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;
                    // Size -1 maps to nvarchar(max), so the parameter puts no length cap on the
                    // serialized payload.
                    updateCommand.Parameters.Add("@DeviceData", System.Data.SqlDbType.NVarChar, -1).Value = serializedData;
                    updateCommand.Parameters.Add("@LastAccess", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
                    // Expiry is absolute from the moment of storing: a store at 10:00 UTC with a
                    // 2-hour expiration sets ExpiresAt to 12:00 UTC and replaces any earlier
                    // expiry.
                    updateCommand.Parameters.Add("@ExpiresAt", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.Add(cacheExpiration);

                    await updateCommand.ExecuteNonQueryAsync();
                }
                else
                {
                    // Insérer une nouvelle session
                    using var updateCommand = new SqlCommand(
                        @"INSERT INTO DeviceSessionCache 
                          (GuidId, DeviceId, UserId, DeviceData, LastAccess, ExpiresAt)
                          VALUES (@GuidId, @DeviceId, @UserId, @DeviceData, @LastAccess, @ExpiresAt)", connection);

                    updateCommand.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;
                    // A null deviceId is stored as an empty string rather than NULL; the insert is
                    // the only place DeviceId and UserId are ever written.
                    updateCommand.Parameters.Add("@DeviceId", System.Data.SqlDbType.NVarChar, 255).Value = deviceId ?? string.Empty;
                    updateCommand.Parameters.Add("@UserId", System.Data.SqlDbType.Int).Value = userId;
                    updateCommand.Parameters.Add("@DeviceData", System.Data.SqlDbType.NVarChar, -1).Value = serializedData;
                    updateCommand.Parameters.Add("@LastAccess", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
                    // LastAccess and ExpiresAt each read DateTime.UtcNow separately, so their gap
                    // can differ from cacheExpiration by a few ticks.
                    updateCommand.Parameters.Add("@ExpiresAt", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow.Add(cacheExpiration);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                // Reached after either branch; the number of rows written is not checked.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error storing device session data for GUID {Guid}: {Message}", guid, ex.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<string?> GetSessionDataAsync(string guid)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // The ExpiresAt > @Now filter hides expired rows before cleanup deletes them; a
                // row whose ExpiresAt equals now is neither returned here nor removed by cleanup's
                // strict < comparison.
                using var command = new SqlCommand(
                    @"SELECT DeviceData FROM DeviceSessionCache 
                      WHERE GuidId = @GuidId AND ExpiresAt > @Now", connection);

                command.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;
                command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;

                var result = await command.ExecuteScalarAsync();

                // A missing row (null) and a NULL DeviceData (DBNull) both return null without
                // touching LastAccess.
                if (result == null || result == DBNull.Value)
                {
                    return null;
                }

                // Mettre à jour LastAccess
                using var updateCommand = new SqlCommand(
                    "UPDATE DeviceSessionCache SET LastAccess = @Now WHERE GuidId = @GuidId", connection);
                // Only LastAccess is refreshed on a hit; ExpiresAt is unchanged, so reading does
                // not extend the session's lifetime.
                updateCommand.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;
                updateCommand.Parameters.Add("@Now", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;
                await updateCommand.ExecuteNonQueryAsync();

                // The scalar is returned in string form only after the LastAccess update succeeds;
                // if that update throws, the catch returns null even though data was found.
                return result.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving device session data for GUID {Guid}: {Message}", guid, ex.Message);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<bool> DeleteSessionDataAsync(string guid)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                using var command = new SqlCommand(
                    "DELETE FROM DeviceSessionCache WHERE GuidId = @GuidId", connection);
                command.Parameters.Add("@GuidId", System.Data.SqlDbType.NVarChar, 50).Value = guid;

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // True only when at least one row was removed; deleting an unknown guid yields
                // false, the same result as a database error.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting device session data for GUID {Guid}: {Message}", guid, ex.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> CleanupExpiredEntriesAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                using var command = new SqlCommand(
                    "DELETE FROM DeviceSessionCache WHERE ExpiresAt < @Now", connection);
                // Rows are removed only when ExpiresAt is strictly before now; the deleted count
                // is ignored, and true means only that the statement ran.
                command.Parameters.Add("@Now", System.Data.SqlDbType.DateTime).Value = DateTime.UtcNow;

                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up expired device session entries: {Message}", ex.Message);
                return false;
            }
        }
    }
}
