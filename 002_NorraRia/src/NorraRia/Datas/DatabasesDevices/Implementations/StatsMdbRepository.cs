/*
 * Reads and writes three SQL Server tables (statsMDB, its child table statsMDBSub, and statsDiffs)
 * through parameterized ADO.NET commands. Each public method opens its own SqlConnection from the
 * connection string captured at construction, runs one statement, maps result columns by ordinal
 * position, and disposes the connection when the method ends. Database and mapping exceptions are
 * logged and turned into neutral results: the list built so far, an id of 0, or false. The
 * null-argument checks sit outside the try blocks, so those exceptions reach the caller. Title
 * values go through AddTextParameter, which sizes the NVarChar parameter from the text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    public class StatsMdbRepository : IStatsMdbRepository
    {
        /// <summary>
        /// Only the string is kept; no connection is held between calls, so methods share no open
        /// state and can be called in any order.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<StatsMdbRepository> _logger;

        public StatsMdbRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<StatsMdbRepository> logger)
        {
            // A missing connection string fails here at construction rather than on the first
            // query.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? 
                throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region StatsMdb Methods

        /// <summary>
        /// An id of 0 returns every row; any other value filters on compteur. If a failure happens
        /// partway through reading, the rows already added are still returned, so an empty or short
        /// list can mean either no data or an error.
        /// </summary>
        public async Task<List<statsMDB>> GetStatsMdbListAsync(int id)
        {
            List<statsMDB> statsList = new List<statsMDB>();
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql;
                if (id == 0)
                {
                    sql = "SELECT * FROM statsMDB;";
                }
                else
                {
                    sql = "SELECT * FROM statsMDB WHERE compteur = @Id;";
                }
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                // This check must match the id test above: the parameter is added only when the
                // filtered query text contains @Id.
                if (id != 0)
                {
                    command.Parameters.AddWithValue("@Id", id);
                }
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by position, so this relies on the table's column order
                    // being counter, mdbId, mdbName, mdbRecordId, Title, lastModified. A NULL
                    // column leaves the property at its default, and a type mismatch throws, which
                    // is caught and logged.
                    statsMDB stats = new statsMDB();
                    if (!reader.IsDBNull(0))
                        stats.counter = reader.GetInt32(0);
                    if (!reader.IsDBNull(1))
                        stats.mdbId = reader.GetInt32(1);
                    if (!reader.IsDBNull(2))
                        stats.mdbName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                        stats.mdbRecordId = reader.GetInt32(3);
                    if (!reader.IsDBNull(4))
                        stats.Title = reader.GetString(4);
                    if (!reader.IsDBNull(5))
                        stats.lastModified = reader.GetDateTime(5);
                    
                    statsList.Add(stats);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting StatsMDB list: {Message}", ex.Message);
            }
            
            return statsList;
        }

        /// <summary>
        /// Returns the new identity value, or 0 when no identity comes back or the insert fails.
        /// The caller's counter and lastModified values are not used.
        /// </summary>
        public async Task<int> InsertStatsMdbAsync(statsMDB statsMdb)
        {
            if (statsMdb == null) throw new ArgumentNullException(nameof(statsMdb));
            
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = @"
                    INSERT INTO statsMDB ([mdbId], [mdbName], [mdbRecordId], [Title], [lastModified])
                    VALUES (@MdbId, @MdbName, @MdbRecordId, @Title, @LastModified);
                    SELECT SCOPE_IDENTITY();";
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                // The timestamp comes from the application machine's local clock, not from the
                // database server.
                DateTime currentTime = DateTime.Now;
                
                command.Parameters.AddWithValue("@MdbId", statsMdb.mdbId);
                command.Parameters.AddWithValue("@MdbRecordId", statsMdb.mdbRecordId);
                // SqlDbType.DateTime stores time only to about 3 ms precision, so the saved value
                // can differ slightly from currentTime.
                command.Parameters.Add("@LastModified", System.Data.SqlDbType.DateTime).Value = currentTime;
                // A null name is stored as an empty string rather than as NULL.
                command.Parameters.Add("@MdbName", System.Data.SqlDbType.NVarChar, 512).Value = statsMdb.mdbName ?? string.Empty;
                AddTextParameter(command, "@Title", statsMdb.Title, 255);
                
                // The INSERT returns no result set, so ExecuteScalarAsync reads the
                // SCOPE_IDENTITY() row. That value is numeric, which is why it is converted to int
                // rather than cast.
                object result = await command.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting StatsMDB: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Only Title and lastModified are written, keyed by counter; the other fields on the
        /// object are ignored. Returns false both when no row has that counter and when the update
        /// fails.
        /// </summary>
        public async Task<bool> UpdateStatsMdbAsync(statsMDB statsMdb)
        {
            if (statsMdb == null) throw new ArgumentNullException(nameof(statsMdb));
            
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = @"
                    UPDATE statsMDB 
                    SET [Title] = @Title, 
                        [lastModified] = @LastModified
                    WHERE [compteur] = @Id;";
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                command.Parameters.AddWithValue("@Id", statsMdb.counter);
                command.Parameters.Add("@LastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                AddTextParameter(command, "@Title", statsMdb.Title, 255);
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating StatsMDB: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes at most the row with that compteur and returns false when no row matched.
        /// </summary>
        public async Task<bool> DeleteStatsMdbAsync(int id)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = "DELETE FROM statsMDB WHERE compteur = @Id;";
                using SqlCommand command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@Id", id);
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting StatsMDB: {Message}", ex.Message);
                return false;
            }
        }

        #endregion

        #region StatsMdbSub Methods

        /// <summary>
        /// A statsMdbId of 0 returns all child rows; any other value returns only the children of
        /// that parent.
        /// </summary>
        public async Task<List<statsMDBSub>> GetStatsMdbSubListAsync(int statsMdbId)
        {
            List<statsMDBSub> statsList = new List<statsMDBSub>();
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql;
                if (statsMdbId == 0)
                {
                    sql = "SELECT * FROM statsMDBSub;";
                }
                else
                {
                    sql = "SELECT * FROM statsMDBSub WHERE statsMDBId = @StatsMdbId;";
                }
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                if (statsMdbId != 0)
                {
                    command.Parameters.AddWithValue("@StatsMdbId", statsMdbId);
                }
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Mapped by ordinal as counter, statsMDBId, idComputer, startD, version; NULL
                    // columns keep the property defaults.
                    statsMDBSub stats = new statsMDBSub();
                    if (!reader.IsDBNull(0))
                        stats.counter = reader.GetInt32(0);
                    if (!reader.IsDBNull(1))
                        stats.statsMDBId = reader.GetInt32(1);
                    if (!reader.IsDBNull(2))
                        stats.idComputer = reader.GetInt32(2);
                    if (!reader.IsDBNull(3))
                        stats.startD = reader.GetDateTime(3);
                    if (!reader.IsDBNull(4))
                        stats.version = reader.GetInt32(4);
                    
                    statsList.Add(stats);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting StatsMDBSub list: {Message}", ex.Message);
            }
            
            return statsList;
        }

        /// <summary>
        /// startD is always set to the current local time, ignoring the value on the object. The
        /// return value is the new identity or 0.
        /// </summary>
        public async Task<int> InsertStatsMdbSubAsync(statsMDBSub statsMdbSub)
        {
            if (statsMdbSub == null) throw new ArgumentNullException(nameof(statsMdbSub));
            
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = @"
                    INSERT INTO statsMDBSub ([statsMDBId], [idComputer], [startD], [version])
                    VALUES (@StatsMdbId, @IdComputer, @StartDate, @Version);
                    SELECT SCOPE_IDENTITY();";
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                command.Parameters.AddWithValue("@StatsMdbId", statsMdbSub.statsMDBId);
                command.Parameters.AddWithValue("@IdComputer", statsMdbSub.idComputer);
                command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.AddWithValue("@Version", statsMdbSub.version);
                
                object result = await command.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting StatsMDBSub: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Deletes every child row of the given parent. It returns false when the parent had no
        /// children, so false does not by itself mean a failure.
        /// </summary>
        public async Task<bool> DeleteStatsMdbSubAsync(int statsMdbId)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = "DELETE FROM statsMDBSub WHERE statsMDBId = @StatsMdbId;";
                using SqlCommand command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@StatsMdbId", statsMdbId);
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting StatsMDBSub: {Message}", ex.Message);
                return false;
            }
        }

        #endregion

        #region StatsDiffs Methods

        /// <summary>
        /// The type value selects the query: 0 filters by mdbId and date, 1 and 3 also filter by
        /// diffId (3 only for mdbType 0), 2 lists distinct diffId/mdbId pairs for mdbType 0, and
        /// any other value returns the whole table.
        /// </summary>
        public async Task<List<statsDiffs>> GetStatsDiffsListAsync(int id, int idDiff, int type, DateTime startDate, DateTime endDate)
        {
            List<statsDiffs> statsList = new List<statsDiffs>();
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql;
                switch (type)
                {
                    case 0: // Get all for a specific mdbId
                        // CONVERT(date, ...) drops the time of day, and BETWEEN includes both
                        // ends. The date is compared to the DateTime parameters as midnight, so an
                        // endDate with any time still includes its own day, but a startDate
                        // carrying a time such as 15:00 excludes rows from its own day.
                        sql = "SELECT * FROM statsDiffs WHERE mdbId = @Id AND (CONVERT(date, lastModified) BETWEEN @StartDate AND @EndDate);";
                        break;
                    case 1: // Get specific diffId for a mdbId
                        sql = "SELECT * FROM statsDiffs WHERE mdbId = @Id AND diffId = @DiffId AND (CONVERT(date, lastModified) BETWEEN @StartDate AND @EndDate);";
                        break;
                    case 2: // Get list of unique diffIds and mdbIds
                        sql = "SELECT DISTINCT diffId, mdbId FROM statsDiffs WHERE mdbType = 0;";
                        break;
                    case 3: // Get specific diffId for a mdbId with mdbType = 0
                        sql = "SELECT * FROM statsDiffs WHERE mdbType = 0 AND mdbId = @Id AND diffId = @DiffId AND (CONVERT(date, lastModified) BETWEEN @StartDate AND @EndDate);";
                        break;
                    default:
                        sql = "SELECT * FROM statsDiffs;";
                        break;
                }
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                // Type 2 has no placeholders, so it gets no parameters. The default query also has
                // none, and the values added for it are simply unused by the SQL.
                if (type != 2)
                {
                    command.Parameters.AddWithValue("@Id", id);
                    command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = startDate;
                    command.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime).Value = endDate;
                    
                    // Only the queries for types 1 and 3 contain @DiffId.
                    if (type == 1 || type == 3)
                    {
                        command.Parameters.AddWithValue("@DiffId", idDiff);
                    }
                }
                
                using SqlDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    statsDiffs stats = new statsDiffs();
                    
                    // The DISTINCT query returns diffId first and mdbId second, which is the
                    // reverse of their table positions. Each item therefore holds one unique pair,
                    // with counter, mdbType and lastModified left at their defaults.
                    if (type == 2) // Special handling for query with only 2 fields
                    {
                        if (!reader.IsDBNull(0))
                            stats.diffId = reader.GetInt32(0);
                        if (!reader.IsDBNull(1))
                            stats.mdbId = reader.GetInt32(1);
                    }
                    else // Standard handling for queries with all fields
                    {
                        // Relies on the table column order counter, diffId, mdbId, mdbType,
                        // lastModified.
                        if (!reader.IsDBNull(0))
                            stats.counter = reader.GetInt32(0);
                        if (!reader.IsDBNull(1))
                            stats.diffId = reader.GetInt32(1);
                        if (!reader.IsDBNull(2))
                            stats.mdbId = reader.GetInt32(2);
                        if (!reader.IsDBNull(3))
                            stats.mdbType = reader.GetInt32(3);
                        if (!reader.IsDBNull(4))
                            stats.lastModified = reader.GetDateTime(4);
                    }
                    
                    statsList.Add(stats);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting StatsDiffs list: {Message}", ex.Message);
            }
            
            return statsList;
        }

        /// <summary>
        /// Unlike the other inserts, lastModified comes from the caller rather than the current
        /// time. Returns the new identity or 0.
        /// </summary>
        public async Task<int> InsertStatsDiffsAsync(int diffId, int mdbId, int mdbType, DateTime lastModified)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = @"
                    INSERT INTO statsDiffs ([diffId], [mdbId], [mdbType], [lastModified])
                    VALUES (@DiffId, @MdbId, @MdbType, @LastModified);
                    SELECT SCOPE_IDENTITY();";
                
                using SqlCommand command = new SqlCommand(sql, connection);
                
                command.Parameters.AddWithValue("@DiffId", diffId);
                command.Parameters.AddWithValue("@MdbId", mdbId);
                command.Parameters.AddWithValue("@MdbType", mdbType);
                command.Parameters.Add("@LastModified", System.Data.SqlDbType.DateTime).Value = lastModified;
                
                object result = await command.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting StatsDiffs: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Clears every statsDiffs row with mdbType 0 regardless of date. It returns true even when
        /// nothing was deleted; false means only that an error occurred.
        /// </summary>
        public async Task<bool> DeleteStatsDiffsAsync()
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = "DELETE FROM statsDiffs WHERE mdbType = 0;";
                using SqlCommand command = new SqlCommand(sql, connection);
                
                int rowsAffected = await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting StatsDiffs: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes rows of every mdbType whose lastModified is older than 94 days before now. For
        /// example, a run at noon deletes a row stamped 11:59 on the day 94 days back and keeps one
        /// stamped 12:01. It returns true however many rows were deleted.
        /// </summary>
        public async Task<bool> CleanupOldStatsDiffsAsync()
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                string sql = "DELETE FROM statsDiffs WHERE lastModified < @Date;";
                using SqlCommand command = new SqlCommand(sql, connection);
                
                // Uses the application's local clock, matching how the insert methods stamp
                // lastModified.
                DateTime cutoffDate = DateTime.Now.AddDays(-94);
                command.Parameters.Add("@Date", System.Data.SqlDbType.DateTime).Value = cutoffDate;
                
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up old StatsDiffs: {Message}", ex.Message);
                return false;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// A null or empty value is sent as an empty string with the default size, so Title is
        /// never stored as NULL through this helper. For non-empty text the size is derived from
        /// the text itself, so defaultSize does not cap the length.
        /// </summary>
        private void AddTextParameter(SqlCommand command, string paramName, string paramValue, int defaultSize = 255)
        {
            if (string.IsNullOrEmpty(paramValue))
            {
                command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, defaultSize).Value = string.Empty;
                return;
            }
            
            // The size is twice the length plus one. For example, "News" (4 characters) gives a
            // size of (4 + 1) * 2 = 10, which is always larger than the text.
            int paramSize = paramValue.Length + 1;
            var defViewParam = command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, paramSize * 2);
            defViewParam.Value = paramValue;
        }

        #endregion
    }
}
