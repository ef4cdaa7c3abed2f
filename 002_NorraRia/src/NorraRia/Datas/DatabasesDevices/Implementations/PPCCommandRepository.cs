/*
 * Stores PPC commands as rows of the PPCCommands table in SQL Server, keyed by PPCID, with an
 * EndFlag column and the command's Extra object kept as XML in StateData. Each public method opens
 * its own SqlConnection, runs its statements and disposes the connection on exit. Database errors
 * are logged and swallowed, so callers get null, false, 0 or a possibly partial list instead of an
 * exception; only the argument checks throw, and they run before any connection is opened. Reads
 * pass StateData through DeserializeFromXml and writes pass Extra through SerializeToXml, so both
 * directions depend on the same XmlSerializer shape. UpdatePPCCommandStateAsync combines
 * GetPPCCommandAsync and InsertOrUpdatePPCCommandAsync into a read-modify-write cycle guarded by a
 * process-wide semaphore.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using QuaviZo.sources;
using NorraRia.Datas.Configuration.Interfaces;
using Microsoft.Extensions.Logging;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using NorraRia.Datas.DatabasesDevices.Interfaces;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    /// <summary>
    /// Repository implementation for PPC command database operations
    /// </summary>
    public class PPCCommandRepository : IPPCCommandRepository
    {
        #region Private Fields
        /// <summary>
        /// Used by the writing methods: the MERGE, the DELETE, the bulk UPDATE and the state
        /// update.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Used by GetPPCCommandAsync, GetAllPPCCommandsAsync, PPCCommandExistsAsync,
        /// CountActivePPCCommandsAsync and GetPPCCommandsByCompanyAsync.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<PPCCommandRepository> _logger;
        /// <summary>
        /// Static, so one permit is shared by every instance in the process; it orders state
        /// updates within this process only, not across processes. SemaphoreSlim is not reentrant,
        /// so code holding the permit must not call anything that waits on it again.
        /// </summary>
        private static readonly SemaphoreSlim _stateLock = new SemaphoreSlim(1, 1);
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the PPCCommandRepository class
        /// </summary>
        /// <param name="configuration">Configuration providing the device database connection string</param>
        /// <param name="logger">Logger instance</param>
        public PPCCommandRepository(ITVToolsConfiguration configuration, ILogger<PPCCommandRepository> logger)
        {
            // A missing connection string fails at construction rather than at the first query;
            // the exception's parameter name is "DeviceConnectionString".
            _connectionString = configuration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(configuration.DeviceConnectionString));
            _connectionStringRead = _connectionString; // use this connection string for reading in case we need a different one in the future
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        #endregion

        #region Read Methods
        /// <summary>
        /// Gets a specific PPC command by its ID
        /// </summary>
        /// <param name="ppcId">PPC command ID</param>
        /// <returns>PPC command object or null if not found</returns>
        public async Task<PPCCommand?> GetPPCCommandAsync(int ppcId)
        {
            // The check sits outside the try, so the ArgumentException reaches the caller instead
            // of being logged and turned into null.
            if (ppcId <= 0)
            {
                throw new ArgumentException("PPC ID must be greater than zero", nameof(ppcId));
            }

            // await using disposes the connection when the method leaves, including the early
            // return from inside the if block.
            await using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sql = @"
                    SELECT EndFlag, StateData
                    FROM PPCCommands 
                    WHERE PPCID = @PPCID";
                    
                await using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@PPCID", ppcId);
                
                await using var reader = await command.ExecuteReaderAsync();
                
                // PPCID is the lookup key, so only the first matching row is read.
                if (await reader.ReadAsync())
                {
                    // PPCID is taken from the argument rather than the row, since the WHERE clause
                    // already matched it.
                    var ppcCommand = new PPCCommand
                    {
                        PPCID = ppcId,
                        EndFlag = reader.GetInt32(0)
                    };
                    
                    // Deserialize the StateData directly into the Extra property
                    if (!reader.IsDBNull(1))
                    {
                        string xmlData = reader.GetString(1);
                        // DeserializeFromXml returns a new empty PPCCommandExtra when the XML
                        // cannot be parsed, so a corrupt StateData reads back the same as a NULL
                        // one.
                        ppcCommand.Extra = DeserializeFromXml<PPCCommandExtra>(xmlData);
                    }
                    else
                    {
                        ppcCommand.Extra = new PPCCommandExtra();
                    }
                    
                    return ppcCommand;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection open, ends as null, so callers cannot
                // tell a missing row from a database error.
                _logger.LogError(ex, "Error retrieving PPC command with ID {PpcId}: {Message}", ppcId, ex.Message);
            }
            
            // Reached both when no row matched and after a logged exception.
            return null;
        }
        
        /// <summary>
        /// Gets all PPC commands
        /// </summary>
        /// <returns>List of PPC commands</returns>
        public async Task<List<PPCCommand>> GetAllPPCCommandsAsync()
        {
            // Declared outside the try, so rows read before a failure are still returned; a
            // mid-stream error yields a partial list rather than an empty one.
            var commands = new List<PPCCommand>();
            await using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
               
                const string sql = @"
                    SELECT PPCID, EndFlag, StateData
                    FROM PPCCommands";
                    
                await using var command = new SqlCommand(sql, connection);
                // This full-table scan gets 5 seconds instead of the SqlClient default of 30.
                command.CommandTimeout = 5; // 5 seconds

                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var ppcCommand = new PPCCommand
                    {
                        PPCID = reader.GetInt32(0),
                        EndFlag = reader.GetInt32(1)
                    };
                    
                    // Deserialize the StateData directly into the Extra property
                    if (!reader.IsDBNull(2))
                    {
                        string xmlData = reader.GetString(2);
                        // Same rule as the single read: unparseable XML becomes an empty
                        // PPCCommandExtra instead of skipping the row.
                        ppcCommand.Extra = DeserializeFromXml<PPCCommandExtra>(xmlData);
                    }
                    else
                    {
                        ppcCommand.Extra = new PPCCommandExtra();
                    }
                    
                    commands.Add(ppcCommand);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all PPC commands: {Message}", ex.Message);
            }
            
            return commands;
        }
        #endregion

        #region Write Methods
        
        /// <summary>
        /// Inserts or updates a PPC command in the database
        /// </summary>
        /// <param name="ppcCommand">PPC command to save</param>
        /// <returns>True if command was saved successfully</returns>
        public async Task<bool> InsertOrUpdatePPCCommandAsync(PPCCommand ppcCommand)
        {
            // This check and the next throw before any connection is made; later failures return
            // false instead.
            if (ppcCommand == null)
            {
                throw new ArgumentNullException(nameof(ppcCommand));
            }

            if (ppcCommand.PPCID <= 0)
            {
                throw new ArgumentException("PPC ID must be greater than zero", nameof(ppcCommand.PPCID));
            }
            
            await using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Ensure Extra is initialized
                if (ppcCommand.Extra == null)
                {
                    // This mutates the caller's object: after the call its Extra is non-null even
                    // if the save then fails.
                    ppcCommand.Extra = new PPCCommandExtra();
                }
                
                // Update the array fields before serialization
                ppcCommand.UpdateExtraState();
                
                // Serialize the Extra property to XML
                string? xmlCommand = SerializeToXml(ppcCommand.Extra);
                
                // MERGE makes insert-or-update a single statement, and HOLDLOCK keeps the key
                // range locked for its duration so two concurrent saves of a new PPCID cannot both
                // take the NOT MATCHED branch. CreatedTime is written only on insert: saving PPCID
                // 7 twice keeps the CreatedTime of the first save, while EndFlag and StateData
                // take the values of the second.
                const string sql = @"
                    MERGE PPCCommands WITH (HOLDLOCK) AS target
                    USING (VALUES (@PPCID, @EndFlag, @CreatedTime, @StateData)) 
                    AS source (PPCID, EndFlag, CreatedTime, StateData)
                    ON target.PPCID = source.PPCID
                    WHEN MATCHED THEN
                        UPDATE SET 
                            EndFlag = @EndFlag,
                            StateData = @StateData
                    WHEN NOT MATCHED THEN
                        INSERT (PPCID, EndFlag, CreatedTime, StateData)
                        VALUES (@PPCID, @EndFlag, @CreatedTime, @StateData);";

                await using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@PPCID", ppcCommand.PPCID);
                command.Parameters.AddWithValue("@EndFlag", ppcCommand.EndFlag);
                // A fresh UTC timestamp on every call, but the UPDATE branch ignores it.
                command.Parameters.AddWithValue("@CreatedTime", DateTime.UtcNow);
                // SerializeToXml returns null when serialization fails; the null becomes DBNull,
                // so the row is saved with NULL StateData, which later reads back as an empty
                // PPCCommandExtra, and the method still returns true.
                command.Parameters.AddWithValue("@StateData", (object?)xmlCommand ?? DBNull.Value);
                
                await command.ExecuteNonQueryAsync();
                
                _logger.LogInformation("PPC command {PpcId} successfully inserted/updated", ppcCommand.PPCID);
                // true means the MERGE ran without error; the affected row count is not checked.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting/updating PPC command {PpcId}: {Message}", 
                    ppcCommand.PPCID, ex.Message);
                // Connection and SQL errors become false; the argument errors above still throw.
                return false;
            }
        }
        
        /// <summary>
        /// Deletes a PPC command from the database
        /// </summary>
        /// <param name="ppcId">PPC command ID</param>
        /// <returns>True if command was deleted successfully</returns>
        public async Task<bool> DeletePPCCommandAsync(int ppcId)
        {
            if (ppcId <= 0)
            {
                throw new ArgumentException("PPC ID must be greater than zero", nameof(ppcId));
            }

            await using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                const string sql = "DELETE FROM PPCCommands WHERE PPCID = @PPCID";
                    
                await using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@PPCID", ppcId);
                
                // With PPCID as the key this is 1 for an existing command and 0 for an unknown
                // one.
                var rowsAffected = await command.ExecuteNonQueryAsync();
                
                if (rowsAffected > 0)
                {
                    _logger.LogInformation("PPC command {PpcId} successfully deleted", ppcId);
                    return true;
                }
                
                _logger.LogWarning("PPC command {PpcId} not found for deletion", ppcId);
                // false covers both a missing row and an exception; only the log level (warning or
                // error) tells them apart.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting PPC command {PpcId}: {Message}", ppcId, ex.Message);
                return false;
            }
        }
        
        #endregion
        
        #region Additional Methods
        
        /// <summary>
        /// Checks if a PPC command exists
        /// </summary>
        /// <param name="ppcId">PPC command ID</param>
        /// <returns>True if command exists</returns>
        public async Task<bool> PPCCommandExistsAsync(int ppcId)
        {
            if (ppcId <= 0)
            {
                throw new ArgumentException("PPC ID must be greater than zero", nameof(ppcId));
            }

            await using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sql = "SELECT COUNT(1) FROM PPCCommands WHERE PPCID = @PPCID";
                    
                await using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@PPCID", ppcId);
                
                var result = await command.ExecuteScalarAsync();
                // COUNT(1) always yields one row, so result is an integer here; with one row per
                // PPCID the count is 0 or 1.
                int count = Convert.ToInt32(result);
                
                return count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if PPC command {PpcId} exists: {Message}", 
                    ppcId, ex.Message);
                // A database error reads as "does not exist" to the caller.
                return false;
            }
        }
        
        /// <summary>
        /// Updates the state of a PPC command for a specific target
        /// </summary>
        /// <param name="ppcId">PPC command ID</param>
        /// <param name="targetSessionId">Target session ID</param>
        /// <param name="state">New state</param>
        /// <param name="message">State message</param>
        /// <returns>True if update was successful</returns>
        public async Task<bool> UpdatePPCCommandStateAsync(int ppcId, int targetSessionId, int state, string message)
        {
            // Both validations run before WaitAsync, so bad arguments never wait for or hold the
            // semaphore.
            if (ppcId <= 0)
            {
                throw new ArgumentException("PPC ID must be greater than zero", nameof(ppcId));
            }

            if (targetSessionId <= 0)
            {
                throw new ArgumentException("Target session ID must be greater than zero", nameof(targetSessionId));
            }
            
            await using var connection = new SqlConnection(_connectionString);
            
            // Serialize state updates so concurrent targets do not overwrite each other
            await _stateLock.WaitAsync();
            // The try begins only after WaitAsync has returned, so the finally block releases only
            // a permit that was actually taken.
            try
            {
                await connection.OpenAsync();
                
                // First, get the current command
                var ppcCommand = await GetPPCCommandAsync(ppcId);
                // null here covers both a missing row and a read error, since GetPPCCommandAsync
                // logs and returns null for either.
                if (ppcCommand == null)
                {
                    _logger.LogWarning("Cannot update state: PPC command {PpcId} not found", ppcId);
                    return false;
                }
                
                // Find the target in the command
                int targetIndex = -1;
                // Linear search for the first matching device; its position in DeviceIds is the
                // index into DeviceStates and DeviceMessages. Example: DeviceIds [12, 40, 7] with
                // target 40 gives index 1; if an ID appeared twice, only its first slot would be
                // updated.
                for (int i = 0; i < ppcCommand.Extra.DeviceIds.Count; i++)
                {
                    if (ppcCommand.Extra.DeviceIds[i] == targetSessionId)
                    {
                        targetIndex = i;
                        break;
                    }
                }
                
                if (targetIndex == -1)
                {
                    _logger.LogWarning("Target session {TargetId} not found in PPC command {PpcId}", 
                        targetSessionId, ppcId);
                    return false;
                }
                
                // Update the state and message in the Extra object
                ppcCommand.Extra.DeviceStates[targetIndex] = state;
                // The indexing assumes DeviceStates and DeviceMessages have at least as many
                // entries as DeviceIds; a shorter list throws, and the catch turns that into
                // false.
                ppcCommand.Extra.DeviceMessages[targetIndex] = message;
                
                // Save the updated command
                bool success = await InsertOrUpdatePPCCommandAsync(ppcCommand);
                
                // The nested read and save open their own connections and never touch _stateLock,
                // so holding the permit across them cannot deadlock, and no other in-process state
                // update can slip between the read and the save and be overwritten.
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PPC command state for target {TargetId} in PPC {PpcId}: {Message}", 
                    targetSessionId, ppcId, ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false returns, so the single permit is
                // always given back.
                _stateLock.Release();
            }
        }
        
        
        /// <summary>
        /// Counts all active PPC commands (EndFlag = 0)
        /// </summary>
        /// <returns>Number of active PPC commands</returns>
        public async Task<int> CountActivePPCCommandsAsync()
        {
            await using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Active means EndFlag exactly 0; any other value counts as inactive.
                const string sql = "SELECT COUNT(1) FROM PPCCommands WHERE EndFlag = 0";
                    
                await using var command = new SqlCommand(sql, connection);
                var result = await command.ExecuteScalarAsync();
                
                return Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting active PPC commands: {Message}", ex.Message);
                // A 0 after an error looks the same to callers as having no active commands.
                return 0;
            }
        }
        
        /// <summary>
        /// Gets PPC commands for a specific company
        /// </summary>
        /// <param name="companyId">Company ID</param>
        /// <returns>List of PPC commands for the company</returns>
        public async Task<List<PPCCommand>> GetPPCCommandsByCompanyAsync(int companyId)
        {
            // Thrown before the connection is created, like the other ID checks.
            if (companyId <= 0)
            {
                throw new ArgumentException("Company ID must be greater than zero", nameof(companyId));
            }
            
            var commands = new List<PPCCommand>();
            await using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
               
                // The company's devices, from DeviceStates: PPCID is the command's id, so a
                // command belongs to the company when one of its target devices does
                var companyDevices = new HashSet<int>();
                // The inner using block disposes this reader before the second query runs, which
                // matters because a connection without MARS allows only one open reader at a time.
                await using (var devicesCommand = new SqlCommand("SELECT DeviceId FROM DeviceStates WHERE CompanyId = @CompanyId", connection))
                {
                    devicesCommand.Parameters.AddWithValue("@CompanyId", companyId);
                    await using var devicesReader = await devicesCommand.ExecuteReaderAsync();
                    while (await devicesReader.ReadAsync())
                    {
                        // The HashSet drops duplicate device IDs and makes each later membership
                        // test constant time.
                        companyDevices.Add(devicesReader.GetInt32(0));
                    }
                }

                // Company filtering happens in memory rather than in SQL: every command row is
                // read and deserialized, because the device IDs live inside the StateData XML.
                const string sql = @"
                    SELECT c.PPCID, c.EndFlag, c.StateData
                    FROM PPCCommands c";
                    
                await using var command = new SqlCommand(sql, connection);
                command.CommandTimeout = 5; // 5 seconds
                
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var ppcCommand = new PPCCommand
                    {
                        PPCID = reader.GetInt32(0),
                        EndFlag = reader.GetInt32(1)
                    };
                    
                    // Deserialize the StateData directly into the Extra property
                    if (!reader.IsDBNull(2))
                    {
                        string xmlData = reader.GetString(2);
                        ppcCommand.Extra = DeserializeFromXml<PPCCommandExtra>(xmlData);
                    }
                    else
                    {
                        ppcCommand.Extra = new PPCCommandExtra();
                    }
                    
                    // A command is kept when at least one of its target devices belongs to the
                    // company. Example: company devices {4, 9}; DeviceIds [2, 9] is kept, [3] is
                    // dropped. A company with no devices gets an empty list, but only after the
                    // full scan.
                    if (ppcCommand.Extra.DeviceIds.Any(companyDevices.Contains))
                    {
                        commands.Add(ppcCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving PPC commands for company {CompanyId}: {Message}", 
                    companyId, ex.Message);
            }
            
            // As in GetAllPPCCommandsAsync, an error partway through returns the commands matched
            // so far.
            return commands;
        }
        
        /// <summary>
        /// Marks all PPC commands as completed (EndFlag = 1)
        /// </summary>
        /// <returns>Number of commands marked as completed</returns>
        public async Task<int> MarkAllCommandsAsCompletedAsync()
        {
            await using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Only rows still at 0 change, so running it twice in a row returns 0 the second
                // time; rows with any other EndFlag are left as they are.
                const string sql = "UPDATE PPCCommands SET EndFlag = 1 WHERE EndFlag = 0";
                    
                await using var command = new SqlCommand(sql, connection);
                var rowsAffected = await command.ExecuteNonQueryAsync();
                
                _logger.LogInformation("{Count} PPC commands marked as completed", rowsAffected);
                // Example: with three active commands this returns 3, and
                // CountActivePPCCommandsAsync then reports 0.
                return rowsAffected;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error marking all PPC commands as completed: {Message}", ex.Message);
                return 0;
            }
        }
        
        #endregion

        #region Helper Methods

        /// <summary>
        /// Serializes an object to XML string
        /// </summary>
        /// <typeparam name="T">Type of object to serialize</typeparam>
        /// <param name="obj">Object to serialize</param>
        /// <returns>XML string or null if serialization fails</returns>
        private string? SerializeToXml<T>(T obj) where T : class
        {
            // InsertOrUpdatePPCCommandAsync initializes Extra first, so on that path obj is never
            // null.
            if (obj == null)
            {
                return null;
            }

            try
            {
                // A new serializer is built on each call; writing through a StringWriter makes the
                // XML declaration name UTF-16, matching the .NET string being built.
                var serializer = new XmlSerializer(typeof(T));
                using (var writer = new StringWriter())
                {
                    serializer.Serialize(writer, obj);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error serializing object to XML: {Message}", ex.Message);
                // The null return is what leaves StateData NULL in the save path described in
                // InsertOrUpdatePPCCommandAsync.
                return null;
            }
        }

        /// <summary>
        /// Deserializes an XML string to an object
        /// </summary>
        /// <typeparam name="T">Type to deserialize to</typeparam>
        /// <param name="xml">XML string to deserialize</param>
        /// <returns>Deserialized object or a new instance if deserialization fails</returns>
        private T DeserializeFromXml<T>(string xml) where T : class, new()
        {
            // An empty string is treated like a NULL column, yielding a default instance.
            if (string.IsNullOrEmpty(xml))
            {
                return new T();
            }

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (var reader = new StringReader(xml))
                {
                    // Deserialize returns object, so the result is cast back to the requested
                    // type.
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deserializing XML to object: {Message}", ex.Message);
                // Falling back to new T() keeps Extra non-null for every reader, but the stored
                // contents are then lost except for this log entry.
                return new T();
            }
        }

        #endregion
    }
}
