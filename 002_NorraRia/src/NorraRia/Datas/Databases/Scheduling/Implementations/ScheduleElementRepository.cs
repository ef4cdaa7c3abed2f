using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Scheduling.Implementations
{
    public class ScheduleElementRepository : IScheduleElementRepository
    {
        private readonly string _connectionString;
        private readonly string _connectionStringRead;
        private readonly ILogger<ScheduleElementRepository> _logger;
        private readonly ILogsRepository _logsRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduleElementRepository"/> class.
        /// </summary>
        /// <param name="tvToolsConfiguration">Application configuration.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="logsRepository">Repository for logging database operations.</param>
        public ScheduleElementRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ScheduleElementRepository> logger,
            ILogsRepository logsRepository)
        {
            // A null connection string fails here at construction, rather than on the first query.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            // Reads and writes currently use the same connection string. Keeping them in separate
            // fields lets read queries be pointed elsewhere by changing only this assignment.
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logsRepository = logsRepository ?? throw new ArgumentNullException(nameof(logsRepository));
        }

        /// <summary>
        /// Retrieves a ScheduleElement entity by its unique ID.
        /// </summary>
        /// <param name="id">The unique identifier of the ScheduleElement.</param>
        /// <returns>A ScheduleElement entity if found; otherwise, null.</returns>
        public async Task<SElement?> GetByIdAsync(int id)
        {
            // Ids of zero or below are rejected without touching the database, and the method
            // returns null as it does for a missing row.
            if (id <= 0)
            {
                _logger.LogWarning("Invalid ScheduleElement ID provided: {Id}", id);
                return null;
            }

            SElement? scheduleElement = null;
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                var sql = "SELECT * FROM ScheduleElements WHERE CompteurSE = @id";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    scheduleElement = MapReaderToSElement(reader);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here. A null result therefore means either "not
                // found" or "query failed", and callers cannot tell which.
                _logger.LogError(ex, "Error retrieving ScheduleElement with ID {Id}: {Message}", id, ex.Message);
            }

            return scheduleElement;
        }

        /// <summary>
        /// Retrieves a ScheduleElement with its items by ID.
        /// </summary>
        /// <param name="id">The unique identifier of the ScheduleElement.</param>
        /// <returns>A ScheduleElement entity with items if found; otherwise, null.</returns>
        public async Task<SElement?> GetWithItemsByIdAsync(int id)
        {
            if (id <= 0)
            {
                _logger.LogWarning("Invalid ScheduleElement ID provided: {Id}", id);
                return null;
            }

            SElement? scheduleElement = null;
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                var sql = "SELECT * FROM ScheduleElements WHERE CompteurSE = @id";

                // Get the schedule element first
                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = id;

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    scheduleElement = MapReaderToSElement(reader);
                }
                // The first reader must be closed before the items command runs on the same
                // connection. An open reader would make the second ExecuteReaderAsync fail unless
                // the connection string allows multiple active result sets.
                reader.Close();

                // Now get all the items for this element
                if (scheduleElement != null)
                {
                    // Items are returned sorted by order1, which is the column the order property
                    // is written to.
                    sql = "SELECT * FROM ScheduleElementItems WHERE SEID = @id ORDER BY order1";
                    using var itemsCommand = new SqlCommand(sql, connection);
                    itemsCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;

                    using var itemsReader = await itemsCommand.ExecuteReaderAsync();
                    while (await itemsReader.ReadAsync())
                    {
                        var item = MapReaderToSEItem(itemsReader);
                        scheduleElement._seil.Add(item);
                    }
                }
                else
                {
                    // Even if there's no ScheduleElement with this ID, we still want to check for items
                    sql = "SELECT * FROM ScheduleElementItems WHERE SEID = @id ORDER BY order1";
                    using var itemsCommand = new SqlCommand(sql, connection);
                    itemsCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;

                    using var itemsReader = await itemsCommand.ExecuteReaderAsync();
                    bool hasItems = false;

                    while (await itemsReader.ReadAsync())
                    {
                        // The element is created on the first item row only, so an id with no rows
                        // at all still yields null.
                        if (!hasItems)
                        {
                            scheduleElement = new SElement();
                            scheduleElement.CompteurSE = id;
                            hasItems = true;
                        }

                        var item = MapReaderToSEItem(itemsReader);
                        scheduleElement._seil.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving ScheduleElement with items for ID {Id}: {Message}", id, ex.Message);
            }

            return scheduleElement;
        }

        /// <summary>
        /// Retrieves all SEItems for a specific ScheduleElement ID.
        /// </summary>
        /// <param name="sElementId">The ID of the ScheduleElement.</param>
        /// <returns>A list of SEItem entities, or null if an error occurs.</returns>
        public async Task<List<SEItem>?> GetAllItemsByElementIdAsync(int sElementId)
        {
            if (sElementId <= 0)
            {
                _logger.LogWarning("Invalid ScheduleElement ID provided: {Id}", sElementId);
                return null;
            }

            List<SEItem> items = new List<SEItem>();
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();
                var sql = "SELECT * FROM ScheduleElementItems WHERE SEID = @id ORDER BY order1";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = sElementId;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var item = MapReaderToSEItem(reader);
                    items.Add(item);
                }
            }
            catch (Exception ex)
            {
                // Null signals a failure, while an element with no items gives an empty list.
                // Callers can use this to tell the two cases apart.
                _logger.LogError(ex, "Error retrieving SEItems for ScheduleElement ID {Id}: {Message}", sElementId, ex.Message);
                return null;
            }

            return items;
        }

        /// <summary>
        /// Creates a new SEItem in the database.
        /// </summary>
        /// <param name="seItem">The SEItem to create.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task CreateItemAsync(SEItem seItem, int userId)
        {
            if (seItem == null)
            {
                throw new ArgumentNullException(nameof(seItem));
            }

            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();
                await CreateItemInternalAsync(connection, seItem);

                // A userId of 0 means no audit entry is written. The item change itself still
                // happens.
                if (userId != 0)
                {
                    // idElt is read after the insert, so it holds the identity that
                    // CreateItemInternalAsync just assigned.
                    var ulog = new logs 
                    { 
                        dt = DateTime.Now, 
                        idElt = seItem.CompteurSEI, 
                        idUser = userId, 
                        type = 12 
                    };
                    // The audit insert runs after the data change and outside any transaction. If
                    // logging throws, the item change stays committed while the caller still
                    // receives the exception.
                    await _logsRepository.InsertLogAsync(ulog);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating SEItem: {Message}", ex.Message);
                // Write methods log and rethrow, so callers see failures. The read methods instead
                // swallow errors and return null.
                throw;
            }
        }

        /// <summary>
        /// Updates an existing SEItem in the database.
        /// </summary>
        /// <param name="seItem">The SEItem to update.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task UpdateItemAsync(SEItem seItem, int userId)
        {
            if (seItem == null)
            {
                throw new ArgumentNullException(nameof(seItem));
            }

            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();
                await UpdateItemInternalAsync(connection, seItem);

                if (userId != 0)
                {
                    var ulog = new logs 
                    { 
                        dt = DateTime.Now, 
                        idElt = seItem.CompteurSEI, 
                        idUser = userId, 
                        type = 12 
                    };
                    await _logsRepository.InsertLogAsync(ulog);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating SEItem with ID {Id}: {Message}", seItem.CompteurSEI, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Creates or updates an SEItem in the database.
        /// </summary>
        /// <param name="seItem">The SEItem to create or update.</param>
        /// <param name="sElementId">The ScheduleElement ID this item belongs to.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task CreateOrUpdateItemAsync(SEItem seItem, int sElementId, int userId)
        {
            if (seItem == null)
            {
                throw new ArgumentNullException(nameof(seItem));
            }

            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // A CompteurSEI of 0 marks an item that has never been saved. Any other value is
                // first checked against the table.
                if (seItem.CompteurSEI == 0)
                {
                    // Create new item
                    // Ensure the SEItem is associated with the ScheduleElement
                    seItem.SEID = sElementId;
                    await CreateItemInternalAsync(connection, seItem);
                }
                else
                {
                    // Check if the item exists
                    var sql = "SELECT COUNT(*) FROM ScheduleElementItems WHERE CompteurSEI = @id";
                    using var command = new SqlCommand(sql, connection);
                    command.Parameters.Add("@id", SqlDbType.Int).Value = seItem.CompteurSEI;

                    // COUNT(*) always returns exactly one int row, so the direct cast is valid for
                    // both zero and non-zero counts.
                    int count = (int)await command.ExecuteScalarAsync();

                    if (count > 0)
                    {
                        // Update existing item
                        await UpdateItemInternalAsync(connection, seItem);
                    }
                    else
                    {
                        // Item not found, insert it as a new row
                        await CreateItemInternalAsync(connection, seItem);
                    }
                }

                if (userId != 0)
                {
                    var ulog = new logs 
                    { 
                        dt = DateTime.Now, 
                        idElt = seItem.CompteurSEI, 
                        idUser = userId, 
                        type = 3, 
                        Param1 = $"mei={seItem.MediaItemID},typeSEI={seItem.typeSEI}" 
                    };
                    await _logsRepository.InsertLogAsync(ulog);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating or updating SEItem: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Deletes an SEItem from the database.
        /// </summary>
        /// <param name="seItemId">The ID of the SEItem to delete.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task DeleteItemAsync(int seItemId, int userId)
        {
            // Non-positive ids return quietly without an exception and without an audit entry.
            if (seItemId <= 0)
            {
                _logger.LogWarning("Invalid SEItem ID provided: {Id}", seItemId);
                return;
            }

            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();
                var sql = "DELETE FROM ScheduleElementItems WHERE CompteurSEI = @id";

                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@id", SqlDbType.Int).Value = seItemId;

                // The affected-row count is ignored, so deleting an id that does not exist
                // succeeds silently.
                await command.ExecuteNonQueryAsync();

                // Unlike create and update, delete writes an audit entry whatever the userId,
                // including 0. It does so even when no row matched the id.
                var ulog = new logs 
                { 
                    dt = DateTime.Now, 
                    idElt = seItemId, 
                    idUser = userId, 
                    type = 5 
                };
                await _logsRepository.InsertLogAsync(ulog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting SEItem with ID {Id}: {Message}", seItemId, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps an ADO.NET SqlDataReader to a SElement entity.
        /// </summary>
        /// <param name="reader">The SqlDataReader containing the data.</param>
        /// <returns>A populated SElement entity.</returns>
        private SElement MapReaderToSElement(SqlDataReader reader)
        {
            // Only CompteurSE is read. Every other property of the returned element stays at its
            // default.
            var element = new SElement();

            if (!reader.IsDBNull(reader.GetOrdinal("CompteurSE")))
                element.CompteurSE = reader.GetInt32(reader.GetOrdinal("CompteurSE"));

            return element;
        }

        /// <summary>
        /// Maps an ADO.NET SqlDataReader to an SEItem entity.
        /// </summary>
        /// <param name="reader">The SqlDataReader containing the data.</param>
        /// <returns>A populated SEItem entity.</returns>
        private SEItem MapReaderToSEItem(SqlDataReader reader)
        {
            // Columns are read by position, not by name. This depends on ScheduleElementItems
            // keeping this column order under SELECT *, which is CompteurSEI, SEID, MediaItemID,
            // typeSEI, order1, condSEI, duration, paramSEI, FlagsWA. Note that paramSEI comes
            // before FlagsWA here, which is not the order the INSERT lists them. A NULL column
            // leaves the property at its default.
            var item = new SEItem();

            if (!reader.IsDBNull(0))
                item.CompteurSEI = reader.GetInt32(0);
            if (!reader.IsDBNull(1))
                item.SEID = reader.GetInt32(1);
            if (!reader.IsDBNull(2))
                item.MediaItemID = reader.GetInt32(2);
            if (!reader.IsDBNull(3))
                item.typeSEI = reader.GetInt32(3);
            if (!reader.IsDBNull(4))
                item.order = reader.GetInt32(4);
            if (!reader.IsDBNull(5))
                item._condSEI = reader.GetString(5);
            if (!reader.IsDBNull(6))
                item._duration = reader.GetInt32(6);
            if (!reader.IsDBNull(7))
                item._paramSEI = reader.GetString(7);
            if (!reader.IsDBNull(8))
                item._FlagsWA = reader.GetInt32(8);

            return item;
        }

        /// <summary>
        /// Creates a new SEItem in the database.
        /// </summary>
        /// <param name="connection">The SQL connection to use.</param>
        /// <param name="sei">The SEItem to create.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        private async Task CreateItemInternalAsync(SqlConnection connection, SEItem sei)
        {
            // The row is inserted and its new identity read back in one batch, so CompteurSEI is
            // set without a second round trip. SCOPE_IDENTITY() comes back as a decimal, which is
            // why the result goes through Convert.ToInt32 rather than a cast.
            var sql = @"
                INSERT INTO ScheduleElementItems ([SEID], [MediaItemID], [typeSEI], [order1], [condSEI], [duration], [FlagsWA], [paramSEI])
                VALUES (@seid, @mediaItemId, @typeSei, @order, @condSei, @duration, @flagsWa, @paramSei);
                SELECT SCOPE_IDENTITY();";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@seid", SqlDbType.Int).Value = sei.SEID;
            command.Parameters.Add("@mediaItemId", SqlDbType.Int).Value = sei.MediaItemID;
            command.Parameters.Add("@typeSei", SqlDbType.Int).Value = sei.typeSEI;
            command.Parameters.Add("@order", SqlDbType.Int).Value = sei.order;

            // A null or empty condSEI is stored as an empty string, never as NULL. Reading it back
            // therefore gives "" rather than null.
            if (string.IsNullOrEmpty(sei._condSEI))
                command.Parameters.Add("@condSei", SqlDbType.NVarChar, 255).Value = string.Empty;
            else
                command.Parameters.Add("@condSei", SqlDbType.NVarChar, sei._condSEI.Length * 2).Value = sei._condSEI;

            command.Parameters.Add("@duration", SqlDbType.Int).Value = sei._duration;
            command.Parameters.Add("@flagsWa", SqlDbType.Int).Value = sei._FlagsWA;

            if (string.IsNullOrEmpty(sei._paramSEI))
                command.Parameters.Add("@paramSei", SqlDbType.NVarChar, 255).Value = string.Empty;
            else
                command.Parameters.Add("@paramSei", SqlDbType.NVarChar, sei._paramSEI.Length * 2).Value = sei._paramSEI;

            // Get the ID of the newly inserted record
            var result = await command.ExecuteScalarAsync();
            // This overwrites whatever CompteurSEI the caller passed in. Callers that log or
            // return the item afterwards therefore see the id of the new row.
            sei.CompteurSEI = Convert.ToInt32(result);
        }

        /// <summary>
        /// Updates an existing SEItem in the database.
        /// </summary>
        /// <param name="connection">The SQL connection to use.</param>
        /// <param name="sei">The SEItem to update.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        private async Task UpdateItemInternalAsync(SqlConnection connection, SEItem sei)
        {
            // Only content columns are updated. SEID and CompteurSEI stay as stored, and an id
            // that matches no row updates nothing without raising an error.
            var sql = @"
                UPDATE ScheduleElementItems 
                SET [MediaItemID] = @mediaItemId,
                    [typeSEI] = @typeSei,
                    [order1] = @order,
                    [condSEI] = @condSei,
                    [duration] = @duration,
                    [FlagsWA] = @flagsWa,
                    [paramSEI] = @paramSei
                WHERE [CompteurSEI] = @id";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@id", SqlDbType.Int).Value = sei.CompteurSEI;
            command.Parameters.Add("@mediaItemId", SqlDbType.Int).Value = sei.MediaItemID;
            command.Parameters.Add("@typeSei", SqlDbType.Int).Value = sei.typeSEI;
            command.Parameters.Add("@order", SqlDbType.Int).Value = sei.order;

            if (string.IsNullOrEmpty(sei._condSEI))
                command.Parameters.Add("@condSei", SqlDbType.NVarChar, 255).Value = string.Empty;
            else
                command.Parameters.Add("@condSei", SqlDbType.NVarChar, sei._condSEI.Length * 2).Value = sei._condSEI;

            command.Parameters.Add("@duration", SqlDbType.Int).Value = sei._duration;
            command.Parameters.Add("@flagsWa", SqlDbType.Int).Value = sei._FlagsWA;

            if (string.IsNullOrEmpty(sei._paramSEI))
                command.Parameters.Add("@paramSei", SqlDbType.NVarChar, 255).Value = string.Empty;
            else
                command.Parameters.Add("@paramSei", SqlDbType.NVarChar, sei._paramSEI.Length * 2).Value = sei._paramSEI;

            await command.ExecuteNonQueryAsync();
        }
    }
}
