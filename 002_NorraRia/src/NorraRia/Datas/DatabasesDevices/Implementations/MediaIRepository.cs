/*
 * Reads, inserts and updates rows of the MediasI table on the device database through
 * Microsoft.Data.SqlClient, mapping each row to and from TVToolsResponseMediasIEVW. Each public
 * method opens its own SqlConnection from the connection string captured in the constructor and
 * disposes it when the method returns, so calls share no connection state. Insert and update build
 * their SQL by appending column and placeholder names, including startD and endD only when the
 * object carries a value, and bind every text column through AddTextParameter. Database errors are
 * logged and become an empty or partial list, 0 or false instead of being thrown.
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
    public class MediaIRepository : IMediaIRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<MediaIRepository> _logger;

        /// <summary>
        /// A null DeviceConnectionString or logger throws ArgumentNullException here, so every
        /// method can rely on both fields being set.
        /// </summary>
        public MediaIRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<MediaIRepository> logger)
        {
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns every MediasI row ordered by Title. If opening, reading or mapping fails, the
        /// error is logged and the rows read before the failure are returned, e.g. a failure on the
        /// third row yields a list of two.
        /// </summary>
        public async Task<List<TVToolsResponseMediasIEVW>> GetMediasIListAsync(int status)
        {
            var mediasI = new List<TVToolsResponseMediasIEVW>();
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                var query = "SELECT * FROM MediasI ORDER BY MediasI.Title;";
                using var command = new SqlCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var mediaI = new TVToolsResponseMediasIEVW();

                    // Columns are read by position 0 to 10, so the table's column order must match
                    // this mapping. A NULL column leaves the property at its default, and a type
                    // mismatch throws into the catch below.
                    if (!reader.IsDBNull(0)) mediaI.compteur = reader.GetInt32(0);
                    if (!reader.IsDBNull(1)) mediaI.idTVT = reader.GetInt32(1);
                    if (!reader.IsDBNull(2)) mediaI.Title = reader.GetString(2);
                    if (!reader.IsDBNull(3)) mediaI.filename = reader.GetString(3);
                    if (!reader.IsDBNull(4)) mediaI.startD = reader.GetDateTime(4);
                    if (!reader.IsDBNull(5)) mediaI.endD = reader.GetDateTime(5);
                    if (!reader.IsDBNull(6)) mediaI.maxCount = reader.GetInt32(6);
                    if (!reader.IsDBNull(7)) mediaI.param1 = reader.GetString(7);
                    if (!reader.IsDBNull(8)) mediaI.param2 = reader.GetString(8);
                    if (!reader.IsDBNull(9)) mediaI.param3 = reader.GetString(9);
                    if (!reader.IsDBNull(10)) mediaI.param4 = reader.GetString(10);

                    mediasI.Add(mediaI);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting MediasI list: {Message}", ex.Message);
            }

            return mediasI;
        }

        /// <summary>
        /// Inserts one row and returns its new compteur from SCOPE_IDENTITY, or 0 when no value
        /// came back or an error was logged. A null argument throws before any connection is
        /// opened.
        /// </summary>
        public async Task<int> InsertMediaIAsync(TVToolsResponseMediasIEVW mediaI)
        {
            if (mediaI == null)
            {
                throw new ArgumentNullException(nameof(mediaI));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // startD and endD are appended only when set, so a null date is left out and the
                // column receives the table's value for a missing column. The column list and the
                // VALUES list must grow in the same order.
                var query = "INSERT INTO MediasI([idTVT],[Title],[filename],[maxCount],[param1],[param2],[param3],[param4]";

                if (mediaI.startD.HasValue)
                {
                    query += ",[startD]";
                }
                if (mediaI.endD.HasValue)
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

                if (mediaI.startD.HasValue)
                {
                    query += ",@StartDate";
                }
                if (mediaI.endD.HasValue)
                {
                    query += ",@EndDate";
                }

                query += ");";
                // Sent in the same batch as the insert so SCOPE_IDENTITY returns the identity
                // produced by this statement, which ExecuteScalarAsync reads as the first column
                // of the first row.
                query += " SELECT SCOPE_IDENTITY();";

                using var command = new SqlCommand(query, connection);

                // SQL Server binds parameters by name, so the order of additions does not matter;
                // only the names must match the placeholders in the query text.
                command.Parameters.AddWithValue("@IdTVT", mediaI.idTVT);
                
                command.Parameters.AddWithValue("@MaxCount", mediaI.maxCount);

                // Guarded by the same HasValue test as the query text, so each date placeholder
                // present in the SQL has a parameter and none is sent without one.
                if (mediaI.startD.HasValue)
                    command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = mediaI.startD;

                if (mediaI.endD.HasValue)
                    command.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime).Value = mediaI.endD;

                AddTextParameter(command, "@Title", mediaI.Title,255);
                AddTextParameter(command, "@Filename", mediaI.filename, 255);
                AddTextParameter(command, "@Param1", mediaI.param1, 255);
                AddTextParameter(command, "@Param2", mediaI.param2, 255);
                AddTextParameter(command, "@Param3", mediaI.param3, 255);
                AddTextParameter(command, "@Param4", mediaI.param4, 255);

                // SCOPE_IDENTITY yields a numeric value, so the result arrives as a decimal and
                // Convert.ToInt32 narrows it, e.g. 42m becomes 42.
                var result = await command.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }

                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting MediaI: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Rewrites the row whose compteur equals mediaI.compteur and returns true when at least
        /// one row changed. A null date is not written, so the stored startD or endD keeps its
        /// value. Returns false when no row matches or an error was logged.
        /// </summary>
        public async Task<bool> UpdateMediaIAsync(TVToolsResponseMediasIEVW mediaI)
        {
            if (mediaI == null)
            {
                throw new ArgumentNullException(nameof(mediaI));
            }

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = "UPDATE MediasI SET [idTVT] = @IdTVT, [Title] = @Title, [filename] = @Filename";

                if (mediaI.startD.HasValue)
                {
                    query += ", [startD] = @StartDate";
                }
                if (mediaI.endD.HasValue)
                {
                    query += ", [endD] = @EndDate";
                }

                // The remaining SET items follow the optional dates so that each assignment stays
                // comma-separated whichever dates are present.
                query += ", [maxCount] = @MaxCount, [param1] = @Param1, [param2] = @Param2, [param3] = @Param3, [param4] = @Param4";
                query += " WHERE [compteur] = @Id;";

                using var command = new SqlCommand(query, connection);

                command.Parameters.AddWithValue("@Id", mediaI.compteur);
                command.Parameters.AddWithValue("@IdTVT", mediaI.idTVT);
                command.Parameters.AddWithValue("@MaxCount", mediaI.maxCount);

                if (mediaI.startD.HasValue)
                    command.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime).Value = mediaI.startD;

                if (mediaI.endD.HasValue)
                    command.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime).Value = mediaI.endD;

                AddTextParameter(command, "@Title", mediaI.Title, 255);
                AddTextParameter(command, "@Filename", mediaI.filename, 255);
                AddTextParameter(command, "@Param1", mediaI.param1, 255);
                AddTextParameter(command, "@Param2", mediaI.param2, 255);
                AddTextParameter(command, "@Param3", mediaI.param3, 255);
                AddTextParameter(command, "@Param4", mediaI.param4, 255);

                int result = await command.ExecuteNonQueryAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating MediaI: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds a text value as NVarChar. Null or empty input is sent as an empty string with size
        /// defaultSize, so a missing property writes '' rather than NULL. Otherwise the size is
        /// (length + 1) times 2, e.g. "abc" gives 8, and defaultSize plays no part.
        /// </summary>
        private void AddTextParameter(SqlCommand command, string paramName, string paramValue, int defaultSize = 255)
        {
            if (string.IsNullOrEmpty(paramValue))
            {
                command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, defaultSize).Value = string.Empty;
                return;
            }

            var size = paramValue.Length + 1; // +1 pour le caractère de fin
            // 2 = sizeof(char)
            command.Parameters.Add(paramName, System.Data.SqlDbType.NVarChar, size*2).Value = paramValue;
        }
    }
}
