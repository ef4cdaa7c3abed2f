/*
 * Reads and changes rows in two SQL Server tables of the same shape, MediasDatabases and
 * MediasDatabases2, where each row pairs a media id with a database id and carries a recordId
 * flag. Each table gets the same set of methods: a select chosen by mode, a delete chosen by mode,
 * an insert, a flag update, and a create method that runs the select and then either the insert or
 * the flag update. Every call opens its own connection and disposes it before returning. Errors
 * are logged and not rethrown, so callers get an empty or partial list, or no effect. Used in
 * sequence, clearing all flags, then creating or flagging each pair still wanted, then deleting
 * with mode 1 removes every pair not touched since the clear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QuaviZo;
using QuaviZo.sources;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Databases.Medias.Implementations
{
    public class MediaItemDatabaseRepository : IMediaItemDatabaseRepository
    {
        /// <summary>
        /// Used by every method that inserts, updates or deletes.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Holds the same value as _connectionString and is used only by the two select methods.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<MediaItemDatabaseRepository> _logger;

        public MediaItemDatabaseRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<MediaItemDatabaseRepository> logger)
        {
            // Construction fails here when the configuration has no connection string, so every
            // later call can assume one is set.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Mode 1 filters by mediaId, mode 2 by mediaId and databaseId, and any other mode returns
        /// every row, so databaseId only matters in mode 2.
        /// </summary>
        public async Task<List<TVTMediasDatabase>> GetTVTMediasDatabasesAsync(int mediaId, int databaseId, int mode)
        {
            var results = new List<TVTMediasDatabase>();
            try
            {
                using var connection = new SqlConnection(_connectionStringRead);
                await connection.OpenAsync();

                string query = mode switch
                {
                    1 => "SELECT * FROM MediasDatabases WHERE MediasDatabases.mediaId=@mediaId;",
                    2 => "SELECT * FROM MediasDatabases WHERE MediasDatabases.mediaId=@mediaId AND MediasDatabases.databaseId=@databaseId;",
                    _ => "SELECT * FROM MediasDatabases;"
                };

                using var command = new SqlCommand(query, connection);
                // Bound in every mode, including the unfiltered query where the SQL never refers
                // to it.
                command.Parameters.Add("@mediaId", SqlDbType.Int).Value = mediaId;
                if (mode == 2)
                    command.Parameters.Add("@databaseId", SqlDbType.Int).Value = databaseId;

                // If reading fails partway, the catch logs the error and the rows added so far are
                // still returned.
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by position, so this mapping depends on the table's column
                    // order being compteur, mediaId, dataBaseId, recordId, because the query uses
                    // SELECT *. A NULL in any column becomes 0.
                    var item = new TVTMediasDatabase
                    {
                        compteur = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        mediaId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        dataBaseId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        recordId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3)
                    };
                    results.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving TVTMediasDatabases with mediaId {MediaId} and databaseId {DatabaseId}: {Message}", mediaId, databaseId, ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Returns true when no row matched the pair and the insert was attempted. Because
        /// AddTVTMediasDatabaseAsync logs errors instead of throwing, true does not prove the row
        /// was stored. Example: for pair (5, 7) with no row, one row is inserted with recordId 1
        /// and the result is true. If two rows already exist and setFlag is true, both get recordId
        /// 1 and the result is false.
        /// </summary>
        public async Task<bool> CreateTVTMediasDatabasesAsync(int mediaId, int databaseId, bool setFlag = true)
        {
            var items = await GetTVTMediasDatabasesAsync(mediaId, databaseId, 2);
            if (items == null || items.Count == 0)
            {
                // The new row already has recordId 1, so no separate flag call is needed on this
                // path.
                await AddTVTMediasDatabaseAsync(mediaId, databaseId);
                return true;
            }
            else if (setFlag)
            {
                // Each matching row is flagged by its own compteur, and each flag call uses a
                // separate connection.
                foreach (var item in items)
                    await SetTVTMediasDatabaseFlagAsync(1, item.compteur);
            }
            return false;
        }

        /// <summary>
        /// The meaning of id depends on mode. Mode 1 ignores it and removes every row whose
        /// recordId is 0. Mode 2 treats it as a media id and matches it with mdbId. Mode 3 ignores
        /// it and removes every row for database mdbId. Any other mode treats it as a compteur and
        /// removes that one row.
        /// </summary>
        public async Task DeleteTVTMediasDatabaseAsync(int id, int mode, int mdbId = 0)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                string query = mode switch
                {
                    1 => "DELETE FROM MediasDatabases WHERE MediasDatabases.recordId=0;",
                    2 => "DELETE FROM MediasDatabases WHERE MediasDatabases.mediaId=@id AND MediasDatabases.dataBaseId=@mdbId;",
                    3 => "DELETE FROM MediasDatabases WHERE MediasDatabases.dataBaseId=@mdbId;",
                    _ => "DELETE FROM MediasDatabases WHERE MediasDatabases.compteur=@id;"
                };

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                // mdbId defaults to 0, so calling mode 2 or 3 without it targets database id 0.
                if (mode == 2 || mode == 3)
                    command.Parameters.Add("@mdbId", SqlDbType.Int).Value = mdbId;

                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting TVTMediasDatabase with id {Id}, mode {Mode}, and mdbId {MdbId}: {Message}", id, mode, mdbId, ex.Message);
            }
        }

        public async Task AddTVTMediasDatabaseAsync(int mediaId, int databaseId)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // compteur is not supplied, so its value is left to the table. recordId starts at
                // 1, which marks the row as kept for a later mode 1 delete.
                string query = "INSERT INTO MediasDatabases([mediaId],[dataBaseId],[recordId]) VALUES (@mediaId, @databaseId, 1);";
                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@mediaId", SqlDbType.Int).Value = mediaId;
                command.Parameters.Add("@databaseId", SqlDbType.Int).Value = databaseId;
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding TVTMediasDatabase with mediaId {MediaId} and databaseId {DatabaseId}: {Message}", mediaId, databaseId, ex.Message);
            }
        }

        /// <summary>
        /// Mode 1 sets recordId to 1 on the single row whose compteur equals id. Any other mode
        /// ignores id and sets recordId to 0 on every row in the table.
        /// </summary>
        public async Task SetTVTMediasDatabaseFlagAsync(int mode, int id)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                string query = mode == 1
                    ? "UPDATE MediasDatabases SET MediasDatabases.[recordId]=1 WHERE MediasDatabases.compteur=@id;"
                    : "UPDATE MediasDatabases SET MediasDatabases.[recordId]=0;";

                using var command = new SqlCommand(query, connection);
                // Bound even in the reset branch, whose SQL has no @id.
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting flag for TVTMediasDatabase with id {Id} and mode {Mode}: {Message}", id, mode, ex.Message);
            }
        }

        /// <summary>
        /// Works like GetTVTMediasDatabasesAsync but on MediasDatabases2. It adds mode 3, which
        /// filters by databaseId alone.
        /// </summary>
        public async Task<List<TVTMediasDatabase>> GetTVTMediasDatabases2Async(int mediaId, int databaseId, int mode)
        {
            var results = new List<TVTMediasDatabase>();
            try
            {
                using var connection = new SqlConnection(_connectionStringRead);
                await connection.OpenAsync();

                string query = mode switch
                {
                    1 => "SELECT * FROM MediasDatabases2 WHERE MediasDatabases2.mediaId=@mediaId;",
                    2 => "SELECT * FROM MediasDatabases2 WHERE MediasDatabases2.mediaId=@mediaId AND MediasDatabases2.databaseId=@databaseId;",
                    3 => "SELECT * FROM MediasDatabases2 WHERE MediasDatabases2.databaseId=@databaseId;",
                    _ => "SELECT * FROM MediasDatabases2;"
                };

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@mediaId", SqlDbType.Int).Value = mediaId;
                // Mode 3 needs only @databaseId. @mediaId is still bound above and goes unused in
                // that query.
                if (mode == 2 || mode == 3)
                    command.Parameters.Add("@databaseId", SqlDbType.Int).Value = databaseId;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Uses the same positional column mapping and the same NULL-to-0 rule as the
                    // MediasDatabases reader.
                    var item = new TVTMediasDatabase
                    {
                        compteur = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                        mediaId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        dataBaseId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        recordId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3)
                    };
                    results.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving TVTMediasDatabases2 with mediaId {MediaId} and databaseId {DatabaseId}: {Message}", mediaId, databaseId, ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Follows the same check, insert-or-flag rule and return meaning as
        /// CreateTVTMediasDatabasesAsync, applied to MediasDatabases2 through its own select, add
        /// and flag methods.
        /// </summary>
        public async Task<bool> CreateTVTMediasDatabases2Async(int mediaId, int databaseId, bool setFlag = true)
        {
            // Mode 2 matches on both mediaId and databaseId, so a row for the same media under
            // another database does not count as existing.
            var items = await GetTVTMediasDatabases2Async(mediaId, databaseId, 2);
            if (items == null || items.Count == 0)
            {
                await AddTVTMediasDatabase2Async(mediaId, databaseId);
                return true;
            }
            else if (setFlag)
            {
                foreach (var item in items)
                    await SetTVTMediasDatabase2FlagAsync(1, item.compteur);
            }
            return false;
        }

        /// <summary>
        /// Uses the same mode table as DeleteTVTMediasDatabaseAsync. In mode 1 it removes every
        /// unflagged row in MediasDatabases2, whatever id and mdbId are.
        /// </summary>
        public async Task DeleteTVTMediasDatabase2Async(int id, int mode, int mdbId = 0)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                string query = mode switch
                {
                    1 => "DELETE FROM MediasDatabases2 WHERE MediasDatabases2.recordId=0;",
                    2 => "DELETE FROM MediasDatabases2 WHERE MediasDatabases2.mediaId=@id AND MediasDatabases2.dataBaseId=@mdbId;",
                    3 => "DELETE FROM MediasDatabases2 WHERE MediasDatabases2.dataBaseId=@mdbId;",
                    _ => "DELETE FROM MediasDatabases2 WHERE MediasDatabases2.compteur=@id;"
                };

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                if (mode == 2 || mode == 3)
                    command.Parameters.Add("@mdbId", SqlDbType.Int).Value = mdbId;

                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting TVTMediasDatabase2 with id {Id}, mode {Mode}, and mdbId {MdbId}: {Message}", id, mode, mdbId, ex.Message);
            }
        }

        /// <summary>
        /// Inserts with recordId 1, like AddTVTMediasDatabaseAsync. Failures are only logged.
        /// </summary>
        public async Task AddTVTMediasDatabase2Async(int mediaId, int databaseId)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                string query = "INSERT INTO MediasDatabases2([mediaId],[dataBaseId],[recordId]) VALUES (@mediaId, @databaseId, 1);";
                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@mediaId", SqlDbType.Int).Value = mediaId;
                command.Parameters.Add("@databaseId", SqlDbType.Int).Value = databaseId;
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding TVTMediasDatabase2 with mediaId {MediaId} and databaseId {DatabaseId}: {Message}", mediaId, databaseId, ex.Message);
            }
        }

        /// <summary>
        /// A mode other than 1 clears recordId on every row of MediasDatabases2, so that a later
        /// mode 1 delete removes each row not flagged again in between.
        /// </summary>
        public async Task SetTVTMediasDatabase2FlagAsync(int mode, int id)
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                string query = mode == 1
                    ? "UPDATE MediasDatabases2 SET MediasDatabases2.[recordId]=1 WHERE MediasDatabases2.compteur=@id;"
                    : "UPDATE MediasDatabases2 SET MediasDatabases2.[recordId]=0;";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting flag for TVTMediasDatabase2 with id {Id} and mode {Mode}: {Message}", id, mode, ex.Message);
            }
        }
    }
}
