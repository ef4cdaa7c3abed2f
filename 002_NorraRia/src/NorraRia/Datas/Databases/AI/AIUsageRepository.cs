/*
 * Stores AI usage metrics as rows of the SQL Server table AIUsageMetrics and reads aggregate
 * statistics back from it. A row is first inserted with request details, keyed by a request id,
 * and later patched by that id with whatever values an arbitrary object carries. The statistics
 * methods filter either on the precomputed CreatedDate or CreatedMonth columns or on a date range,
 * and turn token, cost, success and timing columns into totals, averages and per-application or
 * per-model breakdowns. Each call opens and disposes its own connection, so the repository holds
 * no state beyond the connection string read at construction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Common.Services.AI;

namespace NorraRia.Datas.Databases.AI
{
    public class AIUsageRepository : IAIUsageRepository
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<AIUsageRepository> _logger;
        /// <summary>
        /// Copied once from the configuration in the constructor, so a later change to the
        /// configuration's connection string does not reach an existing repository.
        /// </summary>
        private readonly string _connectionString;

        public AIUsageRepository(ITVToolsConfiguration configuration, ILogger<AIUsageRepository> logger)
        {
            _configuration = configuration;
            _logger = logger;
            _connectionString = configuration.ConnectionString;
        }

        /// <summary>
        /// Inserts one row and returns its identity value; only the request-side columns are
        /// written, and success, token, cost and timing columns are left for a later update by
        /// request id.
        /// </summary>
        public async Task<int> InsertAsync(AIUsageMetric metric)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The INSERT and the SELECT run as one batch on one connection, so SCOPE_IDENTITY
            // returns the identity generated by this insert rather than one from another session.
            using var command = new SqlCommand(@"
                INSERT INTO AIUsageMetrics (
                    Provider, Application, Model, RecordSetId, UserId, RequestId,
                    RequestType, SourceLanguage, TargetLanguage, ContentLength,
                    CreatedAt, CreatedDate, CreatedMonth
                ) VALUES (
                    @Provider, @Application, @Model, @RecordSetId, @UserId, @RequestId,
                    @RequestType, @SourceLanguage, @TargetLanguage, @ContentLength,
                    @CreatedAt, @CreatedDate, @CreatedMonth
                );
                SELECT CAST(SCOPE_IDENTITY() as int);", connection);

            // Each nullable property is mapped to DBNull because AddWithValue with a plain null
            // leaves the parameter without a value and the command fails; a null property
            // therefore becomes SQL NULL.
            command.Parameters.AddWithValue("@Provider", metric.Provider ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Application", metric.Application ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Model", metric.Model ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RecordSetId", metric.RecordSetId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@UserId", metric.UserId ?? (object)DBNull.Value);
            // The request id, creation timestamp, date and month are passed without a DBNull
            // fallback, so they are written as given; the request id is what UpdateAsync later
            // matches on.
            command.Parameters.AddWithValue("@RequestId", metric.RequestId);
            command.Parameters.AddWithValue("@RequestType", metric.RequestType ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@SourceLanguage", metric.SourceLanguage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@TargetLanguage", metric.TargetLanguage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ContentLength", metric.ContentLength ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CreatedAt", metric.CreatedAt);
            command.Parameters.AddWithValue("@CreatedDate", metric.CreatedDate);
            command.Parameters.AddWithValue("@CreatedMonth", metric.CreatedMonth);

            // ExecuteScalarAsync returns the first column of the first row produced, here the cast
            // identity, which Convert.ToInt32 turns into the returned id.
            var id = Convert.ToInt32(await command.ExecuteScalarAsync());
            _logger.LogDebug($"[AIUsageRepository] Inserted metric with ID: {id}");
            return id;
        }

        public async Task UpdateAsync(Guid requestId, object updates)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var setClauses = new List<string>();
            using var command = new SqlCommand();
            command.Connection = connection;
            command.Parameters.AddWithValue("@RequestId", requestId);

            // Use reflection to build dynamic update
            var updateProps = updates.GetType().GetProperties();
            // Properties whose value is null are skipped, so this method can never set a column to
            // NULL, and each remaining property name must match a column of AIUsageMetrics or the
            // statement fails when executed.
            foreach (var prop in updateProps)
            {
                var value = prop.GetValue(updates);
                if (value != null)
                {
                    setClauses.Add($"{prop.Name} = @{prop.Name}");
                    command.Parameters.AddWithValue($"@{prop.Name}", value);
                }
            }

            // When every property is null there is nothing to set; the method logs and returns
            // without running a command, leaving the opened connection to be disposed.
            if (!setClauses.Any())
            {
                _logger.LogWarning($"[AIUsageRepository] No fields to update for RequestId: {requestId}");
                return;
            }

            command.CommandText = $@"
                UPDATE AIUsageMetrics
                SET {string.Join(", ", setClauses)}
                WHERE RequestId = @RequestId";

            // Zero affected rows means no row carries this request id, for example if the insert
            // has not happened; this is only logged, not raised as an error.
            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected == 0)
            {
                _logger.LogWarning($"[AIUsageRepository] No rows updated for RequestId: {requestId}");
            }
            else
            {
                _logger.LogDebug($"[AIUsageRepository] Updated {rowsAffected} row(s) for RequestId: {requestId}");
            }
        }

        /// <summary>
        /// Summarises one calendar day from the CreatedDate column, optionally for one provider,
        /// and adds a per-application breakdown when the day has any calls.
        /// </summary>
        public async Task<AIUsageStats> GetDailyStatsAsync(DateTime date, string provider = null)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The same clause text is reused in both queries so the provider filter can be
            // appended to it by text replacement.
            var whereClause = "CreatedDate = @Date";
            // An aggregate query without GROUP BY returns exactly one row even when nothing
            // matches, giving a count of 0 and NULL sums that ISNULL or the IsDBNull checks below
            // turn into 0; cost is stored in cents and divided by 100.0, so 1234 cents reads back
            // as 12.34.
            var query = @"
                SELECT
                    COUNT(*) as TotalCalls,
                    SUM(CASE WHEN IsSuccess = 1 THEN 1 ELSE 0 END) as SuccessfulCalls,
                    SUM(CASE WHEN IsSuccess = 0 THEN 1 ELSE 0 END) as FailedCalls,
                    ISNULL(SUM(InputTokens), 0) as TotalInputTokens,
                    ISNULL(SUM(OutputTokens), 0) as TotalOutputTokens,
                    ISNULL(SUM(TotalCostCents), 0) / 100.0 as TotalCostEuros,
                    ISNULL(AVG(ResponseTimeMs), 0) as AvgResponseTimeMs,
                    ISNULL(MAX(ResponseTimeMs), 0) as MaxResponseTimeMs,
                    COUNT(DISTINCT UserId) as UniqueUsers,
                    COUNT(DISTINCT RecordSetId) as UniqueRecordSets
                FROM AIUsageMetrics
                WHERE " + whereClause;

            if (!string.IsNullOrEmpty(provider))
            {
                // Replace swaps the clause for the clause plus the provider condition; the clause
                // text appears once in the query, so only the WHERE line changes.
                query = query.Replace(whereClause, whereClause + " AND Provider = @Provider");
            }

            using var command = new SqlCommand(query, connection);
            // Only the date part is passed, so a time of day in the argument does not affect which
            // rows match CreatedDate.
            command.Parameters.AddWithValue("@Date", date.Date);
            if (!string.IsNullOrEmpty(provider))
            {
                command.Parameters.AddWithValue("@Provider", provider);
            }

            // The empty default is returned only if no row is read, in which case TotalCalls stays
            // 0 and the breakdown query is skipped.
            var stats = new AIUsageStats();
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                stats = new AIUsageStats
                {
                    Date = date,
                    Provider = provider,
                    TotalCalls = reader.GetInt32(0),
                    SuccessfulCalls = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    FailedCalls = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    TotalInputTokens = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    TotalOutputTokens = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                    TotalCostEuros = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    AvgResponseTimeMs = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    MaxResponseTimeMs = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    UniqueUsers = reader.GetInt32(8),
                    UniqueRecordSets = reader.GetInt32(9),
                    ByApplication = new List<AIUsageByApplication>()
                };
            }

            // The first reader must be closed before a second command runs on the same connection,
            // because only one open reader per connection is allowed unless multiple active result
            // sets are enabled.
            reader.Close();

            // Get breakdown by application
            if (stats.TotalCalls > 0)
            {
                // Groups the same filtered rows by Application; rows with a NULL application form
                // one group, which is reported with an empty string name.
                var appQuery = @"
                    SELECT
                        Application,
                        COUNT(*) as Calls,
                        ISNULL(SUM(TotalCostCents), 0) / 100.0 as CostEuros,
                        ISNULL(SUM(TotalTokens), 0) as Tokens
                    FROM AIUsageMetrics
                    WHERE " + whereClause + @"
                    GROUP BY Application";

                if (!string.IsNullOrEmpty(provider))
                {
                    appQuery = appQuery.Replace(whereClause, whereClause + " AND Provider = @Provider");
                }

                using var appCommand = new SqlCommand(appQuery, connection);
                appCommand.Parameters.AddWithValue("@Date", date.Date);
                if (!string.IsNullOrEmpty(provider))
                {
                    appCommand.Parameters.AddWithValue("@Provider", provider);
                }

                using var appReader = await appCommand.ExecuteReaderAsync();
                while (await appReader.ReadAsync())
                {
                    stats.ByApplication.Add(new AIUsageByApplication
                    {
                        Application = appReader.IsDBNull(0) ? "" : appReader.GetString(0),
                        Calls = appReader.GetInt32(1),
                        CostEuros = appReader.IsDBNull(2) ? 0 : appReader.GetDecimal(2),
                        Tokens = appReader.IsDBNull(3) ? 0 : appReader.GetInt32(3)
                    });
                }
            }

            // For a day with no calls this returns totals of zero and an empty breakdown list.
            return stats;
        }

        /// <summary>
        /// Works like GetDailyStatsAsync but filters on the integer CreatedMonth column instead of
        /// a date.
        /// </summary>
        public async Task<AIUsageStats> GetMonthlyStatsAsync(int year, int month, string provider = null)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Month as YYYYMM integer
            var monthValue = year * 100 + month;

            var whereClause = "CreatedMonth = @Month";
            var query = @"
                SELECT
                    COUNT(*) as TotalCalls,
                    SUM(CASE WHEN IsSuccess = 1 THEN 1 ELSE 0 END) as SuccessfulCalls,
                    SUM(CASE WHEN IsSuccess = 0 THEN 1 ELSE 0 END) as FailedCalls,
                    ISNULL(SUM(InputTokens), 0) as TotalInputTokens,
                    ISNULL(SUM(OutputTokens), 0) as TotalOutputTokens,
                    ISNULL(SUM(TotalCostCents), 0) / 100.0 as TotalCostEuros,
                    ISNULL(AVG(ResponseTimeMs), 0) as AvgResponseTimeMs,
                    ISNULL(MAX(ResponseTimeMs), 0) as MaxResponseTimeMs,
                    COUNT(DISTINCT UserId) as UniqueUsers,
                    COUNT(DISTINCT RecordSetId) as UniqueRecordSets
                FROM AIUsageMetrics
                WHERE " + whereClause;

            if (!string.IsNullOrEmpty(provider))
            {
                query = query.Replace(whereClause, whereClause + " AND Provider = @Provider");
            }

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@Month", monthValue);
            if (!string.IsNullOrEmpty(provider))
            {
                command.Parameters.AddWithValue("@Provider", provider);
            }

            var stats = new AIUsageStats();
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                stats = new AIUsageStats
                {
                    Date = new DateTime(year, month, 1),
                    Provider = provider,
                    TotalCalls = reader.GetInt32(0),
                    SuccessfulCalls = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    FailedCalls = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    TotalInputTokens = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    TotalOutputTokens = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                    TotalCostEuros = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    AvgResponseTimeMs = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    MaxResponseTimeMs = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    UniqueUsers = reader.GetInt32(8),
                    UniqueRecordSets = reader.GetInt32(9),
                    ByApplication = new List<AIUsageByApplication>()
                };
            }

            // Closed for the same reason as in the daily method: the breakdown command reuses this
            // connection.
            reader.Close();

            // Get breakdown by application
            if (stats.TotalCalls > 0)
            {
                // Same per-application grouping as the daily breakdown, filtered by month value
                // and optional provider.
                var appQuery = @"
                    SELECT
                        Application,
                        COUNT(*) as Calls,
                        ISNULL(SUM(TotalCostCents), 0) / 100.0 as CostEuros,
                        ISNULL(SUM(TotalTokens), 0) as Tokens
                    FROM AIUsageMetrics
                    WHERE " + whereClause + @"
                    GROUP BY Application";

                if (!string.IsNullOrEmpty(provider))
                {
                    appQuery = appQuery.Replace(whereClause, whereClause + " AND Provider = @Provider");
                }

                using var appCommand = new SqlCommand(appQuery, connection);
                appCommand.Parameters.AddWithValue("@Month", monthValue);
                if (!string.IsNullOrEmpty(provider))
                {
                    appCommand.Parameters.AddWithValue("@Provider", provider);
                }

                using var appReader = await appCommand.ExecuteReaderAsync();
                while (await appReader.ReadAsync())
                {
                    stats.ByApplication.Add(new AIUsageByApplication
                    {
                        Application = appReader.IsDBNull(0) ? "" : appReader.GetString(0),
                        Calls = appReader.GetInt32(1),
                        CostEuros = appReader.IsDBNull(2) ? 0 : appReader.GetDecimal(2),
                        Tokens = appReader.IsDBNull(3) ? 0 : appReader.GetInt32(3)
                    });
                }
            }

            return stats;
        }

        /// <summary>
        /// Lists usage for each distinct Provider, Model and Application combination whose
        /// CreatedDate lies in the range, most expensive first; both ends are inclusive because
        /// only the date parts are compared.
        /// </summary>
        public async Task<List<AIUsageByModel>> GetStatsByModelAsync(DateTime startDate, DateTime endDate)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // SuccessRate is the percentage of successful calls with two decimals, so 3 successes
            // in 4 calls gives 300.0 / 4 = 75.00; COUNT(*) is at least 1 in each group, so the
            // division never divides by zero.
            var query = @"
                SELECT
                    Provider,
                    Model,
                    Application,
                    COUNT(*) as Calls,
                    ISNULL(SUM(InputTokens), 0) as InputTokens,
                    ISNULL(SUM(OutputTokens), 0) as OutputTokens,
                    ISNULL(SUM(TotalCostCents), 0) / 100.0 as Cost,
                    ISNULL(AVG(ResponseTimeMs), 0) as AvgResponseTime,
                    CAST(SUM(CASE WHEN IsSuccess = 1 THEN 1 ELSE 0 END) * 100.0 / COUNT(*) as DECIMAL(5,2)) as SuccessRate
                FROM AIUsageMetrics
                WHERE CreatedDate >= @StartDate AND CreatedDate <= @EndDate
                GROUP BY Provider, Model, Application
                ORDER BY Cost DESC";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@StartDate", startDate.Date);
            command.Parameters.AddWithValue("@EndDate", endDate.Date);

            // An empty list is returned when no rows fall in the range, and a start date after the
            // end date matches nothing.
            var results = new List<AIUsageByModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                results.Add(new AIUsageByModel
                {
                    Provider = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    Model = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Application = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Calls = reader.GetInt32(3),
                    InputTokens = reader.GetInt32(4),
                    OutputTokens = reader.GetInt32(5),
                    Cost = reader.GetDecimal(6),
                    AvgResponseTime = reader.GetInt32(7),
                    SuccessRate = reader.GetDecimal(8)
                });
            }

            return results;
        }
    }
}
