/*
 * Maintains the MediasInfo table on the device database: clearing it entirely or by age, listing
 * its rows ordered by startD, and inserting or updating single rows mapped from
 * TVToolsResponseMediasInfoLANVORIX. Each public method opens and disposes its own SqlConnection
 * built from the connection string read in the constructor, so calls share neither a connection
 * nor a transaction. Insert and update compose their SQL by concatenation, including startD and
 * endD only when present, and send text through AddTextParameter. Failures inside a method are
 * logged and reported as an empty or partial list, 0, false or, for deletion, nothing at all.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    public class MediaInfoRepository : IMediaInfoRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<MediaInfoRepository> _logger;

        /// <summary>
        /// A null DeviceConnectionString or logger throws ArgumentNullException here, so the
        /// methods can rely on both fields being set.
        /// </summary>
        public MediaInfoRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<MediaInfoRepository> logger)
        {
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Mode 1 deletes only rows whose startD is more than 15 days before the current local
        /// time; any other mode empties the whole table. Errors are logged and not rethrown, so the
        /// caller cannot tell whether rows were removed.
        /// </summary>
        public async Task DeleteMediasInfoAsync(int mode)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                var query = "DELETE FROM MediasInfo;";
                if ( mode == 1 )
                {
                    // A row with NULL startD fails the comparison and is kept in mode 1.
                    query = "DELETE FROM MediasInfo WHERE MediasInfo.startD < @maDate;";
                }

                using var command = new SqlCommand(query, connection);

                // The parameter is added under the same mode test as the query text, so the
                // full-table delete carries no parameter.
                if (mode == 1)
                {
                    // Taken from DateTime.Now, local time with the time of day kept; e.g. run at
                    // 10:30 on the 20th, the cutoff is 10:30 on the 5th.
                    var maDate = DateTime.Now.AddDays(-15);

                    command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = maDate;
                }


                // The affected-row count is discarded, so deleting zero rows looks the same as
                // deleting many.
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting media info: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Returns every MediasInfo row ordered by startD; SQL Server places NULL startD values
        /// first in ascending order. If anything fails, the error is logged and the list holds the
        /// rows read before the failure.
        /// </summary>
        public async Task<List<TVToolsResponseMediasInfoLANVORIX>> GetMediasInfoListAsync(int status)
        {
            var mediasInfo = new List<TVToolsResponseMediasInfoLANVORIX>();
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                var query = "SELECT * FROM MediasInfo ORDER BY MediasInfo.startD;";
                using var command = new SqlCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var mediaInfo = new TVToolsResponseMediasInfoLANVORIX();

                    // Columns are read by position 0 to 10, so the table's column order must match
                    // this mapping. NULL columns leave the property at its default, and a type
                    // mismatch throws into the catch.
                    if (!reader.IsDBNull(0)) mediaInfo.compteur = reader.GetInt32(0);
                    if (!reader.IsDBNull(1)) mediaInfo.idTVT = reader.GetInt32(1);
                    if (!reader.IsDBNull(2)) mediaInfo.Title = reader.GetString(2);
                    if (!reader.IsDBNull(3)) mediaInfo.filename = reader.GetString(3);
                    if (!reader.IsDBNull(4)) mediaInfo.startD = reader.GetDateTime(4);
                    if (!reader.IsDBNull(5)) mediaInfo.endD = reader.GetDateTime(5);
                    if (!reader.IsDBNull(6)) mediaInfo.maxCount = reader.GetInt32(6);
                    if (!reader.IsDBNull(7)) mediaInfo.param1 = reader.GetString(7);
                    if (!reader.IsDBNull(8)) mediaInfo.param2 = reader.GetString(8);
                    if (!reader.IsDBNull(9)) mediaInfo.param3 = reader.GetString(9);
                    if (!reader.IsDBNull(10)) mediaInfo.param4 = reader.GetString(10);

                    mediasInfo.Add(mediaInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting media info list: {Message}", ex.Message);
            }

            return mediasInfo;
        }

        /// <summary>
        /// Inserts one row and returns its new compteur, or 0 when SCOPE_IDENTITY gave nothing or
        /// an error was logged. A null argument throws ArgumentNullException before any connection
        /// is opened and is not caught.
        /// </summary>
        public async Task<int> InsertMediaInfoAsync(TVToolsResponseMediasInfoLANVORIX mediaInfo)
        {
            if (mediaInfo == null)
            {
                throw new ArgumentNullException(nameof(mediaInfo));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // Optional date columns are appended only when set; their placeholders below are
                // appended under the same tests and in the same order, so the column and VALUES
                // lists stay aligned.
                var query = "INSERT INTO MediasInfo([idTVT],[Title],[filename],[maxCount],[param1],[param2],[param3],[param4]";

                if (mediaInfo.startD.HasValue)
                {
                    query += ",[startD]";
                }
                if (mediaInfo.endD.HasValue)
                {
                    query += ",[endD]";
                }

                query += ") VALUES (";

                query += "@IdTVT,";
                query += "@Title,";
                query += "@Filename,";
                query += "@MaxCount,";
                query += "@Param1,";
                query += "@Param2,";
                query += "@Param3,";
                query += "@Param4";

                if (mediaInfo.startD.HasValue)
                {
                    query += ",@StartDate";
                }
                if (mediaInfo.endD.HasValue)
                {
                    query += ",@EndDate";
                }

                query += ");";
                // Run in the same batch as the insert so SCOPE_IDENTITY refers to this statement's
                // identity value.
                query += " SELECT SCOPE_IDENTITY();";

                using var command = new SqlCommand(query, connection);

                // SQL Server binds by name, so these additions may come in any order as long as
                // each placeholder in the text gets one parameter.
                command.Parameters.AddWithValue("@IdTVT", mediaInfo.idTVT);
                command.Parameters.AddWithValue("@MaxCount", mediaInfo.maxCount);

                if (mediaInfo.startD.HasValue)
                    command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = mediaInfo.startD;

                if (mediaInfo.endD.HasValue)
                    command.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime).Value = mediaInfo.endD;

                AddTextParameter(command, "@Title", mediaInfo.Title, 255);
                AddTextParameter(command, "@Filename", mediaInfo.filename, 255);
                AddTextParameter(command, "@Param1", mediaInfo.param1, 255);
                AddTextParameter(command, "@Param2", mediaInfo.param2, 255);
                AddTextParameter(command, "@Param3", mediaInfo.param3, 255);
                AddTextParameter(command, "@Param4", mediaInfo.param4, 255);

                // SCOPE_IDENTITY returns a numeric value that arrives as a decimal;
                // Convert.ToInt32 turns e.g. 17m into 17.
                var result = await command.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting media info: {Message}", ex.Message );
                return 0;
            }
        }

        /// <summary>
        /// Updates the row whose compteur equals mediaInfo.compteur and returns true when at least
        /// one row was affected. Null dates are skipped, so an existing startD or endD is left
        /// unchanged rather than cleared. Returns false when no row matches or an error was logged.
        /// </summary>
        public async Task<bool> UpdateMediaInfoAsync(TVToolsResponseMediasInfoLANVORIX mediaInfo)
        {
            if (mediaInfo == null)
            {
                throw new ArgumentNullException(nameof(mediaInfo));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = "UPDATE MediasInfo SET [idTVT] = @IdTVT, [Title] = @Title, [filename] = @Filename";

                if (mediaInfo.startD.HasValue)
                {
                    query += ", [startD] = @StartDate";
                }
                if (mediaInfo.endD.HasValue)
                {
                    query += ", [endD] = @EndDate";
                }

                // The fixed SET items follow the optional dates so that each assignment is
                // preceded by a comma whichever dates are present.
                query += ", [maxCount] = @MaxCount, [param1] = @Param1, [param2] = @Param2, [param3] = @Param3, [param4] = @Param4";
                query += " WHERE [compteur] = @Id;";


                using var command = new SqlCommand(query, connection);

                // compteur feeds only the WHERE clause; it is never assigned in SET.
                command.Parameters.AddWithValue("@Id", mediaInfo.compteur);
                command.Parameters.AddWithValue("@IdTVT", mediaInfo.idTVT);
                command.Parameters.AddWithValue("@MaxCount", mediaInfo.maxCount);

                if (mediaInfo.startD.HasValue)
                    command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = mediaInfo.startD;

                if (mediaInfo.endD.HasValue)
                    command.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime).Value = mediaInfo.endD;

                AddTextParameter(command, "@Title", mediaInfo.Title, 255);
                AddTextParameter(command, "@Filename", mediaInfo.filename, 255);
                AddTextParameter(command, "@Param1", mediaInfo.param1, 255);
                AddTextParameter(command, "@Param2", mediaInfo.param2, 255);
                AddTextParameter(command, "@Param3", mediaInfo.param3, 255);
                AddTextParameter(command, "@Param4", mediaInfo.param4, 255);
                int result = await command.ExecuteNonQueryAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating media info: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds a text value as NVarChar. Null or empty input becomes an empty string with size
        /// defaultSize, so missing properties are stored as '' rather than NULL. Otherwise the size
        /// is (length + 1) times 2, e.g. "hello" gives 12, and defaultSize is ignored.
        /// </summary>
        private void AddTextParameter(SqlCommand command, string paramName, string paramValue, int defaultSize = 255)
        {
            if (string.IsNullOrEmpty(paramValue))
            {
                command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, defaultSize).Value = string.Empty;
                return;
            }

            var size = paramValue.Length + 1; // +1 pour le caractère de fin

            // 2=sizeof(char)
            command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, size * 2).Value = paramValue;
        }
    }
}
