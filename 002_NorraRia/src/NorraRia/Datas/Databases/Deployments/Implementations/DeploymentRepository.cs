/*
 * Reads and writes rows of the DeploymentConfigurations SQL Server table as
 * DeploymentConfiguration objects. Every public method opens its own SqlConnection from the
 * connection string captured at construction, runs one parameterized command, and disposes
 * connection, command and reader when it returns, so calls share no state but that string and the
 * logger. All read methods send each row through MapReaderToConfiguration, which finds columns by
 * name, so SELECT * does not depend on column order. Only GetAllConfigurationsAsync catches
 * exceptions; the other methods let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Databases.Deployments.Interfaces;
using NorraRia.Datas.Databases.Deployments.Models;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Databases.Deployments.Implementations
{
    /// <summary>
    /// Repository pour les configurations de déploiement
    /// </summary>
    public class DeploymentRepository : IDeploymentRepository
    {
        /// <summary>
        /// Read once in the constructor; each method builds a fresh SqlConnection from it rather
        /// than keeping one open between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<DeploymentRepository> _logger;

        public DeploymentRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<DeploymentRepository> logger)
        {
            // A null configuration and a configuration whose ConnectionString is null both end
            // here and throw ArgumentNullException under the tvToolsConfiguration name.
            _connectionString = tvToolsConfiguration?.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns the first row whose Id matches, or null when no row matches; any SQL or mapping
        /// error propagates.
        /// </summary>
        public async Task<DeploymentConfiguration?> GetConfigurationByIdAsync(int id)
        {
            var query = @"SELECT * FROM DeploymentConfigurations WHERE Id = @Id";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@Id", id);

            // The reader must stay open while the row is mapped; the using declarations dispose it
            // and the connection only after the return value is built.
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MapReaderToConfiguration(reader);
            }

            return null;
        }

        public async Task<List<DeploymentConfiguration>> GetAllConfigurationsAsync()
        {
            // The IF EXISTS guard makes a missing table yield no result set instead of an
            // invalid-object error, so the method then returns an empty list. TOP 100 with ORDER
            // BY CreatedDate DESC keeps only the newest rows: with 250 rows, the 150 oldest are
            // never returned.
            var query = @"
                IF EXISTS (SELECT * FROM sys.tables WHERE name = 'DeploymentConfigurations')
                BEGIN
                    SELECT TOP 100 * FROM DeploymentConfigurations ORDER BY CreatedDate DESC
                END";

            _logger.LogInformation("[DeploymentRepository] GetAllConfigurationsAsync - Start");
            // Logs only the length, not the string itself, so whatever the connection string
            // contains stays out of the log.
            _logger.LogInformation("[DeploymentRepository] Connection string length: {Length}", _connectionString?.Length ?? 0);

            try
            {
                _logger.LogInformation("[DeploymentRepository] Opening SQL connection...");
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                _logger.LogInformation("[DeploymentRepository] SQL connection opened successfully");
                
                _logger.LogInformation("[DeploymentRepository] Executing query with TOP 100 and table existence check");
                using var command = new SqlCommand(query, connection);
                // Limits query execution to 10 seconds; opening the connection is not covered,
                // since its wait comes from the connection string. An expiry throws and is caught
                // below.
                command.CommandTimeout = 10; // 10 secondes timeout
                
                _logger.LogInformation("[DeploymentRepository] Executing reader...");
                using var reader = await command.ExecuteReaderAsync();
                _logger.LogInformation("[DeploymentRepository] Reader executed, reading rows...");

                var configurations = new List<DeploymentConfiguration>();
                var rowCount = 0;
                
                // HasRows is false both when the table is missing and when it is empty, so this
                // warning cannot tell the two apart.
                if (reader.HasRows)
                {
                    while (await reader.ReadAsync())
                    {
                        // rowCount always ends equal to configurations.Count and only feeds the
                        // log line below.
                        rowCount++;
                        configurations.Add(MapReaderToConfiguration(reader));
                    }
                }
                else
                {
                    _logger.LogWarning("[DeploymentRepository] Table DeploymentConfigurations n'existe pas ou est vide");
                }
                
                _logger.LogInformation("[DeploymentRepository] Read {RowCount} rows, returning list", rowCount);
                return configurations;
            }
            catch (Exception ex)
            {
                // Any failure, whether connecting, timing out or mapping a row, is logged and
                // turned into an empty list, so callers see an error exactly like an empty table.
                _logger.LogError(ex, "[DeploymentRepository] Error in GetAllConfigurationsAsync");
                return new List<DeploymentConfiguration>();
            }
        }

        /// <summary>
        /// All rows for one schedule level, newest first, with no TOP limit unlike
        /// GetAllConfigurationsAsync; an empty list when none match.
        /// </summary>
        public async Task<List<DeploymentConfiguration>> GetConfigurationsByScheduleLevelAsync(int scheduleLevelId)
        {
            var query = @"SELECT * FROM DeploymentConfigurations WHERE ScheduleLevelId = @ScheduleLevelId ORDER BY CreatedDate DESC";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ScheduleLevelId", scheduleLevelId);

            using var reader = await command.ExecuteReaderAsync();
            var configurations = new List<DeploymentConfiguration>();
            while (await reader.ReadAsync())
            {
                configurations.Add(MapReaderToConfiguration(reader));
            }

            return configurations;
        }

        public async Task<List<DeploymentConfiguration>> GetActiveConfigurationsAsync()
        {
            // Matches the literal 'Active'; whether 'active' also matches depends on the column's
            // collation.
            var query = @"SELECT * FROM DeploymentConfigurations WHERE Status = 'Active' ORDER BY CreatedDate DESC";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);

            using var reader = await command.ExecuteReaderAsync();
            var configurations = new List<DeploymentConfiguration>();
            while (await reader.ReadAsync())
            {
                configurations.Add(MapReaderToConfiguration(reader));
            }

            return configurations;
        }

        public async Task<int> CreateConfigurationAsync(DeploymentConfiguration config)
        {
            // The INSERT and SELECT SCOPE_IDENTITY() run as one batch in one scope, so the value
            // read back is the identity created by this insert, not one from another session or a
            // trigger. Id is not supplied; the database generates it.
            var query = @"
                INSERT INTO DeploymentConfigurations (
                    ScheduleLevelId, ScheduleLevelPath, ClientName, TargetVersion,
                    CreatedDate, CreatedByUserId, StartDate, InterRingDelayHours,
                    MaxFailureRatePercent, StoreLevelIndex, DeviceType, Status, CurrentRing, TotalDevices,
                    UpdatedDevices, FailedDevices
                ) VALUES (
                    @ScheduleLevelId, @ScheduleLevelPath, @ClientName, @TargetVersion,
                    @CreatedDate, @CreatedByUserId, @StartDate, @InterRingDelayHours,
                    @MaxFailureRatePercent, @StoreLevelIndex, @DeviceType, @Status, @CurrentRing, @TotalDevices,
                    @UpdatedDevices, @FailedDevices
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ScheduleLevelId", config.ScheduleLevelId);
            // The cast to object lets ?? pick DBNull; a plain C# null would leave the parameter
            // unsent and SQL Server would reject the batch for a missing parameter.
            command.Parameters.AddWithValue("@ScheduleLevelPath", config.ScheduleLevelPath ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ClientName", config.ClientName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@TargetVersion", config.TargetVersion);
            command.Parameters.AddWithValue("@CreatedDate", config.CreatedDate);
            command.Parameters.AddWithValue("@CreatedByUserId", config.CreatedByUserId);
            // StartDate is nullable here; a null start date becomes a NULL column, and
            // MapReaderToConfiguration maps it back to null.
            command.Parameters.AddWithValue("@StartDate", config.StartDate ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@InterRingDelayHours", config.InterRingDelayHours);
            command.Parameters.AddWithValue("@MaxFailureRatePercent", config.MaxFailureRatePercent);
            command.Parameters.AddWithValue("@StoreLevelIndex", config.StoreLevelIndex);
            command.Parameters.AddWithValue("@DeviceType", config.DeviceType);
            // A null Status is stored as "Draft" rather than NULL.
            command.Parameters.AddWithValue("@Status", config.Status ?? "Draft");
            command.Parameters.AddWithValue("@CurrentRing", config.CurrentRing ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@TotalDevices", config.TotalDevices);
            command.Parameters.AddWithValue("@UpdatedDevices", config.UpdatedDevices);
            command.Parameters.AddWithValue("@FailedDevices", config.FailedDevices);

            var result = await command.ExecuteScalarAsync();
            // The scalar is the new Id; callers use it since config.Id is not updated by this
            // method.
            return Convert.ToInt32(result);
        }

        public async Task<bool> UpdateConfigurationAsync(DeploymentConfiguration config)
        {
            // CreatedDate and CreatedByUserId are left out, so they keep their insert-time values
            // whatever the object holds. Every other column is overwritten, so a partly filled
            // object turns its null fields into NULL and its null Status into "Draft".
            var query = @"
                UPDATE DeploymentConfigurations SET
                    ScheduleLevelId = @ScheduleLevelId,
                    ScheduleLevelPath = @ScheduleLevelPath,
                    ClientName = @ClientName,
                    TargetVersion = @TargetVersion,
                    StartDate = @StartDate,
                    InterRingDelayHours = @InterRingDelayHours,
                    MaxFailureRatePercent = @MaxFailureRatePercent,
                    StoreLevelIndex = @StoreLevelIndex,
                    DeviceType = @DeviceType,
                    Status = @Status,
                    CurrentRing = @CurrentRing,
                    TotalDevices = @TotalDevices,
                    UpdatedDevices = @UpdatedDevices,
                    FailedDevices = @FailedDevices
                WHERE Id = @Id";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@Id", config.Id);
            command.Parameters.AddWithValue("@ScheduleLevelId", config.ScheduleLevelId);
            command.Parameters.AddWithValue("@ScheduleLevelPath", config.ScheduleLevelPath ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ClientName", config.ClientName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@TargetVersion", config.TargetVersion);
            command.Parameters.AddWithValue("@StartDate", config.StartDate ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@InterRingDelayHours", config.InterRingDelayHours);
            command.Parameters.AddWithValue("@MaxFailureRatePercent", config.MaxFailureRatePercent);
            command.Parameters.AddWithValue("@StoreLevelIndex", config.StoreLevelIndex);
            command.Parameters.AddWithValue("@DeviceType", config.DeviceType);
            command.Parameters.AddWithValue("@Status", config.Status ?? "Draft");
            command.Parameters.AddWithValue("@CurrentRing", config.CurrentRing ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@TotalDevices", config.TotalDevices);
            command.Parameters.AddWithValue("@UpdatedDevices", config.UpdatedDevices);
            command.Parameters.AddWithValue("@FailedDevices", config.FailedDevices);

            // Counts rows matched by Id; triggers on the table could alter this count.
            var rows = await command.ExecuteNonQueryAsync();
            // False means no row had this Id, for example one already deleted; nothing is inserted
            // in that case.
            return rows > 0;
        }

        public async Task<bool> DeleteConfigurationAsync(int id)
        {
            var query = @"DELETE FROM DeploymentConfigurations WHERE Id = @Id";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@Id", id);

            var rows = await command.ExecuteNonQueryAsync();
            // True when at least one row was removed; false when the Id did not exist.
            return rows > 0;
        }

        /// <summary>
        /// Builds an object from the reader's current row, so the caller must have called ReadAsync
        /// and got true first. Only ScheduleLevelPath, ClientName, StartDate and CurrentRing are
        /// checked for NULL; a NULL in any other column throws, and a column whose SQL type differs
        /// from the getter, such as a non-decimal MaxFailureRatePercent, throws
        /// InvalidCastException.
        /// </summary>
        private DeploymentConfiguration MapReaderToConfiguration(SqlDataReader reader)
        {
            return new DeploymentConfiguration
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                ScheduleLevelId = reader.GetInt32(reader.GetOrdinal("ScheduleLevelId")),
                ScheduleLevelPath = reader.IsDBNull(reader.GetOrdinal("ScheduleLevelPath")) ? null : reader.GetString(reader.GetOrdinal("ScheduleLevelPath")),
                ClientName = reader.IsDBNull(reader.GetOrdinal("ClientName")) ? null : reader.GetString(reader.GetOrdinal("ClientName")),
                TargetVersion = reader.GetString(reader.GetOrdinal("TargetVersion")),
                CreatedDate = reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                CreatedByUserId = reader.GetInt32(reader.GetOrdinal("CreatedByUserId")),
                StartDate = reader.IsDBNull(reader.GetOrdinal("StartDate")) ? null : reader.GetDateTime(reader.GetOrdinal("StartDate")),
                InterRingDelayHours = reader.GetInt32(reader.GetOrdinal("InterRingDelayHours")),
                MaxFailureRatePercent = reader.GetDecimal(reader.GetOrdinal("MaxFailureRatePercent")),
                StoreLevelIndex = reader.GetInt32(reader.GetOrdinal("StoreLevelIndex")),
                DeviceType = reader.GetInt32(reader.GetOrdinal("DeviceType")),
                Status = reader.GetString(reader.GetOrdinal("Status")),
                CurrentRing = reader.IsDBNull(reader.GetOrdinal("CurrentRing")) ? null : reader.GetInt32(reader.GetOrdinal("CurrentRing")),
                TotalDevices = reader.GetInt32(reader.GetOrdinal("TotalDevices")),
                UpdatedDevices = reader.GetInt32(reader.GetOrdinal("UpdatedDevices")),
                FailedDevices = reader.GetInt32(reader.GetOrdinal("FailedDevices"))
            };
        }
    }
}
