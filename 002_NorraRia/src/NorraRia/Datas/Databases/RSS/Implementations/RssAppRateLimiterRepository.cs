/*
 * Implements a rate limiter shared across processes in SQL Server. Each granted slot is a row in
 * the RssAppRateLimit table, and a caller gets a slot only if no row newer than its minimum delay
 * exists. TryAcquireSlotAsync first deletes rows older than ten seconds through
 * CleanupOldEntriesInternalAsync, then checks and inserts inside one locked transaction.
 * CleanupOldEntriesAsync and ForceCleanupAsync run the same kind of delete on their own.
 * GetStatsAsync reports recent activity, and DoesTableExistAsync lets callers confirm the table
 * exists first. Every public method opens its own connection, catches all exceptions, logs them
 * and returns a fallback value instead of throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.RSS.Interfaces;

namespace NorraRia.Datas.Databases.RSS.Implementations
{
    public class RssAppRateLimiterRepository : IRssAppRateLimiterRepository
    {
        #region Private

        /// <summary>
        /// The connection string is read once from configuration, and every method opens a new
        /// SqlConnection with it, so no connection is kept between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<RssAppRateLimiterRepository> _logger;

        #endregion Private

        #region Constructeur

        public RssAppRateLimiterRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<RssAppRateLimiterRepository> logger)
        {
            // The constructor throws ArgumentNullException at once when the configured connection
            // string is null, instead of failing on the first query.
            _connectionString = tvToolsConfiguration.ConnectionString ??
                throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ??
                throw new ArgumentNullException(nameof(logger));
        }

        #endregion Constructeur

        #region Verification

        public async Task<bool> DoesTableExistAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // The table is matched by name alone in sys.tables of the connected database, so a
                // RssAppRateLimit table in any schema counts.
                const string sql = @"
                    SELECT COUNT(*)
                    FROM sys.tables
                    WHERE name = 'RssAppRateLimit'";

                using var command = new SqlCommand(sql, connection);
                var result = await command.ExecuteScalarAsync();
                var count = Convert.ToInt32(result);

                return count > 0;
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreachable server, is reported as false, so callers
                // cannot tell a missing table from a connection error.
                _logger.LogError(ex, "[RssAppRateLimiterRepo] Error checking if table exists");
                return false;
            }
        }

        #endregion Verification

        #region Interface Gestion

        public async Task<bool> TryAcquireSlotAsync(string processId, string operationName, double minimumDelayMs)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // One timestamp, taken before the delete, is used both for the window check and
                // for the inserted row, so the stored LastRequestAt and CreatedAt are equal.
                var now = DateTime.UtcNow;

                // The delete runs on the same connection but outside the transaction below, using
                // the default ten-second age. Its errors are swallowed, so a failed delete does
                // not stop the slot attempt.
                await CleanupOldEntriesInternalAsync(connection);

                using var transaction = connection.BeginTransaction();

                const string checkSql = @"
                    SELECT TOP 1 LastRequestAt
                    FROM RssAppRateLimit WITH (UPDLOCK, HOLDLOCK)
                    WHERE LastRequestAt > @MinTime
                    ORDER BY LastRequestAt DESC";

                using var checkCmd = new SqlCommand(checkSql, connection, transaction);

                // This sets the lower bound of the window. With minimumDelayMs 1100 at time T the
                // bound is T minus 1.1 s, so a row stamped 0.5 s before T blocks the caller and a
                // row stamped 1.2 s before T does not.
                checkCmd.Parameters.AddWithValue("@MinTime", now.AddMilliseconds(-minimumDelayMs));

                var lastRequestResult = await checkCmd.ExecuteScalarAsync();
                // A non-null result means a slot was already granted inside the window. Returning
                // here disposes the uncommitted transaction, which rolls it back and releases the
                // locks the check took.
                if (lastRequestResult != null)
                {
                    _logger.LogDebug("[RssAppRateLimiterRepo] Slot blocked, last request was at {LastRequest}", lastRequestResult);
                    return false;
                }

                // The check and this insert run in one transaction with the check holding its
                // locks, so two processes checking at the same moment cannot both get a slot.
                const string insertSql = @"
                    INSERT INTO RssAppRateLimit (LastRequestAt, ProcessId, OperationName, CreatedAt)
                    VALUES (@Now, @ProcessId, @OperationName, @CreatedAt)";

                await using var insertCmd = new SqlCommand(insertSql, connection, transaction);
                insertCmd.Parameters.AddWithValue("@Now", now);
                insertCmd.Parameters.AddWithValue("@ProcessId", processId);
                insertCmd.Parameters.AddWithValue("@OperationName", operationName);
                insertCmd.Parameters.AddWithValue("@CreatedAt", now);

                await insertCmd.ExecuteNonQueryAsync();
                // The commit makes the new row visible to other processes and releases the locks
                // taken by the check.
                transaction.Commit();

                _logger.LogDebug("[RssAppRateLimiterRepo] Slot acquired for {ProcessId}/{Operation}", processId, operationName);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RssAppRateLimiterRepo] Error trying to acquire slot");
                // Any exception, including one raised while taking locks or inserting, denies the
                // slot rather than granting it.
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection and runs the shared delete. It returns the number of rows whose
        /// CreatedAt is older than maxAgeSeconds, or 0 on any failure.
        /// </summary>
        public async Task<int> CleanupOldEntriesAsync(int maxAgeSeconds = 10)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var deletedRows = await CleanupOldEntriesInternalAsync(connection, maxAgeSeconds);
                return deletedRows;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RssAppRateLimiterRepo] Error during cleanup");
                return 0;
            }
        }
        
        public async Task<RateLimiterStats> GetStatsAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // The table check opens a second connection of its own. When the table is missing,
                // a result marked not healthy with a message is returned and the query below is
                // skipped.
                var tableExists = await DoesTableExistAsync();
                if (!tableExists)
                {
                    return new RateLimiterStats
                    {
                        IsHealthy = false,
                        ErrorMessage = "RssAppRateLimit table does not exist"
                    };
                }

                // Only rows created in the last ten seconds are counted. COUNT returns one row
                // even when nothing matches, and in that case MAX comes back as NULL.
                const string sql = @"
                    SELECT COUNT(*) as ActiveEntries,
                           MAX(LastRequestAt) as LastRequest,
                           COUNT(DISTINCT ProcessId) as ActiveProcesses
                    FROM RssAppRateLimit
                    WHERE CreatedAt > @Threshold";

                using var command = new SqlCommand(sql, connection);

                command.Parameters.AddWithValue("@Threshold", DateTime.UtcNow.AddSeconds(-10));

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var stats = new RateLimiterStats
                    {
                        IsHealthy = true,
                        ActiveEntries = reader.GetInt32(0),
                        LastRequest = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                        ActiveProcesses = reader.GetInt32(2)
                    };

                    // CanMakeRequest uses a fixed 1100 ms gap, whatever minimumDelayMs callers
                    // pass to TryAcquireSlotAsync. A last request 800 ms ago gives false, and one
                    // 1500 ms ago gives true.
                    if (stats.LastRequest.HasValue)
                    {
                        stats.TimeSinceLastRequest = DateTime.UtcNow - stats.LastRequest.Value;
                        stats.CanMakeRequest = stats.TimeSinceLastRequest.Value.TotalMilliseconds >= 1100;
                    }
                    else
                    {
                        // With no recent row, nothing blocks a request.
                        stats.CanMakeRequest = true;
                    }

                    return stats;
                }

                // Reached only if the reader yields no row at all. An aggregate query without
                // GROUP BY normally returns exactly one row.
                return new RateLimiterStats
                {
                    IsHealthy = true,
                    CanMakeRequest = true,
                    ActiveEntries = 0,
                    ActiveProcesses = 0
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RssAppRateLimiterRepo] Error getting stats");
                // The exception text is put in ErrorMessage, so callers reading the stats see the
                // failure without reading logs.
                return new RateLimiterStats
                {
                    IsHealthy = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes rows older than a fixed ten seconds. It returns true whenever the delete runs,
        /// even if no rows were removed, and false only on an exception.
        /// </summary>
        public async Task<bool> ForceCleanupAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                const string sql = "DELETE FROM RssAppRateLimit WHERE CreatedAt < @Threshold";
                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@Threshold", DateTime.UtcNow.AddSeconds(-10));

                var deletedRows = await command.ExecuteNonQueryAsync();

                _logger.LogInformation("[RssAppRateLimiterRepo] Force cleanup completed: {DeletedRows} rows removed", deletedRows);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RssAppRateLimiterRepo] Error during force cleanup");
                return false;
            }
        }

        #endregion Interface Gestion

        #region Prive

        /// <summary>
        /// The shared delete, called before each slot attempt and by CleanupOldEntriesAsync. It
        /// runs on the caller's already-open connection, without a transaction.
        /// </summary>
        private async Task<int> CleanupOldEntriesInternalAsync(SqlConnection connection, int maxAgeSeconds = 10)
        {
            try
            {
                const string cleanupSql = "DELETE FROM RssAppRateLimit WHERE CreatedAt < @CleanupThreshold";
                using var cleanupCmd = new SqlCommand(cleanupSql, connection);
                cleanupCmd.Parameters.AddWithValue("@CleanupThreshold", DateTime.UtcNow.AddSeconds(-maxAgeSeconds));

                var deletedRows = await cleanupCmd.ExecuteNonQueryAsync();
                return deletedRows;
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level and reported as 0, so a failed delete
                // never stops TryAcquireSlotAsync.
                _logger.LogDebug("[RssAppRateLimiterRepo] Error during cleanup: {Error}", ex.Message);
                return 0;
            }
        }

        #endregion Prive
    }
}
