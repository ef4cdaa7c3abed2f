/*
 * Reads and writes rows of two SQL Server tables, MapBox and MapBoxMT, through per-call ADO.NET
 * connections built from one configured connection string. Each table has the same four
 * operations: a filtered or full select mapped by column position, an insert that returns the new
 * identity, an update keyed on the compteur column, and a delete by that key. The only shared
 * state is the connection string and logger set once in the constructor, so calls need no
 * particular order. Database failures are logged and turned into an empty or partial list, 0 or
 * false instead of being thrown; only a null item argument throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Implementations
{
    /// <summary>
    /// Repository implementation for MapBox data access
    /// </summary>
    public class MapBoxRepository : IMapBoxRepository
    {
        /// <summary>
        /// Read from the configuration once at construction; every method opens a fresh
        /// SqlConnection with it, so a changed configuration value is not seen until a new
        /// repository is built.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Receives every exception caught by the data methods, since none of them rethrow database
        /// errors to the caller.
        /// </summary>
        private readonly ILogger<MapBoxRepository> _logger;

        /// <summary>
        /// Constructor that initializes the repository with connection string
        /// </summary>
        /// <param name="tvToolsConfiguration">Application configuration</param>
        /// <param name="logger">Logger</param>
        public MapBoxRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<MapBoxRepository> logger)
        {
            // A null DeviceConnectionString makes construction fail at once, so no method can
            // later run with a missing connection string.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? 
                throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            // A null logger is rejected here because the catch blocks call it unconditionally and
            // would otherwise throw from inside the error path.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region MapBox Operations

        /// <summary>
        /// Gets MapBox items from the database, optionally filtered by parameter
        /// </summary>
        /// <param name="param">Optional filter parameter</param>
        /// <returns>List of MapBox items</returns>
        public async Task<List<mapBoxItem>> GetMapboxItemsAsync(string param)
        {
            // Created before the try so the method can return it even when opening the connection
            // or reading fails; rows read before an error stay in the list.
            var result = new List<mapBoxItem>();

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    // Opening happens inside the try, so an unreachable server is logged and
                    // yields an empty list rather than an exception.
                    await connection.OpenAsync();
                    
                    string sql;
                    // Null and empty are treated alike: either returns every row of the table,
                    // while any other value matches param1 exactly.
                    if (string.IsNullOrEmpty(param))
                    {
                        sql = "SELECT * FROM MapBox;";
                    }
                    else
                    {
                        sql = "SELECT * FROM MapBox WHERE MapBox.param1 = @Param;";
                    }

                    using (var command = new SqlCommand(sql, connection))
                    {
                        if (!string.IsNullOrEmpty(param))
                        {
                            // The value is bound as an NVarChar(4000) parameter rather than
                            // concatenated into the SQL text, and it is only added when the WHERE
                            // clause with @Param was chosen.
                            command.Parameters.Add("@Param", SqlDbType.NVarChar, 4000).Value = param;
                        }

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Each row becomes one new item; a NULL column leaves that field at
                            // whatever default the item type gives it.
                            while (await reader.ReadAsync())
                            {
                                var item = new mapBoxItem();
                                
                                // Use ordinal positions
                                if (!reader.IsDBNull(0)) item.counter = reader.GetInt32(0);
                                // Ordinals 0 to 7 assume the table's column order is counter,
                                // type, param1 to param4, asked, last; SELECT * returns them in
                                // table order, so reordering or inserting columns shifts every
                                // mapping.
                                if (!reader.IsDBNull(1)) item.type = reader.GetInt32(1);
                                if (!reader.IsDBNull(2)) item.param1 = reader.GetString(2);
                                if (!reader.IsDBNull(3)) item.param2 = reader.GetString(3);
                                if (!reader.IsDBNull(4)) item.param3 = reader.GetString(4);
                                if (!reader.IsDBNull(5)) item.param4 = reader.GetString(5);
                                // Columns 6 and 7 are read as DateTime; these are the same values
                                // the insert and update methods set from DateTime.Now.
                                if (!reader.IsDBNull(6)) item.asked = reader.GetDateTime(6);
                                if (!reader.IsDBNull(7)) item.last = reader.GetDateTime(7);

                                // Rows are appended in the order the reader returns them; the
                                // query has no ORDER BY, so callers should not rely on a
                                // particular order.
                                result.Add(item);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so a caller receives an empty or
                    // partially filled list and cannot tell it apart from a query that matched
                    // fewer rows.
                    _logger.LogError(ex, "Error getting MapBox items: {Message}", ex.Message);
                }

                // Returned from inside the using block; the connection is disposed as the method
                // exits either way.
                return result;
            }
        }

        /// <summary>
        /// Inserts a new MapBox item into the database
        /// </summary>
        /// <param name="item">MapBox item to insert</param>
        /// <returns>New ID if successful, 0 otherwise</returns>
        public async Task<int> InsertMapboxItemAsync(mapBoxItem item)
        {
            // The null check sits outside the try, so this ArgumentNullException reaches the
            // caller instead of being logged and turned into 0.
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    // Any failure from here on, including the connection not opening, is caught
                    // below and reported as a return value of 0.
                    await connection.OpenAsync();

                    // Type, param1 to param4 and the two timestamps are written here.
                    string sql = @"
                    INSERT INTO MapBox ([type], [param1], [param2], [param3], [param4], [asked], [last])
                    VALUES (@Type, @Param1, @Param2, @Param3, @Param4, @Asked, @Last);
                    SELECT SCOPE_IDENTITY();";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        // One timestamp is taken so asked and last receive the identical value;
                        // the item's own asked and last fields are ignored on insert.
                        DateTime now = DateTime.Now;
                        
                        command.Parameters.AddWithValue("@Type", item.type);
                        // Typed as SqlDbType.DateTime, so the stored value is rounded to that SQL
                        // type's precision.
                        command.Parameters.Add("@Asked", SqlDbType.DateTime).Value = now;
                        command.Parameters.Add("@Last", SqlDbType.DateTime).Value = now;
                        
                        // Handle string parameters with null checks
                        AddTextParameter(command, "@Param1", item.param1);
                        // Each text column goes through AddTextParameter, which writes an empty
                        // string rather than NULL when the item field is null or empty.
                        AddTextParameter(command, "@Param2", item.param2);
                        AddTextParameter(command, "@Param3", item.param3);
                        AddTextParameter(command, "@Param4", item.param4);

                        // Execute and get the new ID
                        object result = await command.ExecuteScalarAsync();
                        // SCOPE_IDENTITY is the second statement of the batch, so
                        // ExecuteScalarAsync returns its single value; it is NULL when no identity
                        // was generated in this scope.
                        if (result != null && result != DBNull.Value)
                        {
                            // SCOPE_IDENTITY returns a numeric value, typically surfacing as
                            // decimal, so Convert.ToInt32 is used instead of a direct cast; for
                            // example 42.0 becomes 42.
                            return Convert.ToInt32(result);
                        }
                        
                        // Fallback if SCOPE_IDENTITY doesn't work
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error inserting MapBox item: {Message}", ex.Message);
                    // 0 doubles as the failure signal here and for a NULL identity, so callers
                    // should treat 0 as "no row id known".
                    return 0;
                }
            }
        }

        /// <summary>
        /// Updates an existing MapBox item in the database
        /// </summary>
        /// <param name="item">MapBox item to update</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> UpdateMapboxItemAsync(mapBoxItem item)
        {
            // Checked before any database work, so a null item throws to the caller rather than
            // returning false.
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string sql = @"
                    UPDATE MapBox 
                    SET [type] = @Type,
                        [param1] = @Param1,
                        [param2] = @Param2,
                        [param3] = @Param3,
                        [param4] = @Param4,
                        [asked] = @Asked,
                        [last] = @Last
                    WHERE [compteur] = @Id;";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        // The row to change is found by matching the compteur column against
                        // item.counter, which the select methods fill from column 0.
                        command.Parameters.AddWithValue("@Id", item.counter);
                        command.Parameters.AddWithValue("@Type", item.type);
                        // Unlike the insert, asked keeps the value carried by the item, so a
                        // read-modify-update round trip preserves it.
                        command.Parameters.Add("@Asked", SqlDbType.DateTime).Value = item.asked;
                        // last is always overwritten with the current local time, whatever the
                        // item holds.
                        command.Parameters.Add("@Last", SqlDbType.DateTime).Value = DateTime.Now;
                        
                        // Handle string parameters with null checks
                        AddTextParameter(command, "@Param1", item.param1);
                        AddTextParameter(command, "@Param2", item.param2);
                        AddTextParameter(command, "@Param3", item.param3);
                        AddTextParameter(command, "@Param4", item.param4);

                        // Every listed column is replaced, so fields the caller did not set are
                        // written back as their defaults or, for text, as empty strings.
                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        // False covers both "no row has this compteur" and, through the catch, a
                        // database error; the two cases are not distinguished.
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating MapBox item: {Message}", ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a MapBox item from the database
        /// </summary>
        /// <param name="id">ID of the item to delete</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> DeleteMapboxItemAsync(int id)
        {
            // The id is used as-is; a value with no matching row simply affects zero rows and
            // yields false.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // Removes every row whose compteur equals the id; normally that is one row
                    // when compteur is the identity key.
                    string sql = "DELETE FROM MapBox WHERE compteur = @Id;";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);

                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        // True as soon as at least one row was removed; a second delete of the
                        // same id returns false.
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting MapBox item: {Message}", ex.Message);
                    // Failures are only visible in the log; the caller sees the same false as for
                    // a missing row.
                    return false;
                }
            }
        }

        #endregion

        #region MapBoxMT Operations

        /// <summary>
        /// Gets MapBoxMT items from the database, optionally filtered by parameter
        /// </summary>
        /// <param name="param">Optional filter parameter</param>
        /// <returns>List of MapBoxMT items</returns>
        public async Task<List<mapBoxMTItem>> GetMapBoxMTItemsAsync(string param)
        {
            // Same construction as the MapBox read: the list survives errors and holds any rows
            // read before the failure.
            var result = new List<mapBoxMTItem>();

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    
                    string sql;
                    // Empty or null param selects the whole MapBoxMT table; otherwise only rows
                    // whose param1 equals it exactly.
                    if (string.IsNullOrEmpty(param))
                    {
                        sql = "SELECT * FROM MapBoxMT;";
                    }
                    else
                    {
                        sql = "SELECT * FROM MapBoxMT WHERE MapBoxMT.param1 = @Param;";
                    }

                    using (var command = new SqlCommand(sql, connection))
                    {
                        if (!string.IsNullOrEmpty(param))
                        {
                            command.Parameters.Add("@Param", SqlDbType.NVarChar, 4000).Value = param;
                        }

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var item = new mapBoxMTItem();
                                
                                // Use ordinal positions
                                if (!reader.IsDBNull(0)) item.counter = reader.GetInt32(0);
                                if (!reader.IsDBNull(1)) item.type = reader.GetInt32(1);
                                if (!reader.IsDBNull(2)) item.param1 = reader.GetString(2);
                                if (!reader.IsDBNull(3)) item.param2 = reader.GetString(3);
                                if (!reader.IsDBNull(4)) item.param3 = reader.GetString(4);
                                if (!reader.IsDBNull(5)) item.param4 = reader.GetString(5);
                                if (!reader.IsDBNull(6)) item.asked = reader.GetDateTime(6);
                                if (!reader.IsDBNull(7)) item.last = reader.GetDateTime(7);
                                // Ordinals 8 to 14 extend the MapBox layout with authorized,
                                // refreshEvery, maxCallsPerDay and iparam1 to iparam4, all read as
                                // Int32, so the column types and order in MapBoxMT must match this
                                // sequence.
                                if (!reader.IsDBNull(8)) item.authorized = reader.GetInt32(8);
                                if (!reader.IsDBNull(9)) item.refreshEvery = reader.GetInt32(9);
                                if (!reader.IsDBNull(10)) item.maxCallsPerDay = reader.GetInt32(10);
                                if (!reader.IsDBNull(11)) item.iparam1 = reader.GetInt32(11);
                                if (!reader.IsDBNull(12)) item.iparam2 = reader.GetInt32(12);
                                if (!reader.IsDBNull(13)) item.iparam3 = reader.GetInt32(13);
                                if (!reader.IsDBNull(14)) item.iparam4 = reader.GetInt32(14);

                                result.Add(item);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, matching GetMapboxItemsAsync, so the caller gets
                    // whatever rows were already collected.
                    _logger.LogError(ex, "Error getting MapBoxMT items: {Message}", ex.Message);
                }

                // Returned whether the try completed or not; the connection is disposed on the way
                // out.
                return result;
            }
        }

        /// <summary>
        /// Inserts a new MapBoxMT item into the database
        /// </summary>
        /// <param name="item">MapBoxMT item to insert</param>
        /// <returns>New ID if successful, 0 otherwise</returns>
        public async Task<int> InsertMapBoxMTItemAsync(mapBoxMTItem item)
        {
            // Thrown before connecting and outside the try, so it is not converted into a 0
            // result.
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string sql = @"
                    INSERT INTO MapBoxMT (
                        [type], [param1], [param2], [param3], [param4], 
                        [asked], [last], [authorized], [refreshEvery], 
                        [maxCallsPerDay], [iparam1], [iparam2], [iparam3], [iparam4]
                    )
                    VALUES (
                        @Type, @Param1, @Param2, @Param3, @Param4, 
                        @Asked, @Last, @Authorized, @RefreshEvery, 
                        @MaxCallsPerDay, @IParam1, @IParam2, @IParam3, @IParam4
                    );
                    SELECT SCOPE_IDENTITY();";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        // Shared by asked and last so both start equal; the item's asked and last
                        // values are not used on insert.
                        DateTime now = DateTime.Now;
                        
                        command.Parameters.AddWithValue("@Type", item.type);
                        command.Parameters.Add("@Asked", SqlDbType.DateTime).Value = now;
                        command.Parameters.Add("@Last", SqlDbType.DateTime).Value = now;
                        // The integer settings are bound with AddWithValue, so their SQL type is
                        // inferred from the int fields rather than declared.
                        command.Parameters.AddWithValue("@Authorized", item.authorized);
                        command.Parameters.AddWithValue("@RefreshEvery", item.refreshEvery);
                        command.Parameters.AddWithValue("@MaxCallsPerDay", item.maxCallsPerDay);
                        command.Parameters.AddWithValue("@IParam1", item.iparam1);
                        command.Parameters.AddWithValue("@IParam2", item.iparam2);
                        command.Parameters.AddWithValue("@IParam3", item.iparam3);
                        command.Parameters.AddWithValue("@IParam4", item.iparam4);
                        
                        // Handle string parameters with null checks
                        AddTextParameter(command, "@Param1", item.param1);
                        AddTextParameter(command, "@Param2", item.param2);
                        AddTextParameter(command, "@Param3", item.param3);
                        AddTextParameter(command, "@Param4", item.param4);

                        // Execute and get the new ID
                        object result = await command.ExecuteScalarAsync();
                        // NULL from SCOPE_IDENTITY or a missing result falls through to 0, the
                        // same value returned on error.
                        if (result != null && result != DBNull.Value)
                        {
                            return Convert.ToInt32(result);
                        }
                        
                        // Fallback if SCOPE_IDENTITY doesn't work
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error inserting MapBoxMT item: {Message}", ex.Message);
                    // Returning 0 keeps the method's result type uniform with the no-identity case
                    // above.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Updates an existing MapBoxMT item in the database
        /// </summary>
        /// <param name="item">MapBoxMT item to update</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> UpdateMapBoxMTItemAsync(mapBoxMTItem item)
        {
            // Null items throw instead of returning false, unlike database errors.
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string sql = @"
                    UPDATE MapBoxMT 
                    SET [type] = @Type,
                        [param1] = @Param1,
                        [param2] = @Param2,
                        [param3] = @Param3,
                        [param4] = @Param4,
                        [asked] = @Asked,
                        [last] = @Last,
                        [authorized] = @Authorized,
                        [refreshEvery] = @RefreshEvery,
                        [maxCallsPerDay] = @MaxCallsPerDay,
                        [iparam1] = @IParam1,
                        [iparam2] = @IParam2,
                        [iparam3] = @IParam3,
                        [iparam4] = @IParam4
                    WHERE [compteur] = @Id;";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        // compteur is matched against item.counter; an item whose counter was
                        // never set from a read matches no row unless that key exists.
                        command.Parameters.AddWithValue("@Id", item.counter);
                        command.Parameters.AddWithValue("@Type", item.type);
                        // asked is preserved from the item while last below is refreshed, the same
                        // rule as the MapBox update.
                        command.Parameters.Add("@Asked", SqlDbType.DateTime).Value = item.asked;
                        command.Parameters.Add("@Last", SqlDbType.DateTime).Value = DateTime.Now;
                        command.Parameters.AddWithValue("@Authorized", item.authorized);
                        command.Parameters.AddWithValue("@RefreshEvery", item.refreshEvery);
                        command.Parameters.AddWithValue("@MaxCallsPerDay", item.maxCallsPerDay);
                        command.Parameters.AddWithValue("@IParam1", item.iparam1);
                        command.Parameters.AddWithValue("@IParam2", item.iparam2);
                        command.Parameters.AddWithValue("@IParam3", item.iparam3);
                        command.Parameters.AddWithValue("@IParam4", item.iparam4);
                        
                        // Handle string parameters with null checks
                        AddTextParameter(command, "@Param1", item.param1);
                        AddTextParameter(command, "@Param2", item.param2);
                        AddTextParameter(command, "@Param3", item.param3);
                        AddTextParameter(command, "@Param4", item.param4);

                        // All fourteen data columns are rewritten, so the item should be fully
                        // populated, typically by a prior GetMapBoxMTItemsAsync call.
                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating MapBoxMT item: {Message}", ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a MapBoxMT item from the database
        /// </summary>
        /// <param name="id">ID of the item to delete</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> DeleteMapBoxMTItemAsync(int id)
        {
            // Mirrors DeleteMapboxItemAsync against MapBoxMT, with the same
            // true-only-if-a-row-was-removed result.
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    string sql = "DELETE FROM MapBoxMT WHERE compteur = @Id;";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@Id", id);

                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        // Zero affected rows gives false, so deleting an already deleted id is
                        // reported the same way as a failure.
                        return rowsAffected > 0;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting MapBoxMT item: {Message}", ex.Message);
                    return false;
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Adds a text parameter to a SQL command, handling null or empty values
        /// </summary>
        private void AddTextParameter(SqlCommand command, string paramName, string paramValue, int defaultSize = 255)
        {
            // Null and empty values are stored as an empty string, never as SQL NULL, so reading
            // the row back gives "" rather than leaving the field at its default.
            if (string.IsNullOrEmpty(paramValue))
            {
                // The size passed here is defaultSize, 255 unless a caller supplies another value;
                // the value itself is the empty string.
                command.Parameters.Add(paramName, SqlDbType.NVarChar, defaultSize).Value = string.Empty;
            }
            else
            {
                // The declared size is derived from the value: length plus one, then doubled
                // below, so "abcd" gives 5 and a declared size of 10.
                int size = paramValue.Length + 1;
                // Because the size follows each value's length, the same parameter name gets a
                // different declared size for different string lengths.
                command.Parameters.Add(paramName, SqlDbType.NVarChar, size * 2).Value = paramValue;
            }
        }

        #endregion
    }
}
