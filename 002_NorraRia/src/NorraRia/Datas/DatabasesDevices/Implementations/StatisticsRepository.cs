using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    /// <summary>
    /// Implementation of the IStatisticsRepository interface using ADO.NET
    /// </summary>
    public class StatisticsRepository : IStatisticsRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<StatisticsRepository> _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tvToolsConfiguration">Configuration service</param>
        /// <param name="logger">Logger</param>
        public StatisticsRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<StatisticsRepository> logger)
        {
            // The device database connection string is required; a missing one fails at
            // construction rather than on the first query.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new System.ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Save statistics for a device
        /// </summary>
        /// <param name="statistics">The statistics string from the device</param>
        /// <param name="deviceId">The ID of the device</param>
        /// <returns>True if saved successfully, false otherwise</returns>
        public async Task<bool> SaveStatisticsAsync(string statistics, int deviceId)
        {
            // An empty list or a non-positive device id is refused before any connection is
            // opened.
            if (string.IsNullOrEmpty(statistics) || deviceId <= 0)
            {
                return false;
            }

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Parse the statistics string
                // Format is: "id,date¤id,date¤..."
                var entries = statistics.Split('¤');
                bool allSaved = true;
                
                // Each entry is inserted on its own with no transaction, so a failure partway
                // leaves earlier entries stored. Sending the same list twice stores every play
                // twice, since nothing checks for duplicates.
                foreach (var entry in entries)
                {
                    if (string.IsNullOrEmpty(entry))
                        continue;

                    var parts = entry.Split(',');
                    // Entries with fewer than two comma-separated parts are dropped without a log
                    // line. A third part becomes AdditionalInfo; anything after it is discarded,
                    // e.g. "12,2024-01-01,x,y" keeps only "x".
                    if (parts.Length >= 2)
                    {
                        try
                        {
                            // A non-numeric or out-of-range id throws here and is caught below, so
                            // this entry is logged and skipped and the result is false; the
                            // remaining entries still go in.
                            int mediaId = int.Parse(parts[0]);
                            // An unparseable date never throws here: ParseDate substitutes the
                            // local current time, so the play is still saved, stamped with the
                            // moment of upload rather than of play.
                            DateTime playDate = ParseDate(parts[1]);
                            string additionalInfo = parts.Length > 2 ? parts[2] : string.Empty;

                            // Insert the statistics entry
                            await InsertStatisticsEntryAsync(connection, deviceId, mediaId, playDate, additionalInfo);
                        }
                        catch (System.Exception ex)
                        {
                            _logger.LogError(ex, "Error parsing statistics entry: {Entry}", entry);
                            allSaved = false;
                        }
                    }
                }

                // True means every entry with an id and a date was stored. An entry with fewer
                // than two parts is still dropped without changing the result.
                return allSaved;
            }
            catch (System.Exception ex)
            {
                // Only connection or unexpected errors reach here; per-entry failures are handled
                // inside the loop.
                _logger.LogError(ex, "Error saving statistics for device ID {DeviceId}: {Message}", deviceId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get statistics for a specific device
        /// </summary>
        /// <param name="deviceId">The ID of the device</param>
        /// <param name="startDate">Optional start date for filtering</param>
        /// <param name="endDate">Optional end date for filtering</param>
        /// <returns>List of statistics entries</returns>
        public async Task<List<StatisticsEntry>> GetDeviceStatisticsAsync(int deviceId, DateTime? startDate = null, DateTime? endDate = null)
        {
            var statistics = new List<StatisticsEntry>();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Build SQL query with optional date filters
                var sql = @"
                    SELECT Id, DeviceId, MediaId, PlayDate, AdditionalInfo
                    FROM Statistics
                    WHERE DeviceId = @DeviceId";

                // The filter text and the matching parameters below must be added under the same
                // conditions, or the command would reference an undeclared parameter. Both bounds
                // are inclusive.
                if (startDate.HasValue)
                    sql += " AND PlayDate >= @StartDate";
                
                if (endDate.HasValue)
                    sql += " AND PlayDate <= @EndDate";

                // Results come newest first.
                sql += " ORDER BY PlayDate DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                
                if (startDate.HasValue)
                    command.Parameters.AddWithValue("@StartDate", startDate.Value);
                
                if (endDate.HasValue)
                    command.Parameters.AddWithValue("@EndDate", endDate.Value);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    statistics.Add(new StatisticsEntry
                    {
                        Id = reader.GetInt32(0),
                        DeviceId = reader.GetInt32(1),
                        MediaId = reader.GetInt32(2),
                        PlayDate = reader.GetDateTime(3),
                        AdditionalInfo = reader.IsDBNull(4) ? null : reader.GetString(4)
                    });
                }
                
                return statistics;
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error retrieving statistics for device ID {DeviceId}: {Message}", deviceId, ex.Message);
                // On failure the caller gets whatever rows were read before the error, possibly an
                // empty list, and cannot tell this apart from a real result.
                return statistics;
            }
        }

        /// <summary>
        /// Get statistics for a specific media
        /// </summary>
        /// <param name="mediaId">The ID of the media</param>
        /// <param name="startDate">Optional start date for filtering</param>
        /// <param name="endDate">Optional end date for filtering</param>
        /// <returns>List of statistics entries</returns>
        public async Task<List<StatisticsEntry>> GetMediaStatisticsAsync(int mediaId, DateTime? startDate = null, DateTime? endDate = null)
        {
            var statistics = new List<StatisticsEntry>();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Build SQL query with optional date filters
                var sql = @"
                    SELECT Id, DeviceId, MediaId, PlayDate, AdditionalInfo
                    FROM Statistics
                    WHERE MediaId = @MediaId";

                // The filter text and the parameters added below must stay paired under the same
                // conditions. Both bounds are inclusive.
                if (startDate.HasValue)
                    sql += " AND PlayDate >= @StartDate";
                
                if (endDate.HasValue)
                    sql += " AND PlayDate <= @EndDate";

                sql += " ORDER BY PlayDate DESC";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@MediaId", mediaId);
                
                if (startDate.HasValue)
                    command.Parameters.AddWithValue("@StartDate", startDate.Value);
                
                if (endDate.HasValue)
                    command.Parameters.AddWithValue("@EndDate", endDate.Value);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    statistics.Add(new StatisticsEntry
                    {
                        Id = reader.GetInt32(0),
                        DeviceId = reader.GetInt32(1),
                        MediaId = reader.GetInt32(2),
                        PlayDate = reader.GetDateTime(3),
                        AdditionalInfo = reader.IsDBNull(4) ? null : reader.GetString(4)
                    });
                }
                
                return statistics;
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error retrieving statistics for media ID {MediaId}: {Message}", mediaId, ex.Message);
                // On failure the rows read so far are returned, so an error looks the same as a
                // short or empty result.
                return statistics;
            }
        }
        
        /// <summary>
        /// Insert statistics differences
        /// </summary>
        /// <param name="deviceId">The ID of the device</param>
        /// <param name="mediaId">The ID of the media</param>
        /// <param name="type">The type of difference</param>
        /// <param name="date">The date of the difference</param>
        /// <returns>True if inserted successfully, false otherwise</returns>
        public async Task<bool> InsertStatsDiffsAsync(int deviceId, int mediaId, int type, DateTime date)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // CreateDate comes from the database server's clock through GETDATE(), not from
                // this process, while PlayDate is the value supplied by the caller.
                var sql = @"
                    INSERT INTO StatsDiffs (DeviceId, MediaId, Type, PlayDate, CreateDate)
                    VALUES (@DeviceId, @MediaId, @Type, @PlayDate, GETDATE())";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                command.Parameters.AddWithValue("@MediaId", mediaId);
                command.Parameters.AddWithValue("@Type", type);
                command.Parameters.AddWithValue("@PlayDate", date);

                await command.ExecuteNonQueryAsync();
                
                return true;
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error inserting stats diffs for device ID {DeviceId}, media ID {MediaId}: {Message}", deviceId, mediaId, ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Insert a statistics entry
        /// </summary>
        private async Task InsertStatisticsEntryAsync(SqlConnection connection, int deviceId, int mediaId, DateTime playDate, string? additionalInfo)
        {
            // The shared connection is opened by the caller and stays owned by it; this method
            // only runs one command and does not close it. Exceptions propagate to the caller's
            // per-entry handler.
            var sql = @"
                INSERT INTO Statistics (DeviceId, MediaId, PlayDate, AdditionalInfo, CreateDate)
                VALUES (@DeviceId, @MediaId, @PlayDate, @AdditionalInfo, GETDATE())";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            command.Parameters.AddWithValue("@MediaId", mediaId);
            command.Parameters.AddWithValue("@PlayDate", playDate);
            // A null AdditionalInfo must be sent as DBNull, since a parameter holding a plain null
            // value is not sent as SQL NULL.
            command.Parameters.AddWithValue("@AdditionalInfo", additionalInfo ?? (object)System.DBNull.Value);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Parse date string to DateTime
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            try
            {
                // Parsing uses the current culture, so the same date text can read differently, or
                // fail, depending on the server's locale settings.
                return DateTime.Parse(dateString);
            }
            catch
            {
                // If parsing fails, return current time
                return DateTime.Now;
            }
        }
    }
}
