/*
 * Writes and reads audit rows for submitted SQL queries in the ResearchAuditLog table.
 * LogQueryAsync inserts one row and returns its new identity, and GetQueryCountByIPAsync counts a
 * client's rows since a given time. The two list methods return rows newest first, each row built
 * by MapReaderToLog. Every method opens its own connection, logs any exception and returns a
 * fallback value, 0 or a list that may be partial, instead of throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Research.Interfaces;
using NorraRia.Datas.Databases.Research.Models;

namespace NorraRia.Datas.Databases.Research.Implementations
{
    /// <summary>
    /// Repository for logging and querying audit data of SQL queries.
    /// </summary>
    public class ResearchAuditRepository : IResearchAuditRepository
    {
        #region Private

        private readonly string _connectionString;
        /// <summary>
        /// The read methods use this string. The constructor gives it the same value as the write
        /// string, so reads and writes reach the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<ResearchAuditRepository> _logger;

        #endregion Private

        #region Constructeur

        public ResearchAuditRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ResearchAuditRepository> logger)
        {
            _connectionString = tvToolsConfiguration.ConnectionString ??
                throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ??
                throw new ArgumentNullException(nameof(logger));
        }

        #endregion Constructeur

        #region Interface Gestion

        public async Task<int> LogQueryAsync(ResearchAuditLog log)
        {
            // A null log is ignored and reported as 0, the same value returned when the insert
            // fails, so callers cannot tell the two cases apart.
            if (log == null)
                return 0;

            await using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // The insert and the SCOPE_IDENTITY select run as one batch on one command, so the
                // scalar result is the identity created by this insert in this scope. It is cast
                // to INT before Convert.ToInt32 reads it.
                const string sql = @"
                    INSERT INTO ResearchAuditLog
                        ([Timestamp], [ClientIP], [Query], [Success], [ErrorMessage], [UserAgent], [RowsReturned], [ExecutionTimeMs])
                    VALUES
                        (@Timestamp, @ClientIP, @Query, @Success, @ErrorMessage, @UserAgent, @RowsReturned, @ExecutionTimeMs);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@Timestamp", SqlDbType.DateTime2).Value = log.Timestamp;
                command.Parameters.Add("@ClientIP", SqlDbType.NVarChar, 50).Value = log.ClientIP;
                // Size -1 makes the parameter nvarchar(max), so long query text is not cut short
                // by the parameter.
                command.Parameters.Add("@Query", SqlDbType.NVarChar, -1).Value = log.Query;
                command.Parameters.Add("@Success", SqlDbType.Bit).Value = log.Success;
                // Optional fields are sent as DBNull.Value, because ADO.NET treats a parameter
                // whose Value is null as not supplied rather than as SQL NULL.
                command.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar, 500).Value = (object?)log.ErrorMessage ?? DBNull.Value;
                command.Parameters.Add("@UserAgent", SqlDbType.NVarChar, 500).Value = (object?)log.UserAgent ?? DBNull.Value;
                command.Parameters.Add("@RowsReturned", SqlDbType.Int).Value = (object?)log.RowsReturned ?? DBNull.Value;
                command.Parameters.Add("@ExecutionTimeMs", SqlDbType.Int).Value = (object?)log.ExecutionTimeMs ?? DBNull.Value;

                var result = await command.ExecuteScalarAsync();
                var newId = Convert.ToInt32(result);

                _logger.LogInformation("[ResearchAuditRepository] Query logged with ID {LogId}, IP {IP}, Success {Success}",
                    newId, log.ClientIP, log.Success);

                return newId;
            }
            catch (Exception ex)
            {
                // The failure is logged with the client IP and reported as 0, so a failed audit
                // write does not reach the caller as an exception.
                _logger.LogError(ex, "[ResearchAuditRepository] Error logging query from IP {IP}: {Message}",
                    log.ClientIP, ex.Message);
                return 0;
            }
        }

        public async Task<int> GetQueryCountByIPAsync(string clientIP, DateTime since)
        {
            await using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                // Matches the exact ClientIP string, with an inclusive lower bound on Timestamp.
                // For example, since set to one hour before now counts every row stamped in that
                // hour, including one stamped exactly at the bound.
                const string sql = @"
                    SELECT COUNT(*)
                    FROM ResearchAuditLog
                    WHERE ClientIP = @ClientIP
                      AND Timestamp >= @Since";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@ClientIP", SqlDbType.NVarChar, 50).Value = clientIP;
                command.Parameters.Add("@Since", SqlDbType.DateTime2).Value = since;

                var result = await command.ExecuteScalarAsync();
                return Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ResearchAuditRepository] Error getting query count for IP {IP}: {Message}",
                    clientIP, ex.Message);
                // On error the count is 0, which looks the same as having no queries in the
                // period.
                return 0;
            }
        }

        public async Task<List<ResearchAuditLog>> GetRecentLogsAsync(int count = 100)
        {
            var logs = new List<ResearchAuditLog>();
            await using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                // count is written into the SQL text as TOP n instead of being passed as a
                // parameter. With the default of 100, at most the 100 rows with the latest
                // Timestamp are returned.
                var sql = $@"
                    SELECT TOP {count}
                        Id, Timestamp, ClientIP, Query, Success, ErrorMessage, UserAgent, RowsReturned, ExecutionTimeMs
                    FROM ResearchAuditLog
                    ORDER BY Timestamp DESC";

                using var command = new SqlCommand(sql, connection);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    logs.Add(MapReaderToLog(reader));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ResearchAuditRepository] Error getting recent logs: {Message}",
                    ex.Message);
            }
            // If reading fails partway, the list still holds the rows mapped so far, so a
            // non-empty result does not prove the query finished.
            return logs;
        }

        public async Task<List<ResearchAuditLog>> GetLogsByIPAsync(string clientIP, int count = 50)
        {
            var logs = new List<ResearchAuditLog>();
            await using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                // The same query as the recent-logs one, filtered by ClientIP, returning by
                // default up to 50 of that client's newest rows.
                var sql = $@"
                    SELECT TOP {count}
                        Id, Timestamp, ClientIP, Query, Success, ErrorMessage, UserAgent, RowsReturned, ExecutionTimeMs
                    FROM ResearchAuditLog
                    WHERE ClientIP = @ClientIP
                    ORDER BY Timestamp DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@ClientIP", SqlDbType.NVarChar, 50).Value = clientIP;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    logs.Add(MapReaderToLog(reader));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ResearchAuditRepository] Error getting logs for IP {IP}: {Message}",
                    clientIP, ex.Message);
            }
            return logs;
        }

        #endregion Interface Gestion

        #region Prive

        /// <summary>
        /// Maps a SqlDataReader row to a ResearchAuditLog object.
        /// </summary>
        private ResearchAuditLog MapReaderToLog(SqlDataReader reader)
        {
            // Columns are read by position, so both SELECT statements must keep the order Id,
            // Timestamp, ClientIP, Query, Success, ErrorMessage, UserAgent, RowsReturned,
            // ExecutionTimeMs. The four nullable columns are checked with IsDBNull before they are
            // read.
            return new ResearchAuditLog
            {
                Id = reader.GetInt32(0),
                Timestamp = reader.GetDateTime(1),
                ClientIP = reader.GetString(2),
                Query = reader.GetString(3),
                Success = reader.GetBoolean(4),
                ErrorMessage = reader.IsDBNull(5) ? null : reader.GetString(5),
                UserAgent = reader.IsDBNull(6) ? null : reader.GetString(6),
                RowsReturned = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                ExecutionTimeMs = reader.IsDBNull(8) ? null : reader.GetInt32(8)
            };
        }

        #endregion Prive
    }
}
