/*
 * Stores and reads devices in a Computers table and short-lived pairing codes in a
 * DeviceRegistrationCodes table on SQL Server, using the device connection string from
 * configuration. Each public method opens its own SqlConnection, runs one or a few parameterized
 * commands and disposes the connection when it returns, so no connection or transaction is shared
 * between calls. Every device query selects all columns and passes each row through
 * MapReaderToDevice. Errors raised inside the try blocks are logged and turned into a neutral
 * result (null, false, 0 or the list built so far), while argument checks placed before the try
 * still throw. Pairing codes are created with status 0 by GenerateRegistrationCodeAsync, listed by
 * GetPendingDeviceRegistrationsAsync, set to status 1 by CompleteDeviceRegistrationAsync, and
 * deleted once expired by CleanupExpiredRegistrationCodesAsync if they are still at status 0.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    /// <summary>
    /// Instances hold only read-only values set in the constructor, so they keep no state between
    /// calls, and each call works on a fresh connection.
    /// </summary>
    public class DeviceRepository : IDeviceRepository
    {
        /// <summary>
        /// Used by every write and by every method that touches DeviceRegistrationCodes.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Used by the device read methods. The constructor copies the same value from
        /// _connectionString, so reads and writes reach the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<DeviceRepository> _logger;
        /// <summary>
        /// Taken from the configuration's CompanyDevicesId and written into each new registration
        /// code. Device inserts instead take their company from the Device passed in.
        /// </summary>
        private readonly int _companyId;

        /// <summary>
        /// Throws ArgumentNullException when the device connection string or the logger is null.
        /// The parameter name reported for the connection string is DeviceConnectionString.
        /// </summary>
        public DeviceRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<DeviceRepository> logger)
        {
            _connectionString = tvToolsConfiguration.DeviceConnectionString
                ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _connectionStringRead = _connectionString;
            _companyId = tvToolsConfiguration.CompanyDevicesId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Retrieves a device by its ID
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <returns>Device or null if not found</returns>
        public async Task<Device?> GetByIdAsync(int id)
        {
            using SqlConnection connection = new SqlConnection(_connectionStringRead);

            // Opening the connection is inside the try, so an unreachable server is logged and
            // returns null, the same value as a missing device.
            try
            {
                await connection.OpenAsync();

                // counterID is the key column that MapReaderToDevice copies into Device.Id.
                string query = "SELECT * FROM Computers WHERE counterID = @Id";

                using SqlCommand command = new SqlCommand(query, connection);
                // AddWithValue infers the SQL type from the CLR value, so an int argument is sent
                // as an int parameter.
                command.Parameters.AddWithValue("@Id", id);

                using SqlDataReader reader = await command.ExecuteReaderAsync();

                // Only the first row is read. Any further rows with the same counterID are
                // ignored.
                if (await reader.ReadAsync())
                {
                    return MapReaderToDevice(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                // The id is logged as a structured property, and the exception message is logged
                // again next to the exception.
                _logger.LogError(ex, "Error retrieving device with ID {Id}: {Message}", id, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Retrieves a device by its ID and machine code
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="machineCode">Machine code to verify</param>
        /// <returns>Device or null if not found or machine code doesn't match</returns>
        public async Task<Device?> GetByIdAndMachineCodeAsync(int id, string machineCode)
        {
            // An empty string is rejected as well as null, and either one throws before any
            // connection is created.
            if (string.IsNullOrEmpty(machineCode))
                throw new ArgumentNullException(nameof(machineCode));

            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Both values must match on the same row. A correct id with the wrong machine code
                // returns null, just like an unknown id.
                string query = "SELECT * FROM Computers WHERE counterID = @Id AND machineCode = @MachineCode";
                
                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Id", id);
                // A string value becomes an nvarchar parameter through AddWithValue.
                command.Parameters.AddWithValue("@MachineCode", machineCode);
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                
                if (await reader.ReadAsync())
                {
                    return MapReaderToDevice(reader);
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // Errors here give null, which the caller cannot tell apart from a failed match.
                _logger.LogError(ex, "Error retrieving device with ID {Id} and machineCode {MachineCode}: {Message}", 
                    id, machineCode, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks if a device with the given name already exists
        /// </summary>
        /// <param name="name">Device name to check</param>
        /// <param name="excludeId">Optional device ID to exclude from the check</param>
        /// <returns>True if a device with the name exists, otherwise false</returns>
        public async Task<bool> DoesDeviceNameExistAsync(string name, int excludeId = 0)
        {
            // Null or empty names throw ArgumentNullException before the database is contacted.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                // The COLLATE clause forces case-insensitive matching whatever the column's own
                // collation is. So "LOBBY" matches a stored "Lobby".
                await connection.OpenAsync();

                // Query with CI_AS suffix for case-insensitive accent-sensitive comparison
                string query = "SELECT COUNT(counterID) FROM Computers WHERE PCName COLLATE SQL_Latin1_General_CP1_CI_AS = @Name";

                // A positive excludeId drops that row from the count, so a device keeping or
                // re-casing its own name does not clash with itself. For example, device 7 named
                // "Lobby" checked with "lobby" and excludeId 7 counts 0 when no other device uses
                // the name. Zero or a negative value means no exclusion.
                if (excludeId > 0)
                    query += " AND counterID != @ExcludeId";

                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Name", name);

                // The parameter is added under the same condition as its SQL clause. The two
                // checks must stay in step, or the command would reference an undefined parameter.
                if (excludeId > 0)
                    command.Parameters.AddWithValue("@ExcludeId", excludeId);

                object? result = await command.ExecuteScalarAsync();

                // A count of 1 or more means the name is taken. A null or DBNull scalar is treated
                // as not taken.
                return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if device name {Name} exists: {Message}", name, ex.Message);
                // A failed query also returns false, the same answer as a free name.
                return false;
            }
        }

        /// <summary>
        /// Finds a device by name and type
        /// </summary>
        /// <param name="name">Device name</param>
        /// <param name="type">Device type</param>
        /// <returns>Device or null if not found</returns>
        public async Task<Device?> FindByNameAndTypeAsync(string name, int type)
        {
            // Null or empty names throw before any connection is opened.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();

                // There is no COLLATE clause here, so the match follows the PCName column's own
                // collation. That can differ from the case-insensitive rule used by
                // DoesDeviceNameExistAsync.
                string query = "SELECT * FROM Computers WHERE PCName = @Name AND type = @Type";

                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Name", name);
                command.Parameters.AddWithValue("@Type", type);

                using SqlDataReader reader = await command.ExecuteReaderAsync();

                // When several devices share the name and type, only the first row the server
                // returns is used, and no ORDER BY fixes which one.
                if (await reader.ReadAsync())
                {
                    return MapReaderToDevice(reader);
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding device by name {Name} and type {Type}: {Message}", 
                    name, type, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets all devices
        /// </summary>
        /// <returns>List of devices</returns>
        public async Task<List<Device>> GetAllAsync()
        {
            // The list is created before the try so the catch can return whatever rows were mapped
            // before the error.
            var result = new List<Device>();
            
            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Rows come back sorted by PCName under the column's collation.
                string query = "SELECT * FROM Computers ORDER BY PCName";
                
                using SqlCommand command = new SqlCommand(query, connection);
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    result.Add(MapReaderToDevice(reader));
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all devices: {Message}", ex.Message);
                // This can be a partial list, and it carries no sign that it is incomplete.
                return result;
            }
        }

        /// <summary>
        /// Counts devices by type
        /// </summary>
        /// <param name="type">Device type</param>
        /// <returns>Count of devices with the specified type</returns>
        public async Task<int> CountByTypeAsync(int type)
        {
            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                string query = "SELECT COUNT(counterID) FROM Computers WHERE type = @Type";
                
                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Type", type);
                
                object? result = await command.ExecuteScalarAsync();
                
                // COUNT yields 0 for a type that has no devices. The null checks only guard
                // against an unexpected empty scalar.
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting devices by type {Type}: {Message}", type, ex.Message);
                // Errors are reported as a count of 0.
                return 0;
            }
        }

        /// <summary>
        /// Gets devices by company IDs
        /// </summary>
        /// <param name="companyIds">Array of company IDs to filter by</param>
        /// <returns>List of devices belonging to the specified companies</returns>
        public async Task<List<Device>> GetByCompanyIdsAsync(int[] companyIds)
        {
            // Null or empty arrays throw ArgumentException before the connection opens. The catch
            // below never sees them.
            if (companyIds == null || companyIds.Length == 0)
                throw new ArgumentException("Company IDs must be provided", nameof(companyIds));
            
            var result = new List<Device>();
            
            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                // One connection serves every query in the loop, so all of them run on the same
                // session.
                await connection.OpenAsync();
                
                // Execute individual queries for each company ID
                foreach (var companyId in companyIds)
                {
                    // One query runs per id, and the results are appended in array order. Each
                    // company's block is sorted by PCName, but the whole list is not. Repeated ids
                    // return the same devices again: [3, 5, 3] yields company 3's devices, then
                    // company 5's, then company 3's a second time.
                    string query = "SELECT * FROM Computers WHERE company_ID = @CompanyId ORDER BY PCName";
                    
                    using SqlCommand command = new SqlCommand(query, connection);
                    // A fresh command and parameter are created on each pass. The using
                    // declarations dispose them at the end of the iteration.
                    command.Parameters.AddWithValue("@CompanyId", companyId);
                    
                    using SqlDataReader reader = await command.ExecuteReaderAsync();
                    
                    // The reader is disposed at the end of each iteration before the next command
                    // runs. A connection without MARS cannot have two open readers.
                    while (await reader.ReadAsync())
                    {
                        result.Add(MapReaderToDevice(reader));
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting devices for companies: {Message}", ex.Message);
                // If a later company's query fails, the devices already read for earlier companies
                // are still returned.
                return result;
            }
        }

        /// <summary>
        /// Matches on the integer Level column. The schedule level name kept in S1 plays no part in
        /// this match.
        /// </summary>
        public async Task<List<Device>> FindByScheduleLevelAsync(int scheduleLevel)
        {
            var result = new List<Device>();
            
            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // No ORDER BY, so the row order is whatever the server returns.
                string query = "SELECT * FROM Computers WHERE Level = @Level";
                
                using SqlCommand command = new SqlCommand(query, connection);
                // The int argument is compared directly with Level. A device whose Level is NULL
                // never matches.
                command.Parameters.AddWithValue("@Level", scheduleLevel);
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    result.Add(MapReaderToDevice(reader));
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding devices by schedule level {Level}: {Message}", 
                    scheduleLevel, ex.Message);
                // The list may hold the rows mapped before the failure.
                return result;
            }
        }

        /// <summary>
        /// Null or empty id lists return an empty list at once without opening a connection.
        /// </summary>
        public async Task<List<Device>> FindByIdsAsync(List<int> ids)
        {
            var result = new List<Device>();
            
            if (ids == null || !ids.Any())
                return result;
            
            using SqlConnection connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Tạo parameter placeholders: @Id0, @Id1, @Id2, ...
                var parameterNames = new List<string>();
                // The command is created without text because its parameter names are produced in
                // the loop below. The text is attached only after the IN list is known.
                var command = new SqlCommand();
                command.Connection = connection;
                
                // Each id gets its own numbered parameter. For ids [4, 9, 4] the loop adds @Id0=4,
                // @Id1=9 and @Id2=4, and the query becomes IN (@Id0,@Id1,@Id2). Device 4 comes
                // back once, because IN matches each row once.
                for (int i = 0; i < ids.Count; i++)
                {
                    string paramName = $"@Id{i}";
                    parameterNames.Add(paramName);
                    command.Parameters.AddWithValue(paramName, ids[i]);
                }
                
                // Query với IN clause
                string query = $"SELECT * FROM Computers WHERE counterID IN ({string.Join(",", parameterNames)})";
                
                command.CommandText = query;
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                
                // There is no ORDER BY, so the results do not follow the order of the ids passed
                // in.
                while (await reader.ReadAsync())
                {
                    result.Add(MapReaderToDevice(reader));
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding devices by IDs: {Message}", ex.Message);
                // An empty or partial list is returned on error.
                return result;
            }
        }

        /// <summary>
        /// Inserts a new device
        /// </summary>
        /// <param name="device">Device to insert</param>
        /// <returns>ID of the new device</returns>
        public async Task<int> InsertAsync(Device device)
        {
            // A null device throws before a connection is created.
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // The INSERT and SCOPE_IDENTITY run in one batch on one connection. The value
                // returned is therefore the identity made by this INSERT in this scope. Only five
                // columns are written, and the rest take the table's defaults or NULL.
                string query = @"
                    INSERT INTO Computers
                    (PCName, machineCode, type, company_ID, S1)
                    VALUES
                    (@PCName, @MachineCode, @Type, @CompanyId, @ScheduleLevel);
                    SELECT SCOPE_IDENTITY();";
                
                using SqlCommand command = new SqlCommand(query, connection);
                // Name and MachineCode are passed as they stand, with no DBNull substitution like
                // the one used for ScheduleLevel.
                command.Parameters.AddWithValue("@PCName", device.Name);
                command.Parameters.AddWithValue("@MachineCode", device.MachineCode);
                command.Parameters.AddWithValue("@Type", device.Type);
                command.Parameters.AddWithValue("@CompanyId", device.CompanyId);
                // The device's ScheduleLevel string is stored in column S1, which
                // MapReaderToDevice reads back into ScheduleLevel.
                command.Parameters.AddWithValue("@ScheduleLevel", device.ScheduleLevel ?? (object)DBNull.Value);
                
                // SCOPE_IDENTITY returns a numeric value, and Convert.ToInt32 turns it into an
                // int.
                object? result = await command.ExecuteScalarAsync();
                
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                
                // 0 means no id was produced, and the catch also returns 0. Callers must treat 0
                // as failure.
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting device {DeviceName}: {Message}", device.Name, ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Updates an existing device
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <returns>True if successful, otherwise false</returns>
        public async Task<bool> UpdateAsync(Device device)
        {
            // A null device or an Id of 0 or less throws ArgumentException before anything runs.
            if (device == null || device.Id <= 0)
                throw new ArgumentException("Device must be valid with a positive ID", nameof(device));

            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Every listed column is overwritten from the Device. Any property left null on
                // the object becomes NULL in the row, so a partial change needs a fully loaded
                // device.
                string query = @"
                    UPDATE Computers SET 
                    PCName = @PCName,
                    machineCode = @MachineCode,
                    type = @Type,
                    company_ID = @CompanyId,
                    Description = @Description,
                    MaintenanceType = @MaintenanceType,
                    MaintenanceLogin = @MaintenanceLogin,
                    MaintenancePassword = @MaintenancePassword,
                    MaintenanceName = @MaintenanceName,
                    S1 = @S1,
                    S2 = @S2,
                    S3 = @S3,
                    S4 = @S4,
                    S5 = @S5,
                    S6 = @S6,
                    Level = @Level
                    WHERE counterID = @Id";

                using SqlCommand command = new SqlCommand(query, connection);
                // Always include parameters
                command.Parameters.AddWithValue("@Id", device.Id);
                // Nullable properties are turned into DBNull so the parameter carries a SQL NULL.
                command.Parameters.AddWithValue("@PCName", device.Name ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MachineCode", device.MachineCode ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Type", device.Type);
                command.Parameters.AddWithValue("@CompanyId", device.CompanyId);
                command.Parameters.AddWithValue("@Description", device.Description ?? (object)DBNull.Value);
                // MaintenanceType, Type, CompanyId and Level are non-null ints here, so they need
                // no DBNull handling.
                command.Parameters.AddWithValue("@MaintenanceType", device.MaintenanceType);
                command.Parameters.AddWithValue("@MaintenanceLogin", device.MaintenanceLogin ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MaintenancePassword", device.MaintenancePassword ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@MaintenanceName", device.MaintenanceName ?? (object)DBNull.Value);
                // S1 to S6 take the same properties that MapReaderToDevice reads from them, so a
                // device read and written back keeps its values.
                command.Parameters.AddWithValue("@S1", device.ScheduleLevel ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@S2", device.CustomField2 ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@S3", device.LastActivityDate ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@S4", device.ConnectionInfo ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@S5", device.DeviceInfo ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@S6", device.CustomField6 ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Level", device.Level);

                // Reports the number of rows the UPDATE changed.
                int result = await command.ExecuteNonQueryAsync();

                // An unknown Id changes no rows, so the method returns false.
                return result > 0;
            }
            catch (Exception ex)
            {
                // Errors return false, the same value as an unknown Id.
                _logger.LogError(ex, "Error updating device {DeviceId}: {Message}", device.Id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates a device's name
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="name">New name</param>
        /// <returns>True if successful, otherwise false</returns>
        public async Task<bool> UpdateNameAsync(int id, string name)
        {
            // A non-positive id throws ArgumentException, and an empty or null name throws
            // ArgumentNullException. Both checks happen before the connection opens.
            if (id <= 0)
                throw new ArgumentException("Device ID must be positive", nameof(id));
                
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // No duplicate check runs here. DoesDeviceNameExistAsync with excludeId set to
                // this id performs the matching check.
                string query = "UPDATE Computers SET PCName = @PCName WHERE counterID = @Id";
                
                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@PCName", name);
                
                int result = await command.ExecuteNonQueryAsync();
                
                // False means no row has this counterID, or the update failed.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating device name for ID {DeviceId}: {Message}", id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates a device's schedule level
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="level">Level number</param>
        /// <param name="levelName">Level name</param>
        /// <returns>True if successful, otherwise false</returns>
        public async Task<bool> UpdateScheduleLevelAsync(int id, int level, string levelName)
        {
            // Only the id is validated. Any level number is accepted, and a null levelName is
            // stored as NULL.
            if (id <= 0)
                throw new ArgumentException("Device ID must be positive", nameof(id));

            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // The number goes to Level and the name to S1 in one statement, so both change
                // together or neither does.
                string query = "UPDATE Computers SET Level = @Level, S1 = @LevelName WHERE counterID = @Id";
                
                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@Level", level);
                // levelName is nullable in effect. DBNull keeps the parameter defined when it is
                // null.
                command.Parameters.AddWithValue("@LevelName", levelName ?? (object)DBNull.Value);
                
                int result = await command.ExecuteNonQueryAsync();
                
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating schedule level for device ID {DeviceId}: {Message}", 
                    id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates a device's last activity timestamp
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="stopped">Whether the player was stopped</param>
        /// <returns>True if successful, otherwise false</returns>
        public async Task<bool> UpdateLastActivityAsync(int id, bool stopped)
        {
            // A non-positive id throws ArgumentException before the connection is created.
            if (id <= 0)
                throw new ArgumentException("Device ID must be positive", nameof(id));

            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Get current time in format dd-MM-yyyy HH:mm
                string activityDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm", 
                    new System.Globalization.CultureInfo("fr-FR"));
                
                // A stopped player gets ", Stop" appended, for example 05-03-YYYY 14:07, Stop.
                // Readers of S3 must allow for both forms.
                if (stopped)
                    activityDate += ", Stop";
                
                // S3 is the column MapReaderToDevice exposes as LastActivityDate. It is stored as
                // text, not as a date type.
                string query = "UPDATE Computers SET S3 = @LastActivity WHERE counterID = @Id";
                
                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@LastActivity", activityDate);
                
                int result = await command.ExecuteNonQueryAsync();
                
                // False means the id matched no row, or the update failed.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating last activity for device ID {DeviceId}: {Message}", 
                    id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a SqlDataReader to a Device object
        /// </summary>
        /// <param name="reader">SqlDataReader with device data</param>
        /// <returns>Populated Device object</returns>
        private Device MapReaderToDevice(SqlDataReader reader)
        {
            // Columns are looked up by name, so any SELECT that returns them works whatever their
            // order. counterID, type and company_ID are read without a null check, so these must
            // be non-null int columns. NULL in MaintenanceType or Level becomes 0, and NULL in any
            // string column becomes null.
            return new Device
            {
                Id = reader.GetInt32(reader.GetOrdinal("counterID")),
                Name = reader.IsDBNull(reader.GetOrdinal("PCName")) ? null : reader.GetString(reader.GetOrdinal("PCName")),
                MachineCode = reader.IsDBNull(reader.GetOrdinal("machineCode")) ? null : reader.GetString(reader.GetOrdinal("machineCode")),
                Type = reader.GetInt32(reader.GetOrdinal("type")),
                CompanyId = reader.GetInt32(reader.GetOrdinal("company_ID")),
                Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? null : reader.GetString(reader.GetOrdinal("Description")),
                MaintenanceType = reader.IsDBNull(reader.GetOrdinal("MaintenanceType")) ? 0 : reader.GetInt32(reader.GetOrdinal("MaintenanceType")),
                MaintenanceLogin = reader.IsDBNull(reader.GetOrdinal("MaintenanceLogin")) ? null : reader.GetString(reader.GetOrdinal("MaintenanceLogin")),
                MaintenancePassword = reader.IsDBNull(reader.GetOrdinal("MaintenancePassword")) ? null : reader.GetString(reader.GetOrdinal("MaintenancePassword")),
                MaintenanceName = reader.IsDBNull(reader.GetOrdinal("MaintenanceName")) ? null : reader.GetString(reader.GetOrdinal("MaintenanceName")),
                ScheduleLevel = reader.IsDBNull(reader.GetOrdinal("S1")) ? null : reader.GetString(reader.GetOrdinal("S1")),
                CustomField2 = reader.IsDBNull(reader.GetOrdinal("S2")) ? null : reader.GetString(reader.GetOrdinal("S2")),
                LastActivityDate = reader.IsDBNull(reader.GetOrdinal("S3")) ? null : reader.GetString(reader.GetOrdinal("S3")),
                ConnectionInfo = reader.IsDBNull(reader.GetOrdinal("S4")) ? null : reader.GetString(reader.GetOrdinal("S4")),
                DeviceInfo = reader.IsDBNull(reader.GetOrdinal("S5")) ? null : reader.GetString(reader.GetOrdinal("S5")),
                CustomField6 = reader.IsDBNull(reader.GetOrdinal("S6")) ? null : reader.GetString(reader.GetOrdinal("S6")),
                Level = reader.IsDBNull(reader.GetOrdinal("Level")) ? 0 : reader.GetInt32(reader.GetOrdinal("Level"))
            };
        }

        /// <summary>
        /// Generates a new registration code for device pairing
        /// </summary>
        /// <param name="machineCode">Machine code to associate with this registration</param>
        /// <param name="ipAddress">IP address of the device</param>
        /// <param name="deviceType">Device type</param>
        /// <param name="ScheduleLevelId">Schedule level ID (0 if none)</param>
        /// <param name="ScheduleLevelName">Schedule level name</param>
        /// <param name="DeviceName">Optional device name</param>
        /// <param name="expirationMinutes">Minutes until code expires (default: 15)</param>
        /// <returns>Generated registration code or null if failed</returns>
        public async Task<string?> GenerateRegistrationCodeAsync(string machineCode, string ipAddress,
            int deviceType, int ScheduleLevelId, string ScheduleLevelName, string DeviceName, int expirationMinutes = 15)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);

            // The delete, the uniqueness checks and the insert all share this connection, but they
            // run without a transaction.
            try
            {
                // Nothing validates the arguments first, so a null machineCode or ipAddress
                // reaches the SQL commands unchanged.
                await connection.OpenAsync();

                // Delete any existing codes for this machine
                string deleteQuery = @"
    DELETE FROM DeviceRegistrationCodes 
    WHERE MachineCode = @machineCode";

                // The delete has no status filter. It removes every earlier row for this machine
                // code, both pending and validated, so a new request replaces them.
                using (SqlCommand deleteCmd = new SqlCommand(deleteQuery, connection))
                {
                    deleteCmd.Parameters.AddWithValue("@machineCode", machineCode);
                    await deleteCmd.ExecuteNonQueryAsync();
                }

                // Generate code
                string code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();

                // Check code uniqueness
                string checkQuery = "SELECT COUNT(*) FROM DeviceRegistrationCodes WHERE RegistrationCode = @code";

                // RandomNumberGenerator.GetInt32 excludes its upper bound, so codes fall between
                // 100000 and 999998 and always have six digits.
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, connection))
                {
                    checkCmd.Parameters.AddWithValue("@code", code);

                    // COUNT(*) always returns a value, so Convert.ToInt32 gets a number here.
                    int exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());

                    // New codes are drawn until one matches no row in the table. Expired and
                    // validated rows count too, because the query filters on nothing else.
                    while (exists > 0)
                    {
                        code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                        // The old parameter is removed before the new code is added, so the
                        // command holds a single @code.
                        checkCmd.Parameters.Clear();
                        checkCmd.Parameters.AddWithValue("@code", code);
                        exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
                    }

                    // Both timestamps are UTC. GetPendingDeviceRegistrationsAsync and
                    // CleanupExpiredRegistrationCodesAsync compare ExpiresAt with DateTime.UtcNow,
                    // so this must stay UTC.
                    DateTime now = DateTime.UtcNow;
                    // With the default of 15, the code expires 15 minutes after creation. A zero
                    // or negative value makes it expired at once.
                    DateTime expiresAt = now.AddMinutes(expirationMinutes);

                    // Build dynamic parameters
                    var parameterNames = new StringBuilder();
                    var parameterValues = new StringBuilder();

                    // Status is written as the literal 0, the value that
                    // GetPendingDeviceRegistrationsAsync lists as pending and cleanup may delete.
                    parameterNames.Append("RegistrationCode, MachineCode, IPAddress, CreatedAt, ExpiresAt, Status, CompanyId, DeviceType");
                    parameterValues.Append("@code, @machineCode, @ipAddress, @createdAt, @expiresAt, 0, @companyId, @deviceType");

                    // Add ScheduleLevel if provided
                    if (ScheduleLevelId != 0)
                    {
                        // The column list and the value list grow in the same order. Any new
                        // optional column must be appended to both at the same point.
                        parameterNames.Append(", ScheduleLevelId, ScheduleLevelName");
                        parameterValues.Append(", @scheduleLevelId, @scheduleLevelName");
                    }

                    // Add DeviceName if provided
                    bool hasDeviceName = !string.IsNullOrWhiteSpace(DeviceName);
                    // A name that is null, empty or only whitespace counts as absent, and no
                    // DeviceName column is written.
                    if (hasDeviceName)
                    {
                        parameterNames.Append(", DeviceName");
                        parameterValues.Append(", @deviceName");
                    }

                    // Only fixed column and parameter names built above enter the SQL text. Every
                    // caller value travels as a parameter.
                    string insertQuery = $@"
    INSERT INTO DeviceRegistrationCodes (
        {parameterNames}
    ) VALUES (
        {parameterValues}
    )";

                    using (SqlCommand insertCmd = new SqlCommand(insertQuery, connection))
                    {
                        insertCmd.Parameters.AddWithValue("@code", code);
                        insertCmd.Parameters.AddWithValue("@machineCode", machineCode);
                        insertCmd.Parameters.AddWithValue("@ipAddress", ipAddress);
                        insertCmd.Parameters.AddWithValue("@createdAt", now);
                        insertCmd.Parameters.AddWithValue("@expiresAt", expiresAt);
                        insertCmd.Parameters.AddWithValue("@deviceType", deviceType);
                        // The company always comes from configuration, not from the caller.
                        insertCmd.Parameters.AddWithValue("@companyId", _companyId);

                        if (ScheduleLevelId != 0)
                        {
                            insertCmd.Parameters.AddWithValue("@scheduleLevelId", ScheduleLevelId);
                            // When a level id is given, a null level name is stored as an empty
                            // string rather than NULL.
                            insertCmd.Parameters.AddWithValue("@scheduleLevelName", ScheduleLevelName ?? string.Empty);
                        }

                        if (hasDeviceName)
                        {
                            insertCmd.Parameters.AddWithValue("@deviceName", DeviceName);
                        }

                        int rowsAffected = await insertCmd.ExecuteNonQueryAsync();

                        // A successful single-row insert affects one row. Zero rows falls through
                        // to the null return.
                        if (rowsAffected > 0)
                        {
                            string logMessage = "Generated registration code {Code} for machine {MachineCode} of type {DeviceType}";
                            var logParams = new List<object> { code, machineCode, deviceType };

                            // Placeholders and values are added in the same order, so they pair up
                            // by position. With both extras present the template has five
                            // placeholders, filled by code, machine code, type, device name and
                            // level id.
                            if (hasDeviceName)
                            {
                                logMessage += " with name {DeviceName}";
                                logParams.Add(DeviceName);
                            }

                            if (ScheduleLevelId != 0)
                            {
                                logMessage += " and ScheduleLevel {ScheduleLevelId}";
                                logParams.Add(ScheduleLevelId);
                            }

                            // The array is passed as the params argument, so each element fills
                            // one placeholder.
                            _logger.LogInformation(logMessage, logParams.ToArray());
                            return code;
                        }

                        // Null here means the insert affected no rows. The previous codes for the
                        // machine have already been deleted by then.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GenerateRegistrationCodeAsync error: {Message}", ex.Message);
                // Any failure, including one during the initial delete, returns null.
                return null;
            }
        }
        /// <summary>
        /// Checks if a registration code exists in DeviceRegistrationCodes table
        /// </summary>
        /// <param name="registrationCode">Registration code to check</param>
        /// <returns>True if code exists, otherwise false</returns>
        public async Task<bool> DoesRegistrationCodeExistAsync(string registrationCode)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Counts rows with this code regardless of Status or ExpiresAt, so used and
                // expired codes still count as existing.
                string query = @"
                    SELECT COUNT(1) 
                    FROM DeviceRegistrationCodes 
                    WHERE RegistrationCode = @code";

                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@code", registrationCode);

                // COUNT(1) always yields a number, so the conversion does not meet a null.
                int count = Convert.ToInt32(await command.ExecuteScalarAsync());
                return count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DoesRegistrationCodeExistAsync error for code: {RegistrationCode}", registrationCode);
                // Errors return false, the same value as a code that does not exist.
                return false;
            }
        }

        /// <summary>
        /// Gets pending device registrations based on optional registration code filter
        /// </summary>
        /// <param name="registrationCode">Optional code to filter by</param>
        /// <param name="includeValidated">Whether to return validated registrations instead of pending ones</param>
        /// <returns>List of pending device registrations</returns>
        public async Task<List<PendingDeviceRegistration>> GetPendingDeviceRegistrationsAsync(
            string registrationCode = null, bool includeValidated = false)
        {
            // The list is declared outside the try, and the method returns it after the catch. An
            // error still yields the rows read before it.
            var result = new List<PendingDeviceRegistration>();

            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Write the query with all fields
                string query = @"
                    SELECT Id, RegistrationCode, MachineCode, IPAddress, CreatedAt, ExpiresAt,
                           DeviceType, DeviceName, ScheduleLevelId, ScheduleLevelName,
                           Status, CompanyId, ValidatedAt, DeviceId
                    FROM DeviceRegistrationCodes 
                    WHERE 1=1";

                // includeValidated switches between two disjoint sets. True returns only status 1
                // rows, not pending ones as well, and other status values are never returned.
                if (!includeValidated)
                {
                    // Pending registrations: Status=0 (registration code type)
                    query += " AND Status = 0";
                }
                else
                {
                    // Validated registrations: Status=1
                    query += " AND Status = 1";
                }

                // Always filter out expired codes
                query += " AND ExpiresAt > @now";

                // Filter by specific registration code if provided
                if (!string.IsNullOrEmpty(registrationCode))
                {
                    // An empty string is treated like null, so no code filter is added and every
                    // matching row is returned.
                    query += " AND RegistrationCode = @registrationCode";
                }

                // Newest codes come first.
                query += " ORDER BY CreatedAt DESC";

                // Add debug logging
                _logger.LogInformation("GetPendingDeviceRegistrationsAsync query=" + query);

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    // The cutoff is UTC to match the CreatedAt and ExpiresAt values written by
                    // GenerateRegistrationCodeAsync.
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow);

                    // The parameter is added under the same condition as its clause above, so the
                    // two stay in step.
                    if (!string.IsNullOrEmpty(registrationCode))
                    {
                        command.Parameters.AddWithValue("@registrationCode", registrationCode);
                    }

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The ordinals follow the column order of the SELECT list, so
                            // reordering that list means renumbering every index below. timeLeft
                            // uses a fresh UtcNow for each row, so rows read later show slightly
                            // less time.
                            var expiresAt = reader.GetDateTime(5);
                            var timeLeft = expiresAt - DateTime.UtcNow;

                            // Create the object with nullable handling
                            var registration = new PendingDeviceRegistration
                            {
                                id = reader.GetInt32(0),
                                registrationCode = reader.GetString(1),
                                machineCode = reader.IsDBNull(2) ? null : reader.GetString(2),
                                ipAddress = reader.IsDBNull(3) ? null : reader.GetString(3),
                                createdAt = reader.GetDateTime(4),
                                expiresAt = reader.GetDateTime(5),
                                timeLeftMinutes = Math.Round(timeLeft.TotalMinutes, 1),
                                deviceType = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                                deviceName = reader.IsDBNull(7) ? null : reader.GetString(7),
                                scheduleLevelId = reader.IsDBNull(8) ? (int?)null : reader.GetInt32(8),
                                scheduleLevelName = reader.IsDBNull(9) ? null : reader.GetString(9),
                                status = reader.GetInt32(10),
                                companyId = reader.GetInt32(11),
                                validatedAt = reader.IsDBNull(12) ? (DateTime?)null : reader.GetDateTime(12),
                                deviceId = reader.IsDBNull(13) ? (int?)null : reader.GetInt32(13)
                            };

                            // RegistrationCode, CreatedAt, ExpiresAt, Status and CompanyId are
                            // read without null checks, so a NULL in any of them ends the loop in
                            // the catch.
                            result.Add(registration);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and control falls through to the return below with the rows
                // collected so far.
                _logger.LogError(ex, "GetPendingDeviceRegistrationsAsync error: {Message}", ex.Message);

                // Add more context to the error message
                if (!string.IsNullOrEmpty(registrationCode))
                {
                    // Logged as a second entry so the code searched for is kept even when the
                    // exception message does not name it.
                    _logger.LogError("Was searching for registration code: {RegistrationCode}", registrationCode);
                }
            }

            // Returns an empty list when nothing matched or the query failed before reading any
            // row.
            return result;
        }

        /// <summary>
        /// Marks a registration code as used and associates it with a device
        /// </summary>
        /// <param name="registrationCode">Registration code</param>
        /// <param name="deviceId">ID of the device that used the code</param>
        /// <returns>True if successful</returns>
        public async Task<bool> CompleteDeviceRegistrationAsync(
            string registrationCode,
            int deviceId,
            string deviceName = null,
            int? scheduleLevelId = null,
            string scheduleLevelName = null)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                // Status, DeviceId and ValidatedAt are always set. The optional columns below are
                // set only when a value is supplied.
                await connection.OpenAsync();

                // Write SET clauses for the query
                string query = @"
    UPDATE DeviceRegistrationCodes 
    SET Status = 1, 
        DeviceId = @deviceId,
        ValidatedAt = @validatedAt";

                // Add DeviceName if provided
                if (!string.IsNullOrEmpty(deviceName))
                {
                    // A null or empty name leaves the stored DeviceName as it is, rather than
                    // clearing it.
                    query += ", DeviceName = @deviceName";
                }

                // Add ScheduleLevel if provided
                if (scheduleLevelId.HasValue)
                {
                    // A null scheduleLevelId keeps the stored value. Any supplied value, including
                    // 0, overwrites it.
                    query += ", ScheduleLevelId = @scheduleLevelId";
                }

                // Add ScheduleLevelName if provided
                if (!string.IsNullOrEmpty(scheduleLevelName))
                {
                    query += ", ScheduleLevelName = @scheduleLevelName";
                }

                // The row is matched on the code alone, with no check of Status or ExpiresAt. An
                // expired or already-validated code is updated the same way as a pending one.
                query += " WHERE RegistrationCode = @code";

                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@code", registrationCode);
                command.Parameters.AddWithValue("@deviceId", deviceId);
                // ValidatedAt is stored in UTC, like the other timestamps in this table.
                command.Parameters.AddWithValue("@validatedAt", DateTime.UtcNow);

                // Add parameters corresponding to the SET clauses
                if (!string.IsNullOrEmpty(deviceName))
                {
                    // Each parameter is added under the same condition as its SET clause, so the
                    // command never references a missing parameter.
                    command.Parameters.AddWithValue("@deviceName", deviceName);
                }

                if (scheduleLevelId.HasValue)
                {
                    command.Parameters.AddWithValue("@scheduleLevelId", scheduleLevelId.Value);
                }

                if (!string.IsNullOrEmpty(scheduleLevelName))
                {
                    command.Parameters.AddWithValue("@scheduleLevelName", scheduleLevelName);
                }

                // More than one row can change only if the table holds duplicate codes, which the
                // generator's uniqueness loop avoids.
                int result = await command.ExecuteNonQueryAsync();

                // Zero rows means no row carries this code, and the method returns false without
                // logging.
                if (result > 0)
                {
                    _logger.LogInformation(
                        "Registration completed for code {RegistrationCode}, device ID {DeviceId}, name {DeviceName}, scheduleLevel {ScheduleLevelId}",
                        registrationCode, deviceId, deviceName, scheduleLevelId);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Errors also return false, so the caller cannot tell a failure from an unknown
                // code.
                _logger.LogError(ex, "CompleteDeviceRegistrationAsync error: {Message}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Updates the status of a registration code
        /// </summary>
        /// <param name="registrationCode">Registration code</param>
        /// <param name="status">New status value</param>
        /// <returns>True if successful, otherwise false</returns>
        public async Task<bool> UpdateRegistrationCodeStatusAsync(string registrationCode, int status)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Any integer is written. Values other than 0 and 1 are neither listed by
                // GetPendingDeviceRegistrationsAsync nor deleted by cleanup.
                string query = @"
            UPDATE DeviceRegistrationCodes 
            SET Status = @status
            WHERE RegistrationCode = @code";

                using SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@code", registrationCode);
                command.Parameters.AddWithValue("@status", status);

                int result = await command.ExecuteNonQueryAsync();

                // A success is logged only when at least one row changed. An unknown code returns
                // false without logging.
                if (result > 0)
                {
                    _logger.LogInformation("Updated status to {Status} for registration code {RegistrationCode}",
                        status, registrationCode);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateRegistrationCodeStatusAsync error for code {RegistrationCode}: {Message}",
                    registrationCode, ex.Message);
                // Errors are logged together with the code and return false.
                return false;
            }
        }

        /// <summary>
        /// Removes expired registration codes from the database
        /// </summary>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task CleanupExpiredRegistrationCodesAsync()
        {
            using SqlConnection connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Only expired rows still at status 0 are removed, so validated rows stay. The
                // strict comparison means a row whose ExpiresAt equals now is neither listed as
                // pending nor deleted until a later run.
                string query = "DELETE FROM DeviceRegistrationCodes WHERE ExpiresAt < @now AND Status = 0";

                using SqlCommand command = new SqlCommand(query, connection);
                // UTC is used to match the ExpiresAt values written by
                // GenerateRegistrationCodeAsync.
                command.Parameters.AddWithValue("@now", DateTime.UtcNow);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // The count is logged even when it is 0, so every run leaves a log entry.
                _logger.LogInformation("Cleaned up {RowsAffected} expired device registration codes", rowsAffected);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the returned task completes normally.
                _logger.LogError(ex, "CleanupExpiredRegistrationCodesAsync error: {Message}", ex.Message);
            }
        }




    }
}
