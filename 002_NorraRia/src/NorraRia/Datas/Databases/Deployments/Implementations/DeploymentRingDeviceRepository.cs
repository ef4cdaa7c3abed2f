/*
 * Stores and reads the devices assigned to each numbered ring of a deployment configuration in the
 * DeploymentRingDevices table, and records a per-device update status. Each method opens its own
 * SqlConnection from the configured connection string and runs parameterised statements, so no
 * connection or transaction is shared between calls. Saving replaces a ring's set by first
 * deleting the ring's rows through the delete method and then inserting, and those two steps are
 * not atomic. Read and save failures are logged and rethrown, while the delete and status-update
 * methods log and return false instead.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Deployments.Interfaces;
using NorraRia.Datas.Databases.Deployments.Models;

namespace NorraRia.Datas.Databases.Deployments.Implementations;

public class DeploymentRingDeviceRepository : IDeploymentRingDeviceRepository
{
    private readonly string _connectionString;
    private readonly ILogger<DeploymentRingDeviceRepository> _logger;

    public DeploymentRingDeviceRepository(
        ITVToolsConfiguration tvToolsConfiguration,
        ILogger<DeploymentRingDeviceRepository> logger)
    {
        // Fails at construction rather than at first query: the ?? throws ArgumentNullException
        // both when the configuration object is null and when its ConnectionString is null, naming
        // the configuration parameter in either case.
        _connectionString = tvToolsConfiguration?.ConnectionString
            ?? throw new ArgumentNullException(nameof(tvToolsConfiguration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Replaces rather than appends. For example, if ring 2 of config 7 holds 5 rows and 3 devices
    /// are passed, the delete removes all 5 and three inserts follow. Passing null or an empty list
    /// just clears the ring.
    /// </summary>
    public async Task SaveRingDevicesAsync(int deploymentConfigId, int ringNumber, List<DeviceSelectionDto> devices)
    {
        try
        {
            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Saving {Count} devices for Ring{Ring} of config {ConfigId}",
                devices?.Count ?? 0, ringNumber, deploymentConfigId);

            // The delete method swallows its own errors and returns false. This check turns that
            // false into an exception, because inserting anyway would add the new rows alongside
            // the old ones. The outer catch logs it and rethrows.
            if (!await DeleteRingDevicesAsync(deploymentConfigId, ringNumber))
            {
                throw new InvalidOperationException(
                    $"Could not remove existing devices for Ring{ringNumber} of config {deploymentConfigId}");
            }

            if (devices == null || devices.Count == 0)
            {
                _logger.LogInformation("[DeploymentRingDeviceRepository] No devices to save for Ring{Ring}", ringNumber);
                return;
            }

            // AssignedDate is taken from the database server's GETDATE(), not from the application
            // clock.
            string insertQuery = @"
                    INSERT INTO DeploymentRingDevices (
                        DeploymentConfigId, RingNumber, DeviceId, DeviceName,
                        Brand, Hardware, DisplayFirmware, AssignedDate
                    ) VALUES (
                        @DeploymentConfigId, @RingNumber, @DeviceId, @DeviceName,
                        @Brand, @Hardware, @DisplayFirmware, GETDATE()
                    )";

            // One connection serves every insert, but each insert commits on its own. A failure
            // partway through the loop leaves the earlier rows saved while the previous rows are
            // already gone.
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            foreach (var device in devices)
            {
                // A new command is built for each device so that the parameter collection never
                // holds the same names twice.
                using var command = new SqlCommand(insertQuery, connection);
                command.Parameters.AddWithValue("@DeploymentConfigId", deploymentConfigId);
                command.Parameters.AddWithValue("@RingNumber", ringNumber);
                command.Parameters.AddWithValue("@DeviceId", device.Id);
                // Null text properties are sent as DBNull.Value, because a parameter whose value
                // is a C# null is treated as not supplied rather than as SQL NULL.
                command.Parameters.AddWithValue("@DeviceName", (object?)device.Name ?? DBNull.Value);
                command.Parameters.AddWithValue("@Brand", (object?)device.Brand ?? DBNull.Value);
                command.Parameters.AddWithValue("@Hardware", (object?)device.Hardware ?? DBNull.Value);
                command.Parameters.AddWithValue("@DisplayFirmware", (object?)device.DisplayFirmware ?? DBNull.Value);

                await command.ExecuteNonQueryAsync();
            }

            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Saved {Count} devices for Ring{Ring}",
                devices.Count, ringNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DeploymentRingDeviceRepository] Error saving devices for Ring{Ring}", ringNumber);
            throw;
        }
    }

    public async Task<List<DeviceSelectionDto>> GetRingDevicesAsync(int deploymentConfigId, int ringNumber)
    {
        try
        {
            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Loading devices for Ring{Ring} of config {ConfigId}",
                ringNumber, deploymentConfigId);

            // The LEFT JOIN keeps ring rows that have no matching Computers row, and COALESCE
            // gives those rows a State of 0. For example, a device 42 missing from Computers comes
            // back with State 0. Results are ordered by DeviceName.
            string query = @"
                    SELECT rd.DeviceId, rd.DeviceName, rd.Brand, rd.Hardware, rd.DisplayFirmware,
                           COALESCE(c.state, 0) AS State
                    FROM DeploymentRingDevices rd
                    LEFT JOIN Computers c ON rd.DeviceId = c.compteurLANVORIX
                    WHERE rd.DeploymentConfigId = @DeploymentConfigId AND rd.RingNumber = @RingNumber
                    ORDER BY rd.DeviceName";

            var devices = new List<DeviceSelectionDto>();

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeploymentConfigId", deploymentConfigId);
            command.Parameters.AddWithValue("@RingNumber", ringNumber);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // DeviceId and State are read with GetInt32 with no null check; State cannot be
                // null after the COALESCE. The four text columns map DBNull to null.
                devices.Add(new DeviceSelectionDto
                {
                    Id = reader.GetInt32(reader.GetOrdinal("DeviceId")),
                    Name = reader.IsDBNull(reader.GetOrdinal("DeviceName")) ? null : reader.GetString(reader.GetOrdinal("DeviceName")),
                    Brand = reader.IsDBNull(reader.GetOrdinal("Brand")) ? null : reader.GetString(reader.GetOrdinal("Brand")),
                    Hardware = reader.IsDBNull(reader.GetOrdinal("Hardware")) ? null : reader.GetString(reader.GetOrdinal("Hardware")),
                    DisplayFirmware = reader.IsDBNull(reader.GetOrdinal("DisplayFirmware")) ? null : reader.GetString(reader.GetOrdinal("DisplayFirmware")),
                    State = reader.GetInt32(reader.GetOrdinal("State"))
                });
            }

            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Loaded {Count} devices for Ring{Ring}",
                devices.Count, ringNumber);

            return devices;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DeploymentRingDeviceRepository] Error loading devices for Ring{Ring}", ringNumber);
            throw;
        }
    }

    /// <summary>
    /// Returns true whenever the statement runs, even if it deletes zero rows. It returns false
    /// only when an exception is caught. SaveRingDevicesAsync relies on this result to decide
    /// whether to continue.
    /// </summary>
    public async Task<bool> DeleteRingDevicesAsync(int deploymentConfigId, int ringNumber)
    {
        try
        {
            string query = @"
                    DELETE FROM DeploymentRingDevices
                    WHERE DeploymentConfigId = @DeploymentConfigId AND RingNumber = @RingNumber";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeploymentConfigId", deploymentConfigId);
            command.Parameters.AddWithValue("@RingNumber", ringNumber);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Deleted {Count} devices for Ring{Ring}",
                rowsAffected, ringNumber);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DeploymentRingDeviceRepository] Error deleting devices for Ring{Ring}", ringNumber);
            return false;
        }
    }

    /// <summary>
    /// Clears every ring of the configuration in a single statement. It follows the same
    /// convention: true on success regardless of the row count, and false after a logged exception.
    /// </summary>
    public async Task<bool> DeleteAllRingDevicesByConfigIdAsync(int deploymentConfigId)
    {
        try
        {
            string query = @"
                    DELETE FROM DeploymentRingDevices
                    WHERE DeploymentConfigId = @DeploymentConfigId";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeploymentConfigId", deploymentConfigId);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            _logger.LogInformation(
                "[DeploymentRingDeviceRepository] Deleted {Count} total devices for config {ConfigId}",
                rowsAffected, deploymentConfigId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DeploymentRingDeviceRepository] Error deleting all devices for config {ConfigId}",
                deploymentConfigId);
            return false;
        }
    }

    /// <summary>
    /// Returns true only when at least one row matches the configuration, ring and device. It
    /// returns false both when no row matches and when an exception occurs, so callers cannot tell
    /// the two apart. UpdateDate is set from the server's GETDATE().
    /// </summary>
    public async Task<bool> UpdateDeviceStatusAsync(int deploymentConfigId, int ringNumber, int deviceId, string status)
    {
        try
        {
            string query = @"
                    UPDATE DeploymentRingDevices
                    SET UpdateStatus = @Status, UpdateDate = GETDATE()
                    WHERE DeploymentConfigId = @DeploymentConfigId
                      AND RingNumber = @RingNumber
                      AND DeviceId = @DeviceId";

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeploymentConfigId", deploymentConfigId);
            command.Parameters.AddWithValue("@RingNumber", ringNumber);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            // A null status is written as SQL NULL, which clears any earlier status instead of
            // failing for an unsupplied parameter.
            command.Parameters.AddWithValue("@Status", (object?)status ?? DBNull.Value);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[DeploymentRingDeviceRepository] Error updating device status");
            return false;
        }
    }
}
