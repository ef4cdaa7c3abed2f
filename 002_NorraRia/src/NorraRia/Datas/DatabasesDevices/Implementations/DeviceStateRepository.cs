/*
 * Reads and writes rows of a SQL Server DeviceStates table that holds one state row per device,
 * including an XML StateData column whose root element is ExtraDeviceState. Each public method
 * opens its own SqlConnection, runs one or more parameterised commands with a 5-second timeout,
 * and disposes everything when it returns. Argument checks throw before any database work, while
 * database errors are caught, logged and turned into a fallback result: a default state, null, a
 * possibly partial collection, false or 0. The methods that return DeviceState all go through
 * MapReaderToDeviceState, so their SELECT lists must keep one shared column order.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    /// <summary>
    /// Has no state besides two connection strings and a logger, so one instance can serve
    /// concurrent calls, since every call creates and disposes its own connection, command and
    /// reader.
    /// </summary>
    public class DeviceStateRepository : IDeviceStateRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// Holds the same value as _connectionString; the query methods open connections with this
        /// field and the methods that modify rows use _connectionString.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<DeviceStateRepository> _logger;

        public DeviceStateRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<DeviceStateRepository> logger)
        {
            // A null DeviceConnectionString stops construction, so every later method can assume a
            // non-null connection string; the exception's parameter name is the property name,
            // "DeviceConnectionString".
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns the light PlayerPCState view of one device, with delay being the seconds elapsed
        /// since StartTime as computed by the server clock. A missing row and a database error
        /// produce the same result: a blank state carrying the requested id and delay 0, so callers
        /// never receive null and cannot tell the two cases apart.
        /// </summary>
        public async Task<PlayerPCState> GetDeviceStateAsync(int deviceId)
        {
            // Rejects zero and negative ids before a connection is opened, so the caller gets an
            // exception here rather than the silent default returned for database errors.
            if (deviceId <= 0)
            {
                throw new ArgumentException("Device ID must be greater than zero", nameof(deviceId));
            }

            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                // ISNULL turns NULL state columns into empty strings so reader.GetString never
                // sees DBNull, and the CASE yields 0 when StartTime is NULL; for example, a
                // StartTime 90 seconds before GETUTCDATE() gives delay 90. The mess column is
                // always the literal empty string.
                string query = @"
                    SELECT TOP 1
                        d.DeviceId as id,
                        CASE 
                            WHEN d.StartTime IS NULL THEN 0
                            ELSE DATEDIFF(SECOND, d.StartTime, GETUTCDATE())
                        END as delay,
                        ISNULL(d.CurrentState, '') as state,
                        ISNULL(d.ErrorState, '') as stateE,
                        ISNULL(d.DownloadState, '') as stateD,
                        '' as mess
                    FROM DeviceStates d 
                    WHERE d.DeviceId = @DeviceId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                // Five seconds, shorter than the 30-second ADO.NET default; a timeout raises a
                // SqlException that the catch below logs and turns into the default state.
                command.CommandTimeout = 5;

                using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    // DATEDIFF goes negative when StartTime is later than the server's UTC time,
                    // for example a StartTime 30 seconds in the future gives -30, and the next
                    // line clamps that to 0.
                    int delay = reader.GetInt32(1); 
                    if (delay < 0) delay = 0;
                    return new PlayerPCState()
                    {
                        id = reader.GetInt32(0),
                        delay = delay,
                        state = reader.GetString(2),
                        stateE = reader.GetString(3),
                        stateD = reader.GetString(4),
                        mess = reader.GetString(5)
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving device state with ID {DeviceId}: {Message}", deviceId, ex.Message);
            }

            // Return a default device state if not found
            return new PlayerPCState()
            {
                id = deviceId,
                delay = 0,
                state = "",
                stateE = "",
                stateD = "",
                mess = ""
            };

        }

        /// <summary>
        /// Returns the complete DeviceState, including StateData, for one device, or null both when
        /// no row exists and when the query fails, so callers must handle null.
        /// </summary>
        public async Task<DeviceState> GetDeviceStateFullAsync(int deviceId)
        {
            if (deviceId <= 0)
            {
                throw new ArgumentException("Device ID must be greater than zero", nameof(deviceId));
            }

            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                // Column order here must match the ordinals 0 to 7 read by MapReaderToDeviceState.
                string query = @"
                    SELECT TOP 1
                        DeviceId,
                        LastUpdateTime,
                        CompanyId,
                        CurrentState,
                        ErrorState,
                        DownloadState,
                        StartTime,
                        StateData
                    FROM DeviceStates
                    WHERE DeviceId = @DeviceId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                command.CommandTimeout = 5;

                using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {      
                    return MapReaderToDeviceState(reader);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving full device state with ID {DeviceId}: {Message}", deviceId, ex.Message);
            }

            // Return null if not found
            return null;
        }
        /// <summary>
        /// Loads every row as a full DeviceState. If an error occurs partway through reading, the
        /// rows already mapped stay in the list and are returned after the error is logged, so a
        /// short or empty list does not prove the table is short or empty.
        /// </summary>
        public async Task<List<DeviceState>> GetAllDeviceStatesFullAsync()
        {
            var deviceStates = new List<DeviceState>();

            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                string query = @"
                    SELECT 
                        DeviceId,
                        LastUpdateTime,
                        CompanyId,
                        CurrentState,
                        ErrorState,
                        DownloadState,
                        StartTime,
                        StateData
                    FROM DeviceStates";
                using var command = new SqlCommand(query, connection);
                command.CommandTimeout = 5;

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var deviceState = MapReaderToDeviceState(reader);
                    deviceStates.Add(deviceState);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all device states: {Message}", ex.Message);
            }

            return deviceStates;
        }
        /// <summary>
        /// Same projection and delay clamping as GetDeviceStateAsync, but without TOP 1 or a
        /// filter, so it yields one PlayerPCState per row; on error, the rows read before the
        /// exception are returned.
        /// </summary>
        public async Task<List<PlayerPCState>> GetAllDeviceStatesAsync()
        {
            var deviceStates = new List<PlayerPCState>();

            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                // This SELECT repeats the one in GetDeviceStateAsync without the WHERE clause, so
                // ordinals 0 to 5 in the loop below line up with id, delay, state, stateE, stateD
                // and mess.
                string query = @"
                    SELECT 
                        d.DeviceId as id,
                        CASE 
                            WHEN d.StartTime IS NULL THEN 0
                            ELSE DATEDIFF(SECOND, d.StartTime, GETUTCDATE())
                        END as delay,
                        ISNULL(d.CurrentState, '') as state,
                        ISNULL(d.ErrorState, '') as stateE,
                        ISNULL(d.DownloadState, '') as stateD,
                        '' as mess
                    FROM DeviceStates d";

                using var command = new SqlCommand(query, connection);
                command.CommandTimeout = 5;

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    int delay = reader.GetInt32(1);
                    if (delay < 0) delay = 0;
                    var deviceState = new PlayerPCState()
                    {
                        id = reader.GetInt32(0),
                        delay = delay,
                        state = reader.GetString(2),
                        stateE = reader.GetString(3),
                        stateD = reader.GetString(4),
                        mess = reader.GetString(5)
                    };

                    deviceStates.Add(deviceState);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all device states: {Message}", ex.Message);
            }

            return deviceStates;
        }

        /// <summary>
        /// Builds the same PlayerPCState values keyed by device id for lookups; as with the list
        /// version, an error leaves whatever was read before it in the returned dictionary.
        /// </summary>
        public async Task<Dictionary<int, PlayerPCState>> GetAllDeviceStatesDictionaryAsync()
        {
            var deviceStates = new Dictionary<int, PlayerPCState>();

            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                string query = @"
                    SELECT 
                        d.DeviceId as id,
                        CASE 
                            WHEN d.StartTime IS NULL THEN 0
                            ELSE DATEDIFF(SECOND, d.StartTime, GETUTCDATE())
                        END as delay,
                        ISNULL(d.CurrentState, '') as state,
                        ISNULL(d.ErrorState, '') as stateE,
                        ISNULL(d.DownloadState, '') as stateD,
                        '' as mess
                    FROM DeviceStates d";

                using var command = new SqlCommand(query, connection);
                command.CommandTimeout = 5;

                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    int delay = reader.GetInt32(1);
                    if (delay < 0) delay = 0;
                    var deviceState = new PlayerPCState()
                    {
                        id = reader.GetInt32(0),
                        delay = delay,
                        state = reader.GetString(2),
                        stateE = reader.GetString(3),
                        stateD = reader.GetString(4),
                        mess = reader.GetString(5)
                    };

                    // Indexer assignment rather than Add, so a repeated DeviceId overwrites the
                    // earlier entry and the last row read wins instead of throwing
                    // ArgumentException.
                    deviceStates[deviceState.id] = deviceState;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all device states as dictionary: {Message}", ex.Message);
            }

            return deviceStates;
        }

        /// <summary>
        /// Inserts or updates the row for state.DeviceId in one MERGE and returns true on success
        /// or false after logging a database error. It changes the passed object in place:
        /// out-of-range dates are replaced, UpdateExtraState runs, and with resetStartTime left at
        /// true, StartTime becomes the current UTC time.
        /// </summary>
        public async Task<bool> UpdateDeviceStateAsync(DeviceState state, bool resetStartTime = true)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // Ensure dates are within SQL Server's valid range.
            var currentTime = DateTime.UtcNow;
            // 1753-01-01 to 9999-12-31 is the range of SQL Server's datetime type; for example, an
            // unset DateTime (0001-01-01) falls below it and is replaced with currentTime instead
            // of failing the command. The upper bound is midnight, so any time later on 9999-12-31
            // is also replaced.
            if (state.LastUpdateTime < new DateTime(1753, 1, 1) || state.LastUpdateTime > new DateTime(9999, 12, 31))
            {
                state.LastUpdateTime = currentTime;
            }

            if (state.StartTime < new DateTime(1753, 1, 1) || state.StartTime > new DateTime(9999, 12, 31))
            {
                state.StartTime = currentTime;
            }

            // Prepare the extended state data
            state.UpdateExtraState();
            // Runs after the range check, so when resetStartTime is true the StartTime check above
            // has no effect on what is stored; only a call with false keeps the caller's
            // StartTime, if it is in range.
            if (resetStartTime)
            {
                state.StartTime = DateTime.UtcNow;
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
  
                // StateData is read after UpdateExtraState has run, so whatever that call leaves
                // in StateData is the XML that gets written.
                string xmlContent = state.StateData;

                // HOLDLOCK makes MERGE keep a range lock until the statement ends, so two
                // concurrent calls for a DeviceId that does not exist yet cannot both take the NOT
                // MATCHED branch and insert two rows. The UPDATE branch overwrites all seven
                // non-key columns, so fields the caller left null become NULL in the table.
                string query = @"
                    MERGE DeviceStates WITH (HOLDLOCK) AS target
                    USING (VALUES (@DeviceId, @LastUpdateTime, @CompanyId, 
                                 @CurrentState, @ErrorState, @DownloadState,
                                 @StartTime, @StateData)) 
                    AS source (DeviceId, LastUpdateTime, CompanyId, CurrentState,
                              ErrorState, DownloadState, StartTime, StateData)
                    ON target.DeviceId = source.DeviceId
                    WHEN MATCHED THEN
                        UPDATE SET 
                            -- Champs indexés en premier pour optimisation
                            LastUpdateTime = @LastUpdateTime,
                            CurrentState = @CurrentState,
                            ErrorState = @ErrorState,
                            DownloadState = @DownloadState,
                            -- Autres champs
                            CompanyId = @CompanyId,
                            StartTime = @StartTime,
                            StateData = @StateData
                    WHEN NOT MATCHED THEN
                        INSERT 
                            (DeviceId, LastUpdateTime, CompanyId, CurrentState,
                             ErrorState, DownloadState, StartTime, StateData)
                        VALUES 
                            (@DeviceId, @LastUpdateTime, @CompanyId, @CurrentState,
                             @ErrorState, @DownloadState, @StartTime, @StateData);";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceId", state.DeviceId);
                command.Parameters.AddWithValue("@LastUpdateTime", state.LastUpdateTime);
                // A parameter whose Value is a C# null is treated by SqlClient as not supplied and
                // the command fails, so null strings are sent as DBNull.Value to store NULL
                // instead.
                command.Parameters.AddWithValue("@CurrentState", state.CurrentState ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ErrorState", state.ErrorState ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@DownloadState", state.DownloadState ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@CompanyId", state.CompanyId);
                command.Parameters.AddWithValue("@StartTime", state.StartTime);
                command.Parameters.AddWithValue("@StateData", xmlContent ?? (object)DBNull.Value);
                command.CommandTimeout = 5;
                // The affected-row count is ignored: once the MERGE runs without throwing, the
                // method reports true.
                await command.ExecuteNonQueryAsync();

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating device state for ID {DeviceId}: {Message}", state.DeviceId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the NotificationStatus text of every row with non-null StateData to the given
        /// status in one UPDATE, and returns true even when no rows match.
        /// </summary>
        public async Task<bool> UpdateAllDevicesNotificationStatusAsync(int status)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // The doubled quotes inside the C# verbatim string become sql:variable("@Status")
                // in the XQuery, which reads the T-SQL parameter. Only the first text node of the
                // first NotificationStatus element is replaced, and replace value of changes
                // nothing in a row where that element has no text node.
                string query = @"
                    UPDATE DeviceStates
                    SET StateData.modify('
                        replace value of (/ExtraDeviceState/NotificationStatus/text())[1]
                        with sql:variable(""@Status"")
                    ')
                    WHERE StateData is not null";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Status", status);
                command.CommandTimeout = 5;
                
                // The count covers every row matched by the WHERE clause, including rows whose XML
                // had no text node to replace.
                int rowsAffected = await command.ExecuteNonQueryAsync();
                _logger.LogInformation("Updated notification status to {Status} for {RowCount} devices", status, rowsAffected);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating notification status for all devices: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Like UpdateAllDevicesNotificationStatusAsync but limited to rows whose scheduleLevel
        /// equals level, and the status written is always 1 rather than a caller-supplied value.
        /// </summary>
        public async Task<bool> UpdateNotificationStatusForLevelAsync(int level)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // value() returns NULL when the scheduleLevel element is missing, so NULL = @Level
                // is never true and such rows are skipped; a value that cannot be converted to int
                // makes the whole UPDATE fail, which is logged and returns false.
                string query = @"
                    UPDATE DeviceStates
                    SET StateData.modify('
                        replace value of (/ExtraDeviceState/NotificationStatus/text())[1]
                        with sql:variable(""@Status"")
                    ')
                    WHERE StateData.value('(/ExtraDeviceState/scheduleLevel)[1]', 'int') = @Level
                    AND StateData is not null";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Status", 1);
                command.Parameters.AddWithValue("@Level", level);
                command.CommandTimeout = 5;
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                _logger.LogInformation("Updated notification status for {RowCount} devices with schedule level {Level}", rowsAffected, level);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating notification status for level {Level}: {Message}", level, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives a command to every device in the room whose PendingCommand is empty, leaving
        /// devices that already hold a command untouched, and returns true with a logged count. It
        /// reads first, then writes each device back one at a time, with no transaction around the
        /// loop.
        /// </summary>
        public async Task<bool> UpdatePendingCommandForRoomAsync(int roomId, string command)
        {
            if (roomId <= 0)
            {
                throw new ArgumentException("Room ID must be greater than zero", nameof(roomId));
            }

            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Command cannot be null or empty", nameof(command));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // First get all device states for the room
                var states = new List<DeviceState>();
                // The != 1 test also excludes rows with no DeviceType element, because comparing
                // NULL with 1 is not true; likewise, rows without a RoomId never match @RoomId.
                string query = @"
                    SELECT DeviceId,
                    LastUpdateTime,
                    CompanyId,
                    CurrentState,
                    ErrorState,
                    DownloadState,
                    StartTime,
                    StateData FROM DeviceStates 
                    WHERE StateData IS NOT NULL
                    AND StateData.value('(/ExtraDeviceState/DeviceType)[1]', 'int') != 1
                    AND StateData.value('(/ExtraDeviceState/RoomId)[1]', 'int') = @RoomId";

                using var commandRead = new SqlCommand(query, connection);
                commandRead.Parameters.AddWithValue("@RoomId", roomId);
                commandRead.CommandTimeout = 5;
                
                using var reader = await commandRead.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var deviceState = MapReaderToDeviceState(reader);

                    // Only devices with no pending command are collected, so a device that already
                    // has one keeps it; the logged count is the number of devices updated, not the
                    // number in the room.
                    if (string.IsNullOrEmpty(deviceState.Extra.PendingCommand))
                    {
                        states.Add(deviceState);
                    }
                }
                // Without MARS, a connection allows only one open reader, so the reader must be
                // closed before the update commands run on the same connection.
                reader.Close();

                // Update each device state
                foreach (var state in states)
                {
                    // Each device gets its own DateTime.UtcNow, so devices later in the loop have
                    // slightly later CommandTime values.
                    state.Extra.PendingCommand = command;
                    state.Extra.CommandTime = DateTime.UtcNow;
                    // StateData is passed to the UPDATE after this call, so whatever
                    // UpdateExtraState leaves in StateData, including the new PendingCommand, is
                    // what gets stored.
                    state.UpdateExtraState();

                    // Writes only StateData, so the other columns read above are not written back;
                    // a change made elsewhere to those columns between the read and this write is
                    // kept.
                    string updateQuery = @"
                        UPDATE DeviceStates 
                        SET StateData = @StateData 
                        WHERE DeviceId = @DeviceId";

                    using var updateCommand = new SqlCommand(updateQuery, connection);
                    updateCommand.Parameters.AddWithValue("@DeviceId", state.DeviceId);
                    updateCommand.Parameters.AddWithValue("@StateData", state.StateData);
                    updateCommand.CommandTimeout = 5;
                   
                    await updateCommand.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Updated pending command to '{Command}' for {Count} devices in room {RoomId}", 
                    command, states.Count, roomId);
                return true;
            }
            catch (Exception ex)
            {
                // An exception in the update loop leaves the devices already written with their
                // new command and returns false, so a retry only reaches the devices whose
                // PendingCommand is still empty.
                _logger.LogError(ex, "Error updating pending command for room {RoomId}: {Message}", roomId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same read-then-write sequence as UpdatePendingCommandForRoomAsync without the RoomId
        /// filter: every row with StateData and a DeviceType other than 1 that has no pending
        /// command receives the command.
        /// </summary>
        public async Task<bool> UpdatePendingCommandForAllDevicesAsync(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("Command cannot be null or empty", nameof(command));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // First get all device states
                var states = new List<DeviceState>();
                string query = @"
                    SELECT DeviceId,
                    LastUpdateTime,
                    CompanyId,
                    CurrentState,
                    ErrorState,
                    DownloadState,
                    StartTime,
                    StateData FROM DeviceStates 
                    WHERE StateData IS NOT NULL
                    AND StateData.value('(/ExtraDeviceState/DeviceType)[1]', 'int') != 1";

                using var commandRead = new SqlCommand(query, connection);
                commandRead.CommandTimeout = 5;

                using var reader = await commandRead.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var deviceState = MapReaderToDeviceState(reader);
                   
                    // Devices that already hold a command are skipped, so calling this twice with
                    // different commands leaves the first command in place on every device that
                    // got it.
                    if (string.IsNullOrEmpty(deviceState.Extra.PendingCommand))
                    {
                        states.Add(deviceState);
                    }
                }
                // Closed before the loop because the update commands below share this connection,
                // which allows only one open reader.
                reader.Close();

                // Update each device state
                foreach (var state in states)
                {
                    state.Extra.PendingCommand = command;
                    state.Extra.CommandTime = DateTime.UtcNow;
                    state.UpdateExtraState();

                    string updateQuery = @"
                        UPDATE DeviceStates 
                        SET StateData = @StateData 
                        WHERE DeviceId = @DeviceId";

                    using var updateCommand = new SqlCommand(updateQuery, connection);
                    updateCommand.Parameters.AddWithValue("@DeviceId", state.DeviceId);
                    updateCommand.Parameters.AddWithValue("@StateData", state.StateData);
                    updateCommand.CommandTimeout = 5;
                    
                    await updateCommand.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Updated pending command to '{Command}' for {Count} devices", command, states.Count);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating pending command for all devices: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts rows whose StateData has a scheduleLevel equal to level; rows with no StateData
        /// or no scheduleLevel element are not counted.
        /// </summary>
        public async Task<int> CountDevicesByScheduleLevelAsync(int level)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                string query = @"
                    SELECT COUNT(*)
                    FROM DeviceStates
                    WHERE StateData.value('(/ExtraDeviceState/scheduleLevel)[1]', 'int') = @Level
                    AND StateData is not null";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@Level", level);
                command.CommandTimeout = 5;
                
                object result = await command.ExecuteScalarAsync();
                // COUNT(*) returns a SQL int, so the scalar unboxes directly to int.
                return (int)result;
            }
            catch (Exception ex)
            {
                // A failure yields 0, which callers cannot tell apart from a level that has no
                // devices.
                _logger.LogError(ex, "Error counting devices by schedule level {Level}: {Message}", level, ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Counts rows by the DeviceType value inside StateData, the same element that the
        /// pending-command methods use to exclude type 1; on error it returns 0 after logging.
        /// </summary>
        public async Task<int> CountDevicesOfTypeAsync(int deviceType)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                string query = @"
                    SELECT COUNT(*)
                    FROM DeviceStates
                    WHERE StateData.value('(/ExtraDeviceState/DeviceType)[1]', 'int') = @DeviceType
                    AND StateData is not null";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceType", deviceType);
                command.CommandTimeout = 5;
               
                object result = await command.ExecuteScalarAsync();
                return (int)result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting devices of type {DeviceType}: {Message}", deviceType, ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Deletes one device's row and returns true only if a row was removed. Both a missing row
        /// and a database error give false, with a warning in the first case and an error log in
        /// the second.
        /// </summary>
        public async Task<bool> DeleteDeviceStateAsync(int deviceId)
        {
            if (deviceId <= 0)
            {
                throw new ArgumentException("Device ID must be greater than zero", nameof(deviceId));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                string query = @"DELETE FROM DeviceStates WHERE DeviceId = @DeviceId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                command.CommandTimeout = 5;

                int rowsAffected = await command.ExecuteNonQueryAsync();
                if (rowsAffected == 0)
                {
                    _logger.LogWarning("No device state found for deletion with ID {DeviceId}", deviceId);
                    return false;
                }

                _logger.LogInformation("Successfully deleted device state with ID {DeviceId}", deviceId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting device state with ID {DeviceId}: {Message}", deviceId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes every row in the table; it returns true even when the table was already empty,
        /// and the number of deleted rows appears only in the log.
        /// </summary>
        public async Task<bool> DeleteAllDeviceStatesAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                string query = @"DELETE FROM DeviceStates";

                using var command = new SqlCommand(query, connection);
                command.CommandTimeout = 5;
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                _logger.LogInformation("Successfully deleted {Count} device states", rowsAffected);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting all device states: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps the current row using fixed ordinals 0 to 7, so every SELECT passed in must list
        /// DeviceId, LastUpdateTime, CompanyId, CurrentState, ErrorState, DownloadState, StartTime
        /// and StateData in that order. LastUpdateTime and CompanyId are read without a DBNull
        /// check, so a NULL in either column throws and ends the caller's read in its catch block.
        /// </summary>
        private DeviceState MapReaderToDeviceState(SqlDataReader reader)
        {
            var state = new DeviceState
            {
                DeviceId = reader.GetInt32(0),
                LastUpdateTime = reader.GetDateTime(1),
                CompanyId = reader.GetInt32(2),
                CurrentState = reader.IsDBNull(3) ? null : reader.GetString(3),
                ErrorState = reader.IsDBNull(4) ? null : reader.GetString(4),
                DownloadState = reader.IsDBNull(5) ? null : reader.GetString(5),
                StartTime = reader.IsDBNull(6) ? DateTime.UtcNow : reader.GetDateTime(6)
            };

            // Retrieve and parse the extended state data
            if (!reader.IsDBNull(7))
            {
                // When StateData is present, only the XML string is assigned here and Extra is not
                // set by this method.
                state.StateData = reader.GetString(7);
            }
            else
            {
                // When the column is NULL, Extra is given a fresh ExtraDeviceState here instead,
                // so a mapped state always has Extra assigned on this path.
                state.Extra = new ExtraDeviceState();
            }

            return state;
        }

    }
}
