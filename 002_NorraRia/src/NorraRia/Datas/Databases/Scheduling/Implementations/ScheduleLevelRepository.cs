/*
 * Reads and writes the ScheduleLevels table, a tree in which each row's level column holds its
 * parent's compteur key and 0 marks a company's master level, and deletes the Schedules rows
 * attached to those levels. Every public method opens its own SqlConnection and disposes it before
 * returning, while the private delete helpers share one open connection passed down to them. Reads
 * go through the read connection string and writes through the main one. The list lookup, the two
 * path/name lookups and the inserts log failures and return an empty list, null, empty text, 0 or
 * -1, while the rename, update, delete and hierarchy methods log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Localization;
using QuaviZo.sources;
using NorraRia.Models.Users;

namespace NorraRia.Datas.Databases.Scheduling.Implementations
{
    /// <summary>
    /// Repository for schedule levels. It holds no per-call state apart from the error field, so
    /// instances can be reused across calls.
    /// </summary>
    public class ScheduleLevelRepository : IScheduleLevelRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// Connection string for the read-only queries. The constructor copies _connectionString
        /// into it, so reads and writes currently reach the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<ScheduleLevelRepository> _logger;
        private readonly ILogsRepository _logsRepository;
        /// <summary>
        /// Message of the most recently caught exception. Every failing call overwrites it, except
        /// GetScheduleLevelIdFromPathAsync and GetScheduleLevelsHierarchyAsync, which do not set
        /// it.
        /// </summary>
        private string error;

        public ScheduleLevelRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ScheduleLevelRepository> logger,
            ILogsRepository logsRepository)
        {
            // A missing connection string fails construction at once instead of at the first
            // query. The exception names the ConnectionString property.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logsRepository = logsRepository ?? throw new ArgumentNullException(nameof(logsRepository));
        }

        /// <summary>
        /// Returns the company's levels, filtered for the user, in one of three lookups chosen by
        /// id and mode. When the company has no rows at all, it creates a master level and returns
        /// it. On any failure it logs and returns whatever rows were gathered before the error,
        /// which may be none.
        /// </summary>
        public async Task<List<ScheduleLevels>> GetScheduleLevelsListAsync(int companyId, TVTUser user, int id = 0, int mode = 0, string textToSearch = "")
        {
            List<ScheduleLevels> scheduleLevelsList = new List<ScheduleLevels>();

            try
            {
                using (var connection = new SqlConnection(_connectionStringRead))
                {
                    await connection.OpenAsync();

                    string sql;
                    // id 0 lists every level of the company ordered by key. With id set, mode 1
                    // returns the children of level id, because level stores the parent key. Any
                    // other mode returns the single row whose compteur equals id.
                    if (id == 0)
                    {
                        sql = "SELECT * FROM ScheduleLevels WHERE (((ScheduleLevels.company_ID)=@companyId)) ORDER BY ScheduleLevels.compteur;";
                    }
                    else if (mode == 1)
                    {
                        sql = "SELECT * FROM ScheduleLevels WHERE (((ScheduleLevels.company_ID)=@companyId) AND ((ScheduleLevels.level)=@id));";
                    }
                    else
                    {
                        sql = "SELECT * FROM ScheduleLevels WHERE (((ScheduleLevels.company_ID)=@companyId) AND ((ScheduleLevels.compteur)=@id));";
                    }

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@companyId", SqlDbType.Int).Value = companyId;
                        // @id is added only when the chosen SQL references it. The id == 0 query
                        // needs only @companyId.
                        if (id != 0)
                        {
                            command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                        }

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var scheduleLevel = new ScheduleLevels();
                                MapReaderToScheduleLevel(reader, scheduleLevel);

                                // Apply user access filtering if user is provided
                                bool addToList = true;
                                // With a user whose headLevel is nonzero, non-master rows are kept
                                // only when their masterLevel equals that headLevel. For example,
                                // with headLevel 5, a row with level 3 and masterLevel 5 stays, a
                                // row with level 3 and masterLevel 7 is dropped, and a level-0 row
                                // always stays.
                                if (scheduleLevel.level != 0 && user != null && user.headLevel != 0)
                                {
                                    if (scheduleLevel.masterLevel != user.headLevel)
                                    {
                                        addToList = false;
                                    }
                                }

                                if (addToList)
                                {
                                    scheduleLevelsList.Add(scheduleLevel);
                                }
                            }

                            // Create master level if none exist and no specific ID was requested
                            if (scheduleLevelsList.Count == 0 && id == 0 && mode == 0)
                            {
                                // Reached only for the unfiltered company listing (id 0, mode 0).
                                // Because level-0 rows always pass the filter, the list is empty
                                // here only when no master row was read and every other row was
                                // filtered out or absent. The insert runs on a separate connection
                                // while this reader is still open.
                                int newMasterLevelId = await CreateMasterLevelAsync(companyId);
                                // CreateMasterLevelAsync returns 0 when the insert failed or gave
                                // no identity. In that case nothing is added and the caller gets
                                // an empty list.
                                if (newMasterLevelId > 0)
                                {
                                    // Builds the returned object from the values just inserted
                                    // instead of re-reading the row. The fields not set here keep
                                    // their defaults.
                                    var masterLevel = new ScheduleLevels
                                    {
                                        compteur = newMasterLevelId,
                                        level = 0,
                                        name = "Master Level",
                                        description = "",
                                        company_ID = companyId
                                    };
                                    scheduleLevelsList.Add(masterLevel);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so callers cannot tell a failed query from a company
                // with no visible levels.
                error = ex.Message;
                _logger.LogError(ex, "Error retrieving ScheduleLevels list: {Error}", error);
            }

            return scheduleLevelsList;
        }

        /// <summary>
        /// Looks up one level by key across all companies, with no user filtering. Returns the
        /// first matching row, or null when no row matches or the query fails.
        /// </summary>
        public async Task<ScheduleLevels> GetByIdAsync(int id)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionStringRead))
                {
                    await connection.OpenAsync();

                    string sql = "SELECT * FROM ScheduleLevels WHERE compteur = @id";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                var scheduleLevel = new ScheduleLevels();
                                MapReaderToScheduleLevel(reader, scheduleLevel);
                                return scheduleLevel;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error retrieving ScheduleLevel with ID {Id}: {Error}", id, error);
            }

            return null;
        }

        /// <summary>
        /// Renames a level by key with no audit log. The name parameter is sized 50 here, while the
        /// overload below sizes it 255. A failure is logged, stored in error and rethrown.
        /// </summary>
        public async Task RenameScheduleLevelAsync(int id, string name)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = "UPDATE ScheduleLevels SET ScheduleLevels.[name]=@name WHERE ScheduleLevels.compteur=@id";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 50).Value = name;
                        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error renaming ScheduleLevel with ID {Id}: {Error}", id, error);
                throw;
            }
        }

        /// <summary>
        /// Renames a level and then writes an audit entry of type TPA_MAJScheduleLevels whose
        /// Param1 is "rename " followed by the new name. The log insert runs after the update, so a
        /// failing log insert leaves the rename applied and the exception still propagates.
        /// </summary>
        public async Task RenameScheduleLevelAsync(int companyId, TVTUser user, int id, string name)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = "UPDATE ScheduleLevels SET ScheduleLevels.[name]=@name WHERE ScheduleLevels.compteur=@id";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 255).Value = name;
                        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                        await command.ExecuteNonQueryAsync();

                        // Log the action if user ID is provided
                        if (user.Compteur != 0)
                        {
                            var log = new logs
                            {
                                dt = DateTime.Now,
                                idElt = id,
                                idUser = user.Compteur,
                                type = (int)TPlanningTypeAction.TPA_MAJScheduleLevels,
                                Param1 = $"rename {name}"
                            };
                            await _logsRepository.InsertLogAsync(log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error renaming ScheduleLevel with ID {Id}: {Error}", id, error);
                throw;
            }
        }

        /// <summary>
        /// Overwrites name, description, both parameter strings, masterLevel and FlagsWA of the row
        /// keyed by scheduleLevel.compteur. The level column is left unchanged;
        /// UpdateScheduleLevelLevelAsync handles that column. The log entry is written only for a
        /// nonzero userId.
        /// </summary>
        public async Task UpdateScheduleLevelAsync(ScheduleLevels scheduleLevel, int userId)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = @"
                    UPDATE ScheduleLevels 
                    SET ScheduleLevels.[name]=@name,
                        ScheduleLevels.[description]=@description,
                        ScheduleLevels.[paramSL]=@paramSL,
                        ScheduleLevels.[paramSL1]=@paramSL1,
                        ScheduleLevels.[masterLevel]=@masterLevel,
                        ScheduleLevels.[FlagsWA]=@flagsWA
                    WHERE ScheduleLevels.compteur=@id";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 50).Value = scheduleLevel.name;

                        // Null or empty descriptions are stored as an empty string. Longer texts
                        // are cut to their first 255 characters; for example, a 300-character
                        // description is saved as characters 0 to 254.
                        if (string.IsNullOrEmpty(scheduleLevel.description))
                        {
                            command.Parameters.Add("@description", SqlDbType.NVarChar, 255).Value = string.Empty;
                        }
                        else
                        {
                            command.Parameters.Add("@description", SqlDbType.NVarChar, 255).Value =
                                scheduleLevel.description.Length > 255 ?
                                scheduleLevel.description.Substring(0, 255) :
                                scheduleLevel.description;
                        }

                        // An empty or null paramSL is sent as an empty string. Otherwise the
                        // parameter size is twice the length plus one; for example, "abc" gives
                        // length 4 and a size of 8. The declared size therefore always exceeds the
                        // text and never shortens it.
                        if (string.IsNullOrEmpty(scheduleLevel.paramSL))
                        {
                            command.Parameters.Add("@paramSL", SqlDbType.NVarChar, 255).Value = string.Empty;
                        }
                        else
                        {
                            var length = scheduleLevel.paramSL.Length;
                            length++;
                            command.Parameters.Add("@paramSL", SqlDbType.NVarChar, length * 2).Value = scheduleLevel.paramSL;
                        }

                        // paramSL1 follows the same empty-string and size rule as paramSL.
                        if (string.IsNullOrEmpty(scheduleLevel.paramSL1))
                        {
                            command.Parameters.Add("@paramSL1", SqlDbType.NVarChar, 255).Value = string.Empty;
                        }
                        else
                        {
                            var length = scheduleLevel.paramSL1.Length;
                            length++;
                            command.Parameters.Add("@paramSL1", SqlDbType.NVarChar, length * 2).Value = scheduleLevel.paramSL1;
                        }

                        command.Parameters.Add("@masterLevel", SqlDbType.Int).Value = scheduleLevel.masterLevel;
                        command.Parameters.Add("@flagsWA", SqlDbType.Int).Value = scheduleLevel.FlagsWA;
                        command.Parameters.Add("@id", SqlDbType.Int).Value = scheduleLevel.compteur;

                        await command.ExecuteNonQueryAsync();

                        // Log the action if user ID is provided
                        if (userId != 0)
                        {
                            var log = new logs
                            {
                                dt = DateTime.Now,
                                idElt = scheduleLevel.compteur,
                                idUser = userId,
                                type = (int)TPlanningTypeAction.TPA_MAJScheduleLevels,
                                Param1 = $"update {scheduleLevel.name}"
                            };
                            await _logsRepository.InsertLogAsync(log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error updating ScheduleLevel with ID {Id}: {Error}", scheduleLevel.compteur, error);
                throw;
            }
        }

        /// <summary>
        /// Moves a level in the tree by rewriting only its level (parent key) and masterLevel
        /// columns. The log text carries the name from the passed object, not from the database
        /// row.
        /// </summary>
        public async Task UpdateScheduleLevelLevelAsync(ScheduleLevels scheduleLevel, int userId)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = @"
                    UPDATE ScheduleLevels 
                    SET ScheduleLevels.[level]=@level,
                        ScheduleLevels.[masterLevel]=@masterLevel
                    WHERE ScheduleLevels.compteur=@id";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@level", SqlDbType.Int).Value = scheduleLevel.level;
                        command.Parameters.Add("@masterLevel", SqlDbType.Int).Value = scheduleLevel.masterLevel;
                        command.Parameters.Add("@id", SqlDbType.Int).Value = scheduleLevel.compteur;
                        await command.ExecuteNonQueryAsync();

                        // Log the action if user ID is provided
                        if (userId != 0)
                        {
                            var log = new logs
                            {
                                dt = DateTime.Now,
                                idElt = scheduleLevel.compteur,
                                idUser = userId,
                                type = (int)TPlanningTypeAction.TPA_MAJScheduleLevels,
                                Param1 = $"updateLevel {scheduleLevel.name}"
                            };
                            await _logsRepository.InsertLogAsync(log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error updating level info for ScheduleLevel with ID {Id}: {Error}",
                    scheduleLevel.compteur, error);
                throw;
            }
        }

        /// <summary>
        /// Deletes a level together with its whole subtree and every schedule attached to any level
        /// in that subtree, all on one connection. No transaction wraps the steps, so rows deleted
        /// before a failure stay deleted, and the exception is logged and rethrown.
        /// </summary>
        public async Task DeleteScheduleLevelAsync(int id)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    await DeleteScheduleLevel1Async(connection, id);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error deleting ScheduleLevel with ID {Id}: {Error}", id, error);
                throw;
            }
        }

        /// <summary>
        /// Deletes every schedule whose SLevel equals id except the one keyed by except, and keeps
        /// the level row itself. For example, if level 4 has schedules 10, 11 and 12 and except is
        /// 11, schedules 10 and 12 are removed. An except of 0 removes all of them, because key 0
        /// is never collected.
        /// </summary>
        public async Task DeleteAllSchedulesForLevelAsync(int id, int except)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    // Get all schedules for this level
                    List<int> scheduleIds = new List<int>();

                    // The keys are collected into a list, and the reader is closed before any
                    // delete runs. The deletes reuse this same connection, which can only be used
                    // by one open reader at a time.
                    using (var command = new SqlCommand("SELECT * FROM Schedules WHERE Schedules.SLevel=@id", connection))
                    {
                        command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Column 0 of Schedules is read as the schedule key, so this
                                // relies on the table's first column being its int key. Null keys
                                // become 0 and are skipped.
                                int scheduleId = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                                if (scheduleId != 0)
                                {
                                    scheduleIds.Add(scheduleId);
                                }
                            }
                        }
                    }

                    // Delete each schedule
                    foreach (int scheduleId in scheduleIds)
                    {
                        // The schedule whose key equals except is skipped here, and the except
                        // value is still passed on to DestroyScheduleAsync.
                        if (scheduleId == except)
                        {
                            continue;
                        }
                        await DestroyScheduleAsync(connection, scheduleId, 0, except);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error deleting schedules for level {Id}: {Error}", id, error);
                throw;
            }
        }

        /// <summary>
        /// Does the same job as DeleteAllSchedulesForLevelAsync, but drops the except key while
        /// reading instead of while looping. It passes 0 instead of except on to
        /// DestroyScheduleAsync. The set of deleted schedules is the same for the same arguments.
        /// </summary>
        public async Task DeleteAllSchedulesForLevel2Async(int id, int except)
        {
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    // Get all schedules for this level
                    List<int> scheduleIds = new List<int>();

                    using (var command = new SqlCommand("SELECT * FROM Schedules WHERE Schedules.SLevel=@id", connection))
                    {
                        command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                int scheduleId = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                                if (scheduleId != 0 && scheduleId != except)
                                {
                                    scheduleIds.Add(scheduleId);
                                }
                            }
                        }
                    }

                    // Delete each schedule
                    foreach (int scheduleId in scheduleIds)
                    {
                        await DestroyScheduleAsync(connection, scheduleId, 0, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error deleting schedules for level {Id}: {Error}", id, error);
                throw;
            }
        }

        /// <summary>
        /// Inserts a child level under parent key master with the given masterLevel, and returns
        /// its new key from SCOPE_IDENTITY. It returns 0 when the insert fails or no identity comes
        /// back. A null name is stored as an empty string, and description and paramSL1 are not
        /// written.
        /// </summary>
        public async Task<int> AddSubLevelAsync(int companyId, int master, string name, string paramSL, int masterLevel)
        {
            int newId = 0;

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = @"
                    INSERT INTO ScheduleLevels(
                        [name],
                        [level],
                        [masterLevel],
                        [paramSL],
                        [company_ID]
                    ) VALUES (
                        @name,
                        @level,
                        @masterLevel,
                        @paramSL,
                        @companyId
                    );
                    SELECT SCOPE_IDENTITY();";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 50).Value = name ?? string.Empty;
                        command.Parameters.Add("@level", SqlDbType.Int).Value = master;
                        command.Parameters.Add("@masterLevel", SqlDbType.Int).Value = masterLevel;
                        command.Parameters.Add("@companyId", SqlDbType.Int).Value = companyId;

                        if (string.IsNullOrEmpty(paramSL))
                        {
                            command.Parameters.Add("@paramSL", SqlDbType.NVarChar, 255).Value = string.Empty;
                        }
                        else
                        {
                            var length = paramSL.Length;
                            length++;
                            command.Parameters.Add("@paramSL", SqlDbType.NVarChar, length * 2).Value = paramSL;
                        }

                        // SCOPE_IDENTITY is returned as a decimal, hence Convert.ToInt32 rather
                        // than a cast. It yields the identity created by this batch only.
                        var result = await command.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                        {
                            newId = Convert.ToInt32(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error adding sub-level: {Error}", error);
            }

            return newId;
        }

        /// <summary>
        /// Asks the GetFullScheduleLevelName stored procedure for the level's backslash-separated
        /// path. It returns an empty string when the procedure returns null or fails. The
        /// connection is managed by hand so it is closed and disposed in finally even after an
        /// exception.
        /// </summary>
        public async Task<string> GetFullScheduleLevelNameAsync(int levelId, TVTUser user = null)
        {
            string fullName = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = new SqlConnection(_connectionStringRead);
                await connection.OpenAsync();

                using var command = new SqlCommand("GetFullScheduleLevelName", connection);
                command.CommandType = CommandType.StoredProcedure;

                // Add parameters
                command.Parameters.Add("@LevelId", SqlDbType.Int).Value = levelId;

                // Add user headLevel parameter if user context is provided
                if (user != null)
                {
                    // Unlike the path lookup below, @UserHeadLevel is sent whenever a user is
                    // given, even when headLevel is 0.
                    command.Parameters.Add("@UserHeadLevel", SqlDbType.Int).Value = user.headLevel;
                }

                var result = await command.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    fullName = result.ToString();
                }
            }
            catch (Exception ex)
            {
                error = $"GetFullScheduleLevelName error: {ex.Message}";
                _logger.LogError(ex, "Error getting full schedule level name for level ID {LevelId}", levelId);
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        await connection.CloseAsync();
                    }
                    await connection.DisposeAsync();
                }
            }

            // Remove "Master Level\" prefix if present
            if (fullName != null && fullName != "" && fullName.StartsWith("Master Level\\"))
            {
                fullName = fullName.Substring(13);
            }

            return fullName;
        }

        /// <summary>
        /// Resolves a backslash path into a level key through the GetScheduleLevelIdFromPath stored
        /// procedure. It returns -1 when the path is not found, the result is null, or any error
        /// occurs. A null path is sent as an empty string, and size -1 declares the parameter as
        /// nvarchar(max).
        /// </summary>
        public async Task<int> GetScheduleLevelIdFromPathAsync(string fullPath, int companyId, TVTUser user = null)
        {
            int levelId = -1; // Default value if not found
            SqlConnection connection = null;

            try
            {
                connection = new SqlConnection(_connectionStringRead);
                await connection.OpenAsync();

                using var command = new SqlCommand("GetScheduleLevelIdFromPath", connection);
                command.CommandType = CommandType.StoredProcedure;

                // Add parameters
                command.Parameters.Add("@fullPath", SqlDbType.NVarChar, -1).Value = fullPath ?? string.Empty;
                command.Parameters.Add("@companyId", SqlDbType.Int).Value = companyId;

                // Add optional user headLevel parameter if user context is provided
                if (user != null && user.headLevel != 0)
                {
                    command.Parameters.Add("@userHeadLevel", SqlDbType.Int).Value = user.headLevel;
                }

                var result = await command.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    levelId = Convert.ToInt32(result);
                }
            }
            catch (SqlException sqlEx) when (sqlEx.Message.Contains("introuvable sous parent") || sqlEx.Message.Contains("not found under parent"))
            {
                // Handle custom error messages from the stored procedure more gracefully
                _logger.LogDebug("Schedule level path not found: {FullPath} - {Message}", fullPath, sqlEx.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting schedule level ID from path {FullPath}", fullPath);
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        await connection.CloseAsync();
                    }
                    await connection.DisposeAsync();
                }
            }

            return levelId; // Returns -1 if not found
        }
        /// <summary>
        /// Inserts the company's root level with the name "Master Level" and level 0, and returns
        /// its new key. It returns 0 on failure, which GetScheduleLevelsListAsync checks before
        /// using the result.
        /// </summary>
        private async Task<int> CreateMasterLevelAsync(int companyId)
        {
            int newId = 0;

            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    string sql = @"
                    INSERT INTO ScheduleLevels(
                        [name],
                        [level],
                        [company_ID]
                    ) VALUES (
                        @name,
                        '0',
                        @companyId
                    );
                    SELECT SCOPE_IDENTITY();";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 50).Value = "Master Level";
                        command.Parameters.Add("@companyId", SqlDbType.Int).Value = companyId;

                        var result = await command.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                        {
                            newId = Convert.ToInt32(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error creating master level for company {CompanyId}: {Error}", companyId, error);
            }

            return newId;
        }

        /// <summary>
        /// Copies one row into scheduleLevel by column position, so the query's column order must
        /// be compteur, level, name, description, company_ID, paramSL, paramSL1, masterLevel,
        /// FlagsWA. Null columns leave the object's existing value in place. A column whose type
        /// differs from the Get call throws.
        /// </summary>
        private void MapReaderToScheduleLevel(SqlDataReader reader, ScheduleLevels scheduleLevel)
        {
            if (!reader.IsDBNull(0)) scheduleLevel.compteur = reader.GetInt32(0);
            if (!reader.IsDBNull(1)) scheduleLevel.level = reader.GetInt32(1);
            if (!reader.IsDBNull(2)) scheduleLevel.name = reader.GetString(2);
            if (!reader.IsDBNull(3)) scheduleLevel.description = reader.GetString(3);
            if (!reader.IsDBNull(4)) scheduleLevel.company_ID = reader.GetInt32(4);
            if (!reader.IsDBNull(5)) scheduleLevel.paramSL = reader.GetString(5);
            if (!reader.IsDBNull(6)) scheduleLevel.paramSL1 = reader.GetString(6);
            if (!reader.IsDBNull(7)) scheduleLevel.masterLevel = reader.GetInt32(7);
            if (!reader.IsDBNull(8)) scheduleLevel.FlagsWA = reader.GetInt32(8);
        }

        /// <summary>
        /// Depth-first delete. All children (rows whose level equals id) are removed first, with
        /// their own subtrees, then this level's schedules, then the level row. For example, with 1
        /// the parent of 2 and 2 the parent of 3, the order is 3, then 2, then 1. The recursion
        /// relies on parent links forming a tree.
        /// </summary>
        private async Task DeleteScheduleLevel1Async(SqlConnection connection, int id)
        {
            // Find all child levels
            List<int> childLevelIds = new List<int>();
            string sql = "SELECT * FROM ScheduleLevels WHERE ScheduleLevels.level=@id";

            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                // The child keys are buffered and the reader is disposed before recursing, because
                // each recursive call runs new commands on this same connection.
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        int childId = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                        if (childId != 0)
                        {
                            childLevelIds.Add(childId);
                        }
                    }
                }
            }

            // Recursively delete child levels first
            foreach (int childId in childLevelIds)
            {
                await DeleteScheduleLevel1Async(connection, childId);
            }

            // Get all schedules attached to this level
            List<int> scheduleIds = new List<int>();
            sql = "SELECT * FROM Schedules WHERE Schedules.SLevel=@id";

            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        int scheduleId = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                        if (scheduleId != 0)
                        {
                            scheduleIds.Add(scheduleId);
                        }
                    }
                }
            }

            // Delete schedules
            foreach (int scheduleId in scheduleIds)
            {
                // Schedules are removed before the level row, so no Schedules row is left pointing
                // at a deleted SLevel.
                await DestroyScheduleAsync(connection, scheduleId, 0, 0);
            }

            // Delete the level itself
            sql = "DELETE FROM ScheduleLevels WHERE ScheduleLevels.compteur=@id";
            using (var deleteCommand = new SqlCommand(sql, connection))
            {
                deleteCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
                await deleteCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Deletes one Schedules row by its compteur key using the shared open connection. The
        /// statement uses only scheduleId.
        /// </summary>
        private async Task DestroyScheduleAsync(SqlConnection connection, int scheduleId, int param1, int param2)
        {
            // Remove schedule from Schedules table
            string sql = "DELETE FROM Schedules WHERE Schedules.compteur=@id";

            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@id", SqlDbType.Int).Value = scheduleId;
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input, and otherwise at most maxLength leading
        /// characters. For example, "abcdef" with maxLength 4 gives "abcd".
        /// </summary>
        private string ValidateLongueur(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Loads a subtree through the GetScheduleLevelsHierarchy stored procedure and maps each
        /// row with the same column order as the table queries. A null userHeadLevel is sent as
        /// DBNull. Unlike the other reads, failures are rethrown after logging.
        /// </summary>
        public async Task<List<ScheduleLevels>> GetScheduleLevelsHierarchyAsync(int companyId, int startingLevelId, int? userHeadLevel)
        {
            List<ScheduleLevels> scheduleLevelsList = new List<ScheduleLevels>();

            try
            {
                using (var connection = new SqlConnection(_connectionStringRead))
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetScheduleLevelsHierarchy", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@companyId", companyId);
                        command.Parameters.AddWithValue("@startingLevelId", startingLevelId);
                        // The cast to object is needed because int and DBNull share no common type
                        // for the ?? operator.
                        command.Parameters.AddWithValue("@userHeadLevel", userHeadLevel ?? (object)DBNull.Value);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var scheduleLevel = new ScheduleLevels();
                                MapReaderToScheduleLevel(reader, scheduleLevel);
                                scheduleLevelsList.Add(scheduleLevel);
                            }

                            _logger.LogInformation("Retrieved {Count} schedule levels in hierarchy starting from level {LevelId} using stored procedure",
                                scheduleLevelsList.Count, startingLevelId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting schedule levels hierarchy for company {CompanyId}, starting level {LevelId}",
                    companyId, startingLevelId);
                throw;
            }

            return scheduleLevelsList;
        }
    }
}
