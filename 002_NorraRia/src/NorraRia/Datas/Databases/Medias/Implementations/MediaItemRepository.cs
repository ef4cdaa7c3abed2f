/*
 * Reads and writes rows of the MediaItems table on SQL Server and turns each row into a MediaItems
 * object through MapReaderToMediaItem, which reads columns by fixed position. Items form a tree
 * through the level column: a child's level holds its parent's compteur, and level 0 marks a root.
 * Each data method opens its own SqlConnection and runs one parameterized query, a short series of
 * commands or a stored procedure. Exceptions are caught inside each data method, logged, and
 * turned into null, false, 0, -1, an empty string or the list built so far. Creation always writes
 * an entry through ILogsRepository, while updates and deletions write one only when given a
 * non-zero user id. Several queries are limited to the company id that is read from configuration
 * when the repository is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using QuaviZo.sources;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;

namespace NorraRia.Datas.Databases.Medias.Implementations
{
    /// <summary>
    /// Implements IMediaItemRepository over ADO.NET. It keeps no connection open between calls;
    /// each method creates and disposes its own connection inside a using declaration, so calls
    /// share only the configured strings and the company id.
    /// </summary>
    public class MediaItemRepository : IMediaItemRepository
    {
        /// <summary>
        /// Connection string used by every method that inserts, updates or deletes rows.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string used by every read method; the constructor sets it to the same value
        /// as _connectionString, so reads and writes reach the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        /// <summary>
        /// Company id used by GetDirectoriesByLevelAsync, GetFilesByLevelAsync,
        /// GetRootIdByTypeAsync and CreateAsync, which overwrites the item's company_ID with it.
        /// The field is read on each call, so a value assigned after construction affects later
        /// calls.
        /// </summary>
        public int _companyId;
        private readonly ILogger<MediaItemRepository> _logger;
        private readonly ILogsRepository _logsRepository;

        /// <summary>
        /// Copies the connection string and company id out of the configuration once. It throws
        /// ArgumentNullException when the connection string, the logger or the logs repository is
        /// null, so a built instance always has all three.
        /// </summary>
        public MediaItemRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<MediaItemRepository> logger, ILogsRepository logsRepository)
        {
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _companyId = tvToolsConfiguration.CompanyId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logsRepository = logsRepository ?? throw new ArgumentNullException(nameof(logsRepository));
        }

        /// <summary>
        /// Returns the row whose compteur equals id, or null when no row matches or when the query
        /// throws.
        /// </summary>
        public async Task<MediaItems?> GetByIdAsync(int id)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.compteur)=@id));";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@id", id);

                using var reader = await command.ExecuteReaderAsync();
                
                // compteur is the key that CreateAsync fills from SCOPE_IDENTITY, so at most one
                // row is expected and only the first row is read.
                if (await reader.ReadAsync())
                {
                    return MapReaderToMediaItem(reader);
                }
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving MediaItem with ID {Id}: {Message}", id, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists items with two optional filters, where 0 means "no filter" for each. Rows come
        /// back ordered by compteur only when a company filter is applied. On an exception the
        /// items read before the failure are returned.
        /// </summary>
        public async Task<List<MediaItems>> GetAllAsync(int companyId = 0, int type = 0)
        {
            var mediaItems = new List<MediaItems>();
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Build SQL command based on optional parameters
                string sqlCommand;
                // Picks one of four fixed queries so that each one holds only the placeholders
                // whose parameters are added below; a placeholder without a matching parameter
                // would make the command fail.
                if (type != 0)
                {
                    sqlCommand = companyId != 0 
                        ? @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId) AND ((MediaItems.type)=@type)) ORDER BY MediaItems.compteur;"
                        : @"SELECT * FROM MediaItems WHERE ((MediaItems.type)=@type);";
                }
                else
                {
                    sqlCommand = companyId != 0 
                        ? @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId)) ORDER BY MediaItems.compteur;"
                        : @"SELECT * FROM MediaItems;";
                }

                using var command = new SqlCommand(sqlCommand, connection);
                
                // Add parameters only if they are required
                if (companyId != 0)
                {
                    command.Parameters.AddWithValue("@companyId", companyId);
                }
                if (type != 0)
                {
                    // The type argument is offset by one so that 0 can stand for "no filter": type
                    // 1 selects rows whose stored type is 0, type 2 selects stored type 1, and so
                    // on.
                    command.Parameters.AddWithValue("@type", type - 1);
                }

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    mediaItems.Add(mediaItem);
                }
                
                return mediaItems;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving MediaItems list: {Message}", ex.Message);
                return mediaItems;
            }
        }

        // Gets media items by level
        public async Task<List<MediaItems>> GetByLevelAsync(int levelId, List<MediaItems>? existingList = null, string root = "", bool attached = false)
        {
            // Appends to the caller's list when one is passed, so the same list can collect
            // results over several calls. Every row at this level, from any company, is tagged
            // with the given root and attached values. On failure, the rows added before the
            // exception remain in the list.
            var mediaItems = existingList ?? new List<MediaItems>();
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE MediaItems.level=@levelId;";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@levelId", levelId);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    mediaItem.root = root;
                    mediaItem.attached = attached;
                    mediaItems.Add(mediaItem);
                }
                
                return mediaItems;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving MediaItems for level {LevelId}: {Message}", levelId, ex.Message);
                return mediaItems;
            }
        }

        // Method for getting directories by level
        public async Task<List<MediaItems>> GetDirectoriesByLevelAsync(int levelId)
        {
            // Returns the configured company's rows whose parent is levelId and whose dirType is
            // 1, which MediaItems treats as folders.
            var directories = new List<MediaItems>();
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId) AND ((MediaItems.level)=@levelId) AND ((MediaItems.dirType)=1));";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@companyId", _companyId);
                command.Parameters.AddWithValue("@levelId", levelId);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    directories.Add(mediaItem);
                }
                
                return directories;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving directory MediaItems for level {LevelId}: {Message}", levelId, ex.Message);
                return directories;
            }
        }

        // Method for getting files by level
        public async Task<List<MediaItems>> GetFilesByLevelAsync(int levelId)
        {
            // Same query as GetDirectoriesByLevelAsync but with dirType 0, so files and folders of
            // one level are split between the two methods.
            var files = new List<MediaItems>();
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId) AND ((MediaItems.level)=@levelId) AND ((MediaItems.dirType)=0));";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@companyId", _companyId);
                command.Parameters.AddWithValue("@levelId", levelId);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    files.Add(mediaItem);
                }
                
                return files;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving file MediaItems for level {LevelId}: {Message}", levelId, ex.Message);
                return files;
            }
        }

        /// <summary>
        /// Inserts a new row and returns the same object with compteur set to the new identity. The
        /// caller's object is changed: company_ID is replaced with the configured company id.
        /// Returns null if the insert or the log entry throws; when the log entry fails, the row
        /// has already been inserted.
        /// </summary>
        public async Task<MediaItems?> CreateAsync(MediaItems mediaItem, string username = "")
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                // Set company ID from configuration
                mediaItem.company_ID = _companyId;
                
                await connection.OpenAsync();
                
                // The INSERT and SELECT SCOPE_IDENTITY() run as one batch, so ExecuteScalarAsync
                // returns the identity generated by this insert in this scope and not one produced
                // by another session.
                const string sqlCommand = @"
                INSERT INTO MediaItems(
                    [type],[level],[name],[nameForSearch],[dirType],[title],[subtype],
                    [sizex],[sizey],[lastModified],[created],[createdBy],[company_ID],
                    [Duration],[encoded]
                ) VALUES (
                    @type,@level,@name,@nameForSearch,@dirType,@title,@subtype,
                    @sizex,@sizey,@lastModified,@created,@createdBy,@companyId,
                    @duration,@encoded
                );
                SELECT SCOPE_IDENTITY();";

                using var command = new SqlCommand(sqlCommand, connection);
                
                // Set parameters with proper null validation
                command.Parameters.AddWithValue("@type", mediaItem.type);
                command.Parameters.AddWithValue("@level", mediaItem.level);
                command.Parameters.AddWithValue("@name", mediaItem.name ?? "");
                // nameForSearch is derived from name and title through GetNameForSearch rather
                // than taken from the object, so it always follows the current name and title.
                command.Parameters.AddWithValue("@nameForSearch", GetNameForSearch(mediaItem.name, mediaItem.title) ?? "");
                command.Parameters.AddWithValue("@dirType", mediaItem.dirType);
                command.Parameters.AddWithValue("@title", mediaItem.title ?? "");
                command.Parameters.AddWithValue("@subtype", mediaItem.subtype ?? "");
                command.Parameters.AddWithValue("@sizex", mediaItem.sizex);
                command.Parameters.AddWithValue("@sizey", mediaItem.sizey);
                
                // Special handling for directory type (folder)
                if (mediaItem.type == 1 && mediaItem.dirType == 1)
                {
                    // A new item with type 1 and dirType 1 starts with a fixed 1900-01-01
                    // lastModified, while every other item gets the current local time.
                    // UpdateAsync keeps the stored date for these items instead of stamping the
                    // time again.
                    command.Parameters.AddWithValue("@lastModified", new DateTime(1900, 1, 1));
                }
                else
                {
                    command.Parameters.AddWithValue("@lastModified", DateTime.Now);
                }
                
                // created and lastModified come from two separate DateTime.Now reads, so for
                // non-folder items they can differ by a few ticks.
                command.Parameters.AddWithValue("@created", DateTime.Now);
                command.Parameters.AddWithValue("@createdBy", username ?? "");
                command.Parameters.AddWithValue("@companyId", mediaItem.company_ID);
                command.Parameters.AddWithValue("@duration", mediaItem.duration);
                command.Parameters.AddWithValue("@encoded", mediaItem.encoded);
                
                // Execute and get new ID
                mediaItem.compteur = Convert.ToInt32(await command.ExecuteScalarAsync());
                
                // Log creation
                var log = new logs
                {
                    dt = DateTime.Now,
                    idElt = mediaItem.compteur,
                    idUser = 0,
                    type = 10,
                    Param1 = "create: " + mediaItem.name
                };
                
                // A creation entry is always written, with idUser 0 and log type 10, using the new
                // compteur as the element id; the username is stored only in the row's createdBy
                // column.
                await _logsRepository.InsertLogAsync(log);
                
                return mediaItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating MediaItem {Name}: {Message}", mediaItem.name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Overwrites the editable columns of the row whose compteur matches. The extended form
        /// also writes canvaId, lastModifiedBy and Param6. flag is always reset to 'false'. Returns
        /// true once the command runs, false on any exception.
        /// </summary>
        public async Task<bool> UpdateAsync(MediaItems mediaItem, int userId = 0, bool useExtendedUpdate = false)
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Build the appropriate SQL based on update type
                string sqlCommand;
                // The two statements differ only in the three extra columns, and the matching
                // parameters are added further down under the same useExtendedUpdate test, so the
                // flag must drive both choices.
                if (!useExtendedUpdate)
                {
                    // Basic update
                    sqlCommand = @"
                    UPDATE MediaItems SET 
                        [lastModified]=@lastModified,
                        [name]=@name,
                        [nameForSearch]=@nameForSearch,
                        [subtype]=@subtype,
                        [title]=@title,
                        [description]=@description,
                        [paramSEI]=@paramSEI,
                        [condSEI]=@condSEI,
                        [descriptionRTF]=@descriptionRTF,
                        [flag]='false',
                        [Duration]=@duration,
                        [sizex]=@sizex,
                        [sizey]=@sizey,
                        [typeIDRens]=@typeIDRens,
                        [realName]=@realName 
                    WHERE ((MediaItems.[compteur])=@compteur);";
                }
                else
                {
                    
                    // Extended update
                    sqlCommand = @"
                    UPDATE MediaItems SET 
                        [lastModified]=@lastModified,
                        [name]=@name,
                        [nameForSearch]=@nameForSearch,
                        [subtype]=@subtype,
                        [title]=@title,
                        [description]=@description,
                        [paramSEI]=@paramSEI,
                        [condSEI]=@condSEI,
                        [descriptionRTF]=@descriptionRTF,
                        [flag]='false',
                        [Duration]=@duration,
                        [sizex]=@sizex,
                        [sizey]=@sizey,
                        [typeIDRens]=@typeIDRens,
                        [realName]=@realName,
                        [canvaId]=@canvaId,
                        [lastModifiedBy]=@lastModifiedBy,
                        [Param6]=@param6 
                    WHERE ((MediaItems.[compteur])=@compteur);";
                }

                using var command = new SqlCommand(sqlCommand, connection);
                
                // Validate parameters to avoid exceeding length limits
                string validatedSubtype = ValidateLength(mediaItem.subtype, 255);
                // Each text is cut by ValidateLength to at most 253 characters: a 300-character
                // title becomes its first 250 characters followed by "...". Null or empty values
                // become "".
                string validatedTitle = ValidateLength(mediaItem.title, 255);
                string validatedDescription = ValidateLength(mediaItem.description, 255);
                string validatedRealName = ValidateLength(mediaItem.realName, 255);
                
                // Special handling for directory type (folder)
                DateTime lastModifiedValue;
                // Rows with type 1 and dirType 1 keep the lastModified the caller passes, which
                // lets a folder's date be set on purpose; all other rows get the current time.
                if (mediaItem.type == 1 && mediaItem.dirType == 1)
                {
                    // For directories, use provided date
                    lastModifiedValue = mediaItem.lastModified;
                }
                else
                {
                    lastModifiedValue = DateTime.Now;
                }
                
                // Set parameters with proper null validation
                command.Parameters.AddWithValue("@compteur", mediaItem.compteur);
                command.Parameters.AddWithValue("@lastModified", lastModifiedValue);
                command.Parameters.AddWithValue("@name", mediaItem.name ?? "");
                command.Parameters.AddWithValue("@nameForSearch", GetNameForSearch(mediaItem.name, mediaItem.title) ?? "");
                command.Parameters.AddWithValue("@subtype", validatedSubtype ?? "");
                command.Parameters.AddWithValue("@title", validatedTitle ?? "");
                command.Parameters.AddWithValue("@description", validatedDescription ?? "");
                command.Parameters.AddWithValue("@duration", mediaItem.duration);
                command.Parameters.AddWithValue("@sizex", mediaItem.sizex);
                command.Parameters.AddWithValue("@sizey", mediaItem.sizey);
                // _typeIDRens is written from the object as it stands, with no null or range
                // handling, unlike the text fields.
                command.Parameters.AddWithValue("@typeIDRens", mediaItem._typeIDRens);
                command.Parameters.AddWithValue("@realName", validatedRealName ?? "");

                // Special handling for paramSEI, condSEI, and descriptionRTF
                if (string.IsNullOrEmpty(mediaItem.paramSEI))
                {
                    // Empty or null values are stored as "" rather than DBNull, so these columns
                    // are never set to NULL through this method.
                    command.Parameters.AddWithValue("@paramSEI", "");
                }
                else
                {
                    int length = mediaItem.paramSEI.Length;
                    // Non-empty texts get an explicit NVarChar parameter whose Size is (length +
                    // 1) * 2: a 10-character paramSEI gets a Size of 22. condSEI and
                    // descriptionRTF below use the same formula.
                    command.Parameters.Add("@paramSEI", SqlDbType.NVarChar, (length + 1) * 2).Value = mediaItem.paramSEI;
                }
                
                if (string.IsNullOrEmpty(mediaItem.condSEI))
                {
                    command.Parameters.AddWithValue("@condSEI", "");
                }
                else
                {
                    int length = mediaItem.condSEI.Length;
                    command.Parameters.Add("@condSEI", SqlDbType.NVarChar, (length + 1) * 2).Value = mediaItem.condSEI;
                }
                
                if (string.IsNullOrEmpty(mediaItem.descriptionRTF))
                {
                    command.Parameters.AddWithValue("@descriptionRTF", "");
                }
                else
                {
                    int length = mediaItem.descriptionRTF.Length;
                    command.Parameters.Add("@descriptionRTF", SqlDbType.NVarChar, (length + 1) * 2).Value = mediaItem.descriptionRTF;
                }
                
                // Additional parameters for extended update
                if (useExtendedUpdate)
                {
                    // These parameters exist only for the extended statement; adding them for the
                    // basic one would pass values that no placeholder uses.
                    command.Parameters.AddWithValue("@canvaId", mediaItem.canvaId ?? "");
                    command.Parameters.AddWithValue("@lastModifiedBy", mediaItem.lastModifiedBy ?? "");
                    command.Parameters.AddWithValue("@param6", mediaItem.Param6 ?? "");
                }
                
                // The affected-row count is not checked, so the method returns true even when no
                // row has the given compteur.
                await command.ExecuteNonQueryAsync();
                
                // Log update if userId provided
                if (userId != 0)
                {
                    // The update entry uses log type 9 and the item's compteur; with userId 0
                    // nothing is logged.
                    var log = new logs
                    {
                        dt = DateTime.Now,
                        idElt = mediaItem.compteur,
                        idUser = userId,
                        type = 9,
                        Param1 = "update: " + mediaItem.name
                    };
                    
                    await _logsRepository.InsertLogAsync(log);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating MediaItem {Id}: {Message}", mediaItem.compteur, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-parents one item by writing a new level, which is the compteur of its new parent.
        /// Returns true only when a row with that compteur exists and was changed.
        /// </summary>
        public async Task<bool> UpdateLevelAsync(int id, int level)
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"UPDATE MediaItems SET MediaItems.[level]=@level WHERE ((MediaItems.[compteur])=@id);";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@level", level);
                command.Parameters.AddWithValue("@id", id);
                
                var result = await command.ExecuteNonQueryAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating level for MediaItem {Id}: {Message}", id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the encoded value of one row; returns false when no row has that compteur or when
        /// the command throws.
        /// </summary>
        public async Task<bool> UpdateEncodedStatusAsync(int id, int encodedLevel)
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"UPDATE MediaItems SET MediaItems.[encoded]=@encodedLevel WHERE ((MediaItems.[compteur])=@id);";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@encodedLevel", encodedLevel);
                command.Parameters.AddWithValue("@id", id);
                
                var result = await command.ExecuteNonQueryAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating encoded status for MediaItem {Id}: {Message}", id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes an item, and its whole subtree when isDirectory is true, inside one transaction.
        /// Either every row is removed or, on the first failure, the transaction is rolled back and
        /// false is returned.
        /// </summary>
        public async Task<bool> DeleteAsync(int id, bool isDirectory, int userId = 0, string name = "")
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // BeginTransactionAsync returns a DbTransaction; it is cast to SqlTransaction
                // because SqlCommand needs that type to join the transaction.
                using var transaction = await connection.BeginTransactionAsync();
                
                try
                {
                    // Recursive delete 
                    await DeleteMediaItemRecursiveAsync(connection, (SqlTransaction)transaction, id, isDirectory, userId, name);
                    
                    // The commit happens only after the full recursion, so a failure in any child
                    // or related table leaves the database as it was before the call.
                    await transaction.CommitAsync();
                    return true;
                }
                catch (Exception ex)
                {
                    // The rollback covers only the SQL commands run on this connection; log
                    // entries written during the recursion go through ILogsRepository.
                    await transaction.RollbackAsync();
                    _logger.LogError(ex, "Transaction failed when deleting MediaItem {Id}: {Message}", id, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting MediaItem {Id}: {Message}", id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Narrows by level and type in SQL, then compares names in memory without regard to case.
        /// Returns the first match in compteur order, so when names differ only by case, the oldest
        /// row wins.
        /// </summary>
        public async Task<MediaItems?> FindByNameAsync(string name, int level, int type)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.level)=@level) AND ((MediaItems.type)=@type)) ORDER BY MediaItems.compteur;";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@level", level);
                command.Parameters.AddWithValue("@type", type);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    // string.Compare with OrdinalIgnoreCase treats "Clip.MP4" and "clip.mp4" as
                    // equal and also handles a null name without throwing.
                    if (string.Compare(mediaItem.name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return mediaItem;
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding MediaItem by name {Name}: {Message}", name, ex.Message);
                return null;
            }
        }

        // Method for finding item ID by name
        public async Task<int> FindIdByNameAsync(string name, int level, int type)
        {
            // Same search as FindByNameAsync, but it returns only the compteur. 0 stands for both
            // "not found" and "query failed", which works because identities generated by SQL
            // Server start above 0 by default.
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.level)=@level) AND ((MediaItems.type)=@type)) ORDER BY MediaItems.compteur;";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@level", level);
                command.Parameters.AddWithValue("@type", type);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    if (string.Compare(mediaItem.name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return mediaItem.compteur;
                    }
                }
                
                // 0 doubles as the "not found" marker, matching GetRootIdByTypeAsync.
                return 0; // Not found
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding MediaItem ID by name {Name}: {Message}", name, ex.Message);
                return 0;
            }
        }

        // Method for finding by title
        public async Task<MediaItems?> FindByTitleAsync(string title, int level, int type)
        {
            // Matches a title within one level and type without regard to case, accepting either
            // the full title or the title without its last extension. A null title throws at
            // LastIndexOf, which is caught and returns null.
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Handle title without extension
                string titleWithoutExtension = "";
                // Only the part after the last dot is dropped: "clip.mp4" gives "clip" and "a.b.c"
                // gives "a.b". A title without a dot, or one like ".mp4" whose dot comes first,
                // leaves the stripped form empty, which disables the second test below.
                var lastDotIndex = title.LastIndexOf('.');
                if (lastDotIndex != -1)
                {
                    titleWithoutExtension = title.Substring(0, lastDotIndex);
                }
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.level)=@level) AND ((MediaItems.type)=@type)) ORDER BY MediaItems.compteur;";

                _logger.LogInformation($"FindByTitleAsync query={sqlCommand} level={level} type={type}");
                
                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@level", level);
                command.Parameters.AddWithValue("@type", type);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    if (mediaItem != null)
                    {
                    _logger.LogInformation($"FindByTitleAsync found {mediaItem.name} id={mediaItem.compteur} mediaItem.title={mediaItem.title} title={title} titleWithoutExtension={titleWithoutExtension}");
                        
                        // First try exact match
                        if (string.Compare(mediaItem.title, title, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The two tests run on each row in turn, so a row matching only the
                            // stripped title is returned if it comes before a row matching the
                            // full title in compteur order.
                            return mediaItem;
                        }
                        
                        // Then try without extension
                        if (!string.IsNullOrEmpty(titleWithoutExtension) && 
                            string.Compare(mediaItem.title, titleWithoutExtension, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return mediaItem;
                        }
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding MediaItem by title {Title}: {Message}", title, ex.Message);
                return null;
            }
        }

        // Method for search results
        public async Task<List<MediaItems>> SearchByTextAsync(string searchText, int type, int level, int subDirOption, string subDirsList, List<int> subDirs, int createDateMode, List<MediaItems>? existingList = null)
        {
            // Adds matching rows to the caller's list when one is given, otherwise to a new list.
            // The WHERE clause is assembled from optional pieces whose placeholders must match the
            // parameters added further down.
            var results = existingList ?? new List<MediaItems>();
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                // Build SQL command with various filters
                string dateClause = "";
                string searchClause = "";
                
                // Handle date filtering
                if (createDateMode != 0)
                {
                    // The range is inclusive at both ends and compares against created, not
                    // lastModified.
                    dateClause = " AND ((MediaItems.created)>=@startDate) AND ((MediaItems.created)<=@endDate)";
                }
                
                // Handle text search
                if (!string.IsNullOrEmpty(searchText))
                {
                    // Use SQL Server Full-Text Search CONTAINS() function
                    searchClause = " AND Contains((name, title, nameForSearch), @searchPattern)";
                }
                
                // Build query based on subDirOption
                string sqlCommand;
                // subDirOption 1 searches the levels listed in subDirsList, 2 searches every
                // dirType 1 row of the type at any level, and any other value searches the single
                // given level.
                switch (subDirOption)
                {
                    case 1: // Search in specific subfolders
                        var subDirIds = new List<int>();
                        // Only parts that parse as integers are kept, so "3, x,7" becomes the list
                        // 3,7. Numeric ids are the only text placed directly into the SQL string.
                        foreach (var part in (subDirsList ?? "").Split(','))
                        {
                            if (int.TryParse(part.Trim(), out int subDirId))
                                subDirIds.Add(subDirId);
                        }
                        string safeSubDirsList = string.Join(",", subDirIds);
                        sqlCommand = $"SELECT * FROM MediaItems WHERE (((MediaItems.level) IN ({safeSubDirsList})) AND ((MediaItems.type)=@type) {searchClause} {dateClause}) ORDER BY MediaItems.name;";
                        break;
                    case 2: // Search in all folders
                        // This query has no level filter, which is why @level is not added when
                        // subDirOption is 2.
                        sqlCommand = $"SELECT * FROM MediaItems WHERE ((MediaItems.dirType=1) AND ((MediaItems.type)=@type) {searchClause} {dateClause}) ORDER BY MediaItems.name;";
                        break;
                    default: // Search in specific level only
                        sqlCommand = $"SELECT * FROM MediaItems WHERE (((MediaItems.level)=@level) AND ((MediaItems.type)=@type) {searchClause} {dateClause}) ORDER BY MediaItems.name;";
                        break;
                }

                using var command = new SqlCommand(sqlCommand, connection);
                
                // Add parameters
                command.Parameters.AddWithValue("@type", type);
                // For subDirOption 1 the @level parameter is still added even though that query
                // has no @level placeholder; SQL Server accepts unused parameters.
                if (subDirOption != 2) // Not "all folders"
                {
                    command.Parameters.AddWithValue("@level", level);
                }
                
                if (!string.IsNullOrEmpty(searchText))
                {
                    // Wrapping the text as "text*" in double quotes makes CONTAINS treat it as a
                    // prefix term: searchText cat matches indexed words such as cat, catalog and
                    // category. CONTAINS requires a full-text index on the listed columns.
                    command.Parameters.AddWithValue("@searchPattern", "\"" + searchText + "*\"");
                }
                
                // Add date range parameters
                if (createDateMode != 0)
                {
                    // A createDateMode outside 1 to 3 leaves both bounds at 1900-01-01, so the
                    // range is that single instant.
                    DateTime startDate = new DateTime(1900, 1, 1);
                    DateTime endDate = new DateTime(1900, 1, 1);
                    
                    switch (createDateMode)
                    {
                        case 1: // Today
                            var now = DateTime.Now;
                            startDate = new DateTime(now.Year, now.Month, now.Day);
                            endDate = startDate.AddDays(1 + 3);
                            break;
                            
                        case 2: // Last days
                            endDate = DateTime.Now;
                            endDate = endDate.AddDays(-3);
                            startDate = new DateTime(endDate.Year, endDate.Month, endDate.Day);
                            endDate = startDate.AddDays(1 + 3);
                            break;
                            
                        case 3: // This week
                            var currentDate = DateTime.Now;
                            // DayOfWeek numbers Sunday 0 through Saturday 6. The next step turns
                            // that into days since Monday: Wednesday (3) gives 2, Monday (1) gives
                            // 0, Sunday (0) gives 6.
                            int todayDayNum = (int)currentDate.DayOfWeek; // 0=Sunday, 1=Monday, etc.
                            
                            // Adjust to Monday as start of week
                            int daysToSubtract = todayDayNum == 0 ? 6 : todayDayNum - 1;
                            // Monday needs no shift; for other days, moving back lands on that
                            // week's Monday before the time is cut to midnight.
                            if (daysToSubtract != 0)
                            {
                                currentDate = currentDate.AddDays(-daysToSubtract);
                            }
                            
                            startDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day);
                            // Starting from Monday midnight, adding 8 days puts the inclusive
                            // upper bound at midnight of the Tuesday after next.
                            endDate = startDate.AddDays(7 + 1); // Monday to Sunday +1
                            break;
                    }
                    
                    command.Parameters.AddWithValue("@startDate", startDate);
                    command.Parameters.AddWithValue("@endDate", endDate);
                    
                    _logger.LogDebug("Date search range: {StartDate} to {EndDate}", 
                        startDate.ToShortDateString(), endDate.ToShortDateString());
                }

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    // Rows keep the ORDER BY name order within this call but follow any rows
                    // already in an existing list.
                    var mediaItem = MapReaderToMediaItem(reader);
                    if (mediaItem != null)
                    {
                        results.Add(mediaItem);
                    }
                }
                
                _logger.LogDebug("Found {Count} results for search text: {Text}", results.Count, searchText);
                return results;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching MediaItems by text {Text}: {Message}", searchText, ex.Message);
                return results;
            }
        }

        /// <summary>
        /// Looks for a file name within one directory, company and type. Unlike FindByNameAsync,
        /// the name comparison uses == and is case-sensitive, and with no ORDER BY the first match
        /// follows the server's row order.
        /// </summary>
        public async Task<MediaItems?> CheckIfMediaExistsAsync(int companyId, int directoryId, string fileName, int type)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId) AND((MediaItems.type)=@type) AND ((MediaItems.level)=@directoryId));";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@companyId", companyId);
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@directoryId", directoryId);

                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    if (mediaItem.name == fileName)
                    {
                        return mediaItem;
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if media exists: {FileName}, {Message}", fileName, ex.Message);
                return null;
            }
        }

        // Gets root ID by type
        public async Task<int> GetRootIdByTypeAsync(int type)
        {
            // Returns the compteur of a level 0 row for the configured company and type, or 0 when
            // there is none or the query fails. Without an ORDER BY, if several such rows exist,
            // whichever the server returns first is used.
            using var connection = new SqlConnection(_connectionStringRead);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"SELECT * FROM MediaItems WHERE (((MediaItems.company_ID)=@companyId) AND((MediaItems.type)=@type) AND ((MediaItems.level)=0));";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@companyId", _companyId);
                command.Parameters.AddWithValue("@type", type);

                using var reader = await command.ExecuteReaderAsync();
                
                // Only the first row is used and the rest of the result is ignored.
                if (await reader.ReadAsync())
                {
                    var mediaItem = MapReaderToMediaItem(reader);
                    return mediaItem.compteur;
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting root MediaItem ID for type {Type}: {Message}", type, ex.Message);
                return 0;
            }
        }

        // Creates a root directory
        public async Task<MediaItems?> CreateRootDirectoryAsync(string directoryName, string displayName, int companyId)
        {
            // Builds a top-level row with level 0 and dirType 2 for the given company rather than
            // the configured one. The row is not logged and has no createdBy, nameForSearch or
            // encoded value.
            var mediaItem = new MediaItems
            {
                level = 0,  // Root level
                type = 1,   // Media type
                dirType = 2, // Root directory
                company_ID = companyId,
                name = directoryName,
                title = displayName,
                lastModified = DateTime.Now,
                duration = 0
            };

            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Uses the same INSERT plus SCOPE_IDENTITY() batch as CreateAsync, so the returned
                // object carries the new compteur.
                const string sqlCommand = @"
                INSERT INTO MediaItems(
                    [type],[level],[name],[dirType],[title],[subtype],
                    [sizex],[sizey],[lastModified],[created],[company_ID],[Duration]
                ) VALUES (
                    @type,@level,@name,@dirType,@title,@subtype,
                    @sizex,@sizey,@lastModified,@created,@companyId,@duration
                );
                SELECT SCOPE_IDENTITY();";

                using var command = new SqlCommand(sqlCommand, connection);
                
                command.Parameters.AddWithValue("@type", mediaItem.type);
                command.Parameters.AddWithValue("@level", mediaItem.level);
                command.Parameters.AddWithValue("@name", mediaItem.name);
                command.Parameters.AddWithValue("@dirType", mediaItem.dirType);
                command.Parameters.AddWithValue("@title", mediaItem.title);
                command.Parameters.AddWithValue("@subtype", mediaItem.subtype ?? "");
                command.Parameters.AddWithValue("@sizex", mediaItem.sizex);
                command.Parameters.AddWithValue("@sizey", mediaItem.sizey);
                command.Parameters.AddWithValue("@lastModified", mediaItem.lastModified);
                // created is given the same value as lastModified, so both columns hold one
                // timestamp.
                command.Parameters.AddWithValue("@created", mediaItem.lastModified);
                command.Parameters.AddWithValue("@companyId", mediaItem.company_ID);
                command.Parameters.AddWithValue("@duration", mediaItem.duration);
                
                // Convert.ToInt32 turns the decimal that SCOPE_IDENTITY() returns into the int
                // key.
                mediaItem.compteur = Convert.ToInt32(await command.ExecuteScalarAsync());
                
                return mediaItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating root directory {Name}: {Message}", directoryName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the Duration of one row; returns true only when a row with that compteur was
        /// changed.
        /// </summary>
        public async Task<bool> UpdateDurationAsync(int id, int duration)
        {
            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                const string sqlCommand = @"UPDATE MediaItems SET MediaItems.[Duration]=@duration WHERE ((MediaItems.[compteur])=@id);";

                using var command = new SqlCommand(sqlCommand, connection);
                command.Parameters.AddWithValue("@duration", duration);
                command.Parameters.AddWithValue("@id", id);
                
                var result = await command.ExecuteNonQueryAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating duration for MediaItem {Id}: {Message}", id, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stamps every listed item with one shared timestamp, one UPDATE per item on a single
        /// connection. Null or empty input returns false without opening a connection.
        /// </summary>
        public async Task<bool> UpdateLastModifiedDateAsync(List<MediaItems> mediaItems)
        {
            if (mediaItems == null || mediaItems.Count == 0)
            {
                _logger.LogDebug("UpdateLastModifiedDateAsync: No items to update");
                return false;
            }

            using var connection = new SqlConnection(_connectionString);
            
            try
            {
                await connection.OpenAsync();
                
                // Update last modified date for all items
                var now = DateTime.Now;
                // The updates are not wrapped in a transaction; if one throws, the items before it
                // keep the new date and the method returns false.
                foreach (var item in mediaItems)
                {
                    const string sqlCommand = @"UPDATE MediaItems SET [lastModified]=@lastModified WHERE ((MediaItems.[compteur])=@id);";
                    
                    using var command = new SqlCommand(sqlCommand, connection);
                    // now is read once before the loop, so all items receive exactly the same
                    // lastModified.
                    command.Parameters.AddWithValue("@lastModified", now);
                    command.Parameters.AddWithValue("@id", item.compteur);
                    await command.ExecuteNonQueryAsync();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating last modified date for {Count} MediaItems: {Message}", mediaItems.Count, ex.Message);
                return false;
            }
        }

        // Helper method to map SQL data reader to MediaItems object
        private MediaItems MapReaderToMediaItem(SqlDataReader reader)
        {
            // Columns are read by position, not by name, so every SELECT * and every stored
            // procedure whose rows pass through here must return the MediaItems columns in this
            // exact order. Columns 0 to 11 and 13 to 26 are read and column 12 is skipped. A
            // result with fewer columns, or with another type at a position read as int, string or
            // DateTime, throws, and that exception is caught by the calling method.
            MediaItems mediaItem = new MediaItems();
            
            // Basic properties
            if (!reader.IsDBNull(0)) mediaItem.compteur = reader.GetInt32(0);
            if (!reader.IsDBNull(1)) mediaItem.type = reader.GetInt32(1);
            if (!reader.IsDBNull(2)) mediaItem.level = reader.GetInt32(2);
            if (!reader.IsDBNull(3)) mediaItem.name = reader.GetString(3);
            if (!reader.IsDBNull(4)) mediaItem.dirType = reader.GetInt32(4);
            if (!reader.IsDBNull(5)) mediaItem.title = reader.GetString(5);
            if (!reader.IsDBNull(6)) mediaItem.description = reader.GetString(6);
            if (!reader.IsDBNull(7)) mediaItem.subtype = reader.GetString(7);
            if (!reader.IsDBNull(8)) mediaItem.sizex = reader.GetInt32(8);
            if (!reader.IsDBNull(9)) mediaItem.sizey = reader.GetInt32(9);
            if (!reader.IsDBNull(10)) mediaItem.lastModified = reader.GetDateTime(10);
            if (!reader.IsDBNull(11)) mediaItem.company_ID = reader.GetInt32(11);
            
            // Column 12 is skipped
            
            // Duration
            if (!reader.IsDBNull(13)) mediaItem.duration = reader.GetInt32(13);
            
            // Metadata fields
            if (!reader.IsDBNull(14)) mediaItem.paramSEI = reader.GetString(14);
            if (!reader.IsDBNull(15)) mediaItem.condSEI = reader.GetString(15);
            if (!reader.IsDBNull(16)) mediaItem.descriptionRTF = reader.GetString(16);
            if (!reader.IsDBNull(17)) mediaItem._typeIDRens = reader.GetInt32(17);
            if (!reader.IsDBNull(18)) mediaItem.realName = reader.GetString(18);
            if (!reader.IsDBNull(19)) mediaItem.created = reader.GetDateTime(19);
            if (!reader.IsDBNull(20)) mediaItem.encoded = reader.GetInt32(20);
            if (!reader.IsDBNull(21)) mediaItem.masterLevel = reader.GetInt32(21);
            if (!reader.IsDBNull(22)) mediaItem.Param6 = reader.GetString(22);

            if (!reader.IsDBNull(23)) mediaItem.canvaId = reader.GetString(23);
            if (!reader.IsDBNull(24)) mediaItem.createdBy = reader.GetString(24);
            if (!reader.IsDBNull(25)) mediaItem.lastModifiedBy = reader.GetString(25);
            if (!reader.IsDBNull(26)) mediaItem.nameForSearch = reader.GetString(26);
            
            // Objects built here always start with change set to false, whatever the row holds.
            mediaItem.change = false;

            return mediaItem;
        }

        // Recursive method for deleting media items and all children
        private async Task DeleteMediaItemRecursiveAsync(SqlConnection connection, SqlTransaction transaction, int id, bool isDirectory, int userId, string name)
        {
            // Purge items if it's a directory - first query to get all child items
            if (isDirectory)
            {
                // Children are found by level equal to this item's compteur, which is how the tree
                // is linked.
                const string childSqlCommand = @"SELECT * FROM MediaItems WHERE ((MediaItems.level)=@id);";
                
                using var childCommand = new SqlCommand(childSqlCommand, connection, transaction);
                childCommand.Parameters.AddWithValue("@id", id);
                
                List<int> childIds = new List<int>();
                
                // Child ids are collected and the reader is closed before any recursion, because
                // the nested commands run on the same connection and cannot start while this
                // reader is still open.
                using (var childReader = await childCommand.ExecuteReaderAsync())
                {
                    while (await childReader.ReadAsync())
                    {
                        // Add child ID to delete list
                        if (!childReader.IsDBNull(0))
                            childIds.Add(childReader.GetInt32(0));
                    }
                }
                
                // Recursively delete all children
                foreach (var childId in childIds)
                {
                    // Every child is treated as a directory, so each one is also searched for its
                    // own children. Children get userId 0, which means only the item the caller
                    // asked for is logged.
                    await DeleteMediaItemRecursiveAsync(connection, transaction, childId, true, 0, "");
                }
            }

            // Delete related tables first 
            string[] relatedTableCommands = new[]
            {
                "DELETE FROM EmergencyTimes WHERE (((EmergencyTimes.databaseID)=@id));",
                "DELETE FROM RensDate WHERE (((RensDate.numId)=@id));",
                "DELETE FROM RensNum WHERE (((RensNum.numId)=@id));",
                "DELETE FROM RensString WHERE (((RensString.numId)=@id));",
                "DELETE FROM RensMemo WHERE (((RensMemo.numId)=@id));",
                "DELETE FROM ScheduleElementItems WHERE ((ScheduleElementItems.MediaItemID)=@id);",
                "DELETE FROM databaseValidation WHERE ((databaseValidation.databaseId)=@id);",
                "DELETE FROM masterDBKeywords WHERE ((masterDBKeywords.databaseID)=@id);",
                "DELETE FROM MediasDatabases WHERE ((MediasDatabases.databaseId)=@id);"
            };
            
            // Rows in these tables that point at this id are removed before the MediaItems row
            // itself, so nothing is left referring to an item that no longer exists. Each
            // statement runs even when it matches no rows.
            foreach (var relatedTableCommand in relatedTableCommands)
            {
                using var childCommand = new SqlCommand(relatedTableCommand, connection, transaction);
                childCommand.Parameters.AddWithValue("@id", id);
                await childCommand.ExecuteNonQueryAsync();
            }
            
            // Delete the main item
            const string deleteSqlCommand = @"DELETE FROM MediaItems WHERE (((MediaItems.compteur)=@id));";
            
            // The item itself is deleted last, after its children and related rows, within the
            // same transaction.
            using var deleteCommand = new SqlCommand(deleteSqlCommand, connection, transaction);
            deleteCommand.Parameters.AddWithValue("@id", id);
            await deleteCommand.ExecuteNonQueryAsync();
            
            // Log the deletion
            if (userId != 0)
            {
                // The deletion entry uses log type 11 and stores the name the caller supplied.
                // idElt is 0 because the item no longer exists.
                var log = new logs
                {
                    dt = DateTime.Now,
                    idElt = 0,
                    idUser = userId,
                    type = 11,
                    Param1 = name
                };
                
                await _logsRepository.InsertLogAsync(log);
            }
        }

        // Helper method to generate NameForSearch value
        private string GetNameForSearch(string? name, string? title)
        {
            // Produces a search-friendly form of the name. A null or empty name gives "" even when
            // a title exists.
            if (string.IsNullOrEmpty(name))
                return "";
                
            string nameForSearch;
            
            // A name starting with "ID", in any case, uses the title instead when one is present.
            // Name "ID123.mp4" with title "My_Clip.v2" gives "My Clip v2". The check is on the
            // first two letters only, so a name like "idea.png" also switches to the title.
            if (!string.IsNullOrEmpty(title) && name.StartsWith("ID", StringComparison.OrdinalIgnoreCase))
            {
                nameForSearch = title.Replace('_', ' ');
            }
            else
            {
                nameForSearch = name.Replace('_', ' ');
            }
            
            // Dots become spaces and the ends are trimmed, so "my_video.mp4" becomes "my video
            // mp4".
            return nameForSearch.Replace('.', ' ').Trim();
        }

        // Helper method to validate string length against database constraints
        private string ValidateLength(string? name, int len)
        {
            // Null or empty input returns "". A len of 5 or less also returns "" for any text,
            // because the check below then fails.
            if (string.IsNullOrEmpty(name))
                return "";
                
            string result = "";
            // With len 255, text of up to 250 characters is returned unchanged; longer text keeps
            // its first 250 characters and gets "..." appended, 253 characters in total.
            if (name != null && name != "" && len > 5)
            {
                int length = name.Length;
                if (length > (len - 5))
                {
                    result = name.Substring(0, len - 5) + "...";
                }
                else
                {
                    result = name;
                }
            }
            return result;
        }

        /// <summary>
        /// Calls the GetMediaFullPath stored procedure and returns its single scalar result as
        /// text. Both "no result" and "error" give an empty string.
        /// </summary>
        public async Task<string> GetMediaFullPathSQLAsync(int mediaCompteur)
        {
            string fullPath = string.Empty;
            
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                
                using var command = new SqlCommand("GetMediaFullPath", connection)
                {
                    CommandType = System.Data.CommandType.StoredProcedure
                };
                
                command.Parameters.Add("@mediaCompteur", System.Data.SqlDbType.Int).Value = mediaCompteur;
                
                var result = await command.ExecuteScalarAsync();
                
                // ExecuteScalarAsync gives null when the procedure returns no row and DBNull when
                // the value is NULL; both cases keep the empty default.
                if (result != null && result != DBNull.Value)
                {
                    fullPath = result.ToString();
                }
                
                return fullPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetMediaFullPath error for mediaID {MediaID}: {Message}", mediaCompteur, ex.Message);
                return fullPath;
            }
        }

        /// <summary>
        /// Resolves a full path to a compteur through the GetMediaIdFromPath stored procedure. The
        /// result is -1 when nothing is found or the call fails, unlike FindIdByNameAsync, which
        /// uses 0.
        /// </summary>
        public async Task<int> GetIDFromNameSQLAsync(string fullPath, int type = 1)
        {
            int mediaId = -1;
            
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                
               
                using var command = new SqlCommand("GetMediaIdFromPath", connection)
                {
                    CommandType = System.Data.CommandType.StoredProcedure
                };
                
                // A Size of -1 sends the parameter as nvarchar(max), so long paths are not cut
                // short.
                command.Parameters.Add("@fullPath", System.Data.SqlDbType.NVarChar, -1).Value = fullPath;
                command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = type;
                
                var result = await command.ExecuteScalarAsync();
                
                if (result != null && result != DBNull.Value)
                {
                    mediaId = Convert.ToInt32(result);
                }
                
                return mediaId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetIDFromName error for path {FullPath}: {Message}", fullPath, ex.Message);
                return mediaId;
            }
        }

        /// <summary>
        /// Runs the GetMediaItemsHierarchy stored procedure and maps each returned row, adding a
        /// root taken from an optional fullPath column. On an exception, the items read so far are
        /// returned.
        /// </summary>
        public async Task<List<MediaItems>> GetMediaItemsHierarchyAsync(int companyId, int startingItemId, int maxDepth = 100)
        {
            var mediaItems = new List<MediaItems>();
            
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                
                using var command = new SqlCommand("GetMediaItemsHierarchy", connection)
                {
                    CommandType = System.Data.CommandType.StoredProcedure
                };
                
                command.Parameters.AddWithValue("@companyId", companyId);
                command.Parameters.AddWithValue("@startingItemId", startingItemId);
                command.Parameters.AddWithValue("@maxDepth", maxDepth);
                
                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    // The procedure's rows go through the same position-based mapper, so its first
                    // 27 columns must follow the MediaItems layout.
                    var mediaItem = MapReaderToMediaItem(reader);
                    
                    try 
                    {
                        // GetOrdinal throws IndexOutOfRangeException when the result has no
                        // fullPath column; that case is caught right below, and the item is kept
                        // without a root.
                        var fullPathOrdinal = reader.GetOrdinal("fullPath");
                        if (!reader.IsDBNull(fullPathOrdinal))
                        {
                            var fullPath = reader.GetString(fullPathOrdinal);
                            // Root is the first part of fullPath, before '/'
                            if (!string.IsNullOrEmpty(fullPath))
                            {
                                var firstSlash = fullPath.IndexOf('/');
                                // The root is the text before the first slash: "Videos/Sub/clip"
                                // gives "Videos". A path with no slash, or one starting with a
                                // slash such as "/x", is used whole.
                                mediaItem.root = firstSlash > 0 ? fullPath.Substring(0, firstSlash) : fullPath;
                            }
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // fullPath column not returned
                    }
                    
                    mediaItems.Add(mediaItem);
                }
                
                _logger.LogInformation($"GetMediaItemsHierarchy returned {mediaItems.Count} items for startingItemId={startingItemId}, maxDepth={maxDepth}");
                return mediaItems;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing GetMediaItemsHierarchy for startingItemId {StartingItemId}: {Message}", startingItemId, ex.Message);
                return mediaItems;
            }
        }


    }
}
