/*
 * Exposes table-like databases through schema, listing, creation and record operations, each
 * stored as an XML file under the configured media directory's misc/Databases folder. Each public
 * operation resolves a media item id to a relative path and checks the user's read or write right
 * in VerifyAccessAsync. It then loads the file with LoadXmlFile and works on the in-memory myXML
 * object; any change is saved back as a whole file. Data is stored by column: every myField
 * carries its own records list, and row i of the table is the i-th record of every field, so those
 * lists must stay the same length. Rows are identified by the integer values of the first field,
 * var1 holds the id counter as a string, and a field named "tvtorder" holds the display order.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations;

public class TvtDatabaseService : ITvtDatabaseService
{
    private readonly ILogger<TvtDatabaseService> _logger;
    /// <summary>
    /// Supplies MediasDir, the root under which every database file path is built, and CompanyId,
    /// which is stamped on each media item this class creates.
    /// </summary>
    private readonly ITVToolsConfiguration _configuration;
    /// <summary>
    /// Turns media ids into relative paths, decides read and write access, and lists the medias a
    /// user may see. A null access result from it is treated as a denial throughout.
    /// </summary>
    private readonly IMediaService _mediaService;
    /// <summary>
    /// Creates, finds and updates media item rows. CreateDatabaseAsync and CreatePlaylistAsync use
    /// it to register new items before any file is written.
    /// </summary>
    private readonly IMediaItemRepository _mediaItemRepository;

    /// <summary>
    /// Labels for the numeric field type codes, which each myField stores as a string. The array
    /// index is the code, so "4" is labelled "Date" and "7" is labelled "RSS". MapFieldDefinitions
    /// labels any code outside 0 to 17, or one that does not parse, as "Unknown". The validation
    /// and conversion helpers act only on codes 1 to 4.
    /// </summary>
    private static readonly string[] FieldTypeNames = new[]
    {
        "String", "Integer", "Decimal", "Boolean", "Date",
        "Media", "RTF", "RSS", "List", "Table1", "Table2", "Table3",
        "Switch", "Device", "ScheduleLevel", "Playlist", "Color", "User"
    };

    #region Helper Classes

    /// <summary>
    /// Internal outcome of VerifyAccessAsync. FilePath and DatabaseName are filled only when
    /// HasAccess is true, and ErrorMessage only when it is false. Callers rely on this when they
    /// dereference FilePath with the null-forgiving operator right after the HasAccess check.
    /// </summary>
    private class DatabaseAccessResult
    {
        public bool HasAccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? FilePath { get; set; }
        public string? DatabaseName { get; set; }
    }

    #endregion

    /// <summary>
    /// Every dependency is required. A null argument throws at construction, so the methods below
    /// never test the injected fields for null.
    /// </summary>
    public TvtDatabaseService(
        ILogger<TvtDatabaseService> logger,
        ITVToolsConfiguration configuration,
        IMediaService mediaService,
        IMediaItemRepository mediaItemRepository)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
        _mediaItemRepository = mediaItemRepository ?? throw new ArgumentNullException(nameof(mediaItemRepository));
    }

    #region Schema Operations

    /// <summary>
    /// Requires read access only. It returns the metadata block and one definition per field in
    /// file order, and includeAllMetadata adds the extended metadata section. A denial, an
    /// unreadable file or any exception each produce Success false with a message instead of
    /// throwing.
    /// </summary>
    public async Task<TvtDatabaseSchemaResult> GetSchemaAsync(TVTUser? user, int databaseId, bool includeAllMetadata = false)
    {
        _logger.LogInformation("[TvtDatabase] GetSchemaAsync called - DatabaseId: {DatabaseId}, User: {UserId}, IncludeAllMetadata: {IncludeAll}",
            databaseId, user?.Compteur, includeAllMetadata);

        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: false);
            if (!accessResult.HasAccess)
            {
                _logger.LogWarning("[TvtDatabase] GetSchemaAsync - Access denied: {ErrorMessage}", accessResult.ErrorMessage);
                return new TvtDatabaseSchemaResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            _logger.LogInformation("[TvtDatabase] GetSchemaAsync - Loading XML from: {FilePath}", accessResult.FilePath);
            // FilePath cannot be null here because VerifyAccessAsync always sets it when it grants
            // access. A null xmlData means the file is missing or failed to parse; LoadXmlFile has
            // already logged which.
            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null)
            {
                _logger.LogWarning("[TvtDatabase] GetSchemaAsync - Failed to load XML file");
                return new TvtDatabaseSchemaResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot load database file: {accessResult.FilePath}"
                };
            }

            _logger.LogInformation("[TvtDatabase] GetSchemaAsync - Success, {FieldCount} fields loaded", xmlData.fields?.Count ?? 0);

            // Id echoes the requested media id. Name is the file name without its extension, taken
            // from the relative path in VerifyAccessAsync.
            return new TvtDatabaseSchemaResult
            {
                Success = true,
                Id = databaseId,
                Name = accessResult.DatabaseName,
                Metadata = MapMetadata(xmlData, includeAllMetadata),
                Fields = MapFieldDefinitions(xmlData)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TvtDatabase] Error getting schema for database {DatabaseId}", databaseId);
            return new TvtDatabaseSchemaResult
            {
                Success = false,
                ErrorMessage = $"Error loading database schema: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Requires write access. Metadata properties are applied one by one and only when supplied. A
    /// non-empty fields list replaces the whole field set: fields left out are deleted with their
    /// values, names that match an existing field keep its records, and new names get rows filled
    /// with their default. A null or empty list leaves the fields alone, but any metadata changes
    /// are still saved.
    /// </summary>
    public async Task<TvtDatabaseOperationResult> UpdateSchemaAsync(TVTUser? user, int databaseId, TvtDatabaseMetadataInput? metadata, List<TvtFieldDefinitionInput>? fields)
    {
        _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync START - DatabaseId: {DatabaseId}, User: {UserId}", databaseId, user?.Compteur);
        _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - Input fields count: {Count}", fields?.Count ?? 0);

        // Log each input field
        if (fields != null)
        {
            // This loop only logs the incoming definitions by position; nothing is changed here.
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - Input field[{Index}]: Name={Name}, Type={Type}, ColumnTitle={ColumnTitle}, ColumnWidth={Width}",
                    i, f.Name, f.Type, f.ColumnTitle, f.ColumnWidth);
            }
        }

        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                _logger.LogWarning("[TvtDatabase] UpdateSchemaAsync - Access denied: {Error}", accessResult.ErrorMessage);
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - Loading XML from: {FilePath}", accessResult.FilePath);
            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null)
            {
                _logger.LogError("[TvtDatabase] UpdateSchemaAsync - Failed to load XML file");
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot load database file: {accessResult.FilePath}"
                };
            }

            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - BEFORE: XML has {Count} fields", xmlData.fields?.Count ?? 0);
            if (xmlData.fields != null)
            {
                for (int i = 0; i < xmlData.fields.Count; i++)
                {
                    _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - BEFORE field[{Index}]: Name={Name}, Type={Type}",
                        i, xmlData.fields[i].name, xmlData.fields[i].type);
                }
            }

            // Get record count before updating (needed to rebuild fields)
            int recordCount = xmlData.fields.Count > 0 && xmlData.fields[0].records != null
                ? xmlData.fields[0].records.Count
                : 0;
            // recordCount is read from the first field before any replacement happens, and it is
            // the row count every newly added field is padded to. For example, with 4 existing
            // rows, a new field whose default is "x" receives four records of "x".
            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - Current record count: {Count}", recordCount);

            // Update metadata
            if (metadata != null)
            {
                // An empty or null Title leaves the stored title unchanged. Param1 to Param3 are
                // instead tested against null only, so an empty string does overwrite them.
                if (!string.IsNullOrEmpty(metadata.Title))
                    xmlData.title = metadata.Title;
                if (metadata.TypeBdd.HasValue)
                    xmlData.typeBDD = metadata.TypeBdd.Value;
                if (metadata.TypeVue.HasValue)
                    xmlData.typeVue = metadata.TypeVue.Value;
                if (metadata.RowHeight.HasValue)
                    xmlData.rowHeight = metadata.RowHeight.Value;
                if (metadata.MaxWidth.HasValue)
                    xmlData.maxWidth = metadata.MaxWidth.Value;
                // Var2 to Var5 are stored as strings in the XML, so numeric input is written with
                // ToString, and 12 becomes "12". MapMetadata parses them back to integers and
                // reads 0 when a value does not parse.
                if (metadata.Var2.HasValue)
                    xmlData.var2 = metadata.Var2.Value.ToString();
                if (metadata.Var3.HasValue)
                    xmlData.var3 = metadata.Var3.Value.ToString();
                if (metadata.Var4.HasValue)
                    xmlData.var4 = metadata.Var4.Value.ToString();
                if (metadata.Var5.HasValue)
                    xmlData.var5 = metadata.Var5.Value.ToString();
                // The API name OptionsFlag maps onto the XML property flag1; the other flags and
                // params keep matching names.
                if (metadata.OptionsFlag.HasValue)
                    xmlData.flag1 = metadata.OptionsFlag.Value;
                if (metadata.Flag2.HasValue)
                    xmlData.flag2 = metadata.Flag2.Value;
                if (metadata.Param1 != null)
                    xmlData.param1 = metadata.Param1;
                if (metadata.Param2 != null)
                    xmlData.param2 = metadata.Param2;
                if (metadata.Param3 != null)
                    xmlData.param3 = metadata.Param3;
                if (metadata.SpecialType.HasValue)
                    xmlData.specialType = metadata.SpecialType.Value;
            }

            // Only a non-empty list triggers replacement, which protects an existing schema from
            // being wiped by an empty request.
            if (fields != null && fields.Count > 0)
            {
                // Save existing records for each field (preserve data)
                var existingRecords = new Dictionary<string, List<myRecord>>();
                // Records are copied out by field name before the list is cleared, because the
                // clear removes the only references to them. Fields with no records are not
                // captured, so a field of the same name in the input goes through the new-field
                // branch and receives recordCount default rows.
                foreach (var existingField in xmlData.fields)
                {
                    if (existingField.records != null && existingField.records.Count > 0)
                    {
                        existingRecords[existingField.name] = existingField.records.ToList();
                    }
                }

                // REPLACE xmlData.fields with the provided fields (this allows delete!)
                xmlData.fields.Clear();

                // Each input becomes a fresh myField. A missing column title falls back to the
                // field name, null numeric options become 0 and null string options become "".
                // Fields are added in input order, and that order becomes the column order other
                // methods rely on, with index 0 read as the row id.
                foreach (var fieldInput in fields)
                {
                    var newField = new myField
                    {
                        name = fieldInput.Name,
                        type = fieldInput.Type.ToString(),
                        columnTitle = fieldInput.ColumnTitle ?? fieldInput.Name,
                        columnWidth = fieldInput.ColumnWidth,
                        defaultValue = fieldInput.DefaultValue ?? "",
                        notVisibleTVT = fieldInput.NotVisibleTvt,
                        notVisibleWEB = fieldInput.NotVisibleWeb,
                        notEditWEB = fieldInput.NotEditWeb,
                        hideColumnWEB = fieldInput.HideColumnWeb,
                        heritage = fieldInput.Heritage,
                        obligatoire = fieldInput.Obligatoire,
                        numList = fieldInput.NumList ?? 0,
                        tableID = fieldInput.TableId ?? 0,
                        tableName = fieldInput.TableName ?? "",
                        tableField = fieldInput.TableField ?? ""
                    };

                    // Restore records: use existing data if available, otherwise create empty records
                    if (existingRecords.ContainsKey(fieldInput.Name))
                    {
                        // Matching uses the dictionary's default comparer, so it is exact and
                        // case-sensitive. A field renamed from "Price" to "Cost" is treated as new
                        // and starts with default values, while its old records are dropped with
                        // the old field.
                        newField.records = existingRecords[fieldInput.Name];
                    }
                    else
                    {
                        // New field: create empty records for all existing rows
                        newField.records = new List<myRecord>();
                        // Padding every new field to the current row count keeps all records lists
                        // the same length, which the row-by-index reads in MapSingleRecord and the
                        // record operations depend on.
                        for (int i = 0; i < recordCount; i++)
                        {
                            newField.records.Add(new myRecord { val = fieldInput.DefaultValue ?? "" });
                        }
                    }

                    xmlData.fields.Add(newField);
                }

                _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - AFTER: XML has {Count} fields", xmlData.fields?.Count ?? 0);
                for (int i = 0; i < xmlData.fields.Count; i++)
                {
                    _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - AFTER field[{Index}]: Name={Name}, Type={Type}, RecordCount={RecCount}",
                        i, xmlData.fields[i].name, xmlData.fields[i].type, xmlData.fields[i].records?.Count ?? 0);
                }
            }
            else
            {
                _logger.LogWarning("[TvtDatabase] UpdateSchemaAsync - No fields provided or empty fields list, schema not modified");
            }

            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - Saving XML to: {FilePath}", accessResult.FilePath);
            // The synchronous save runs on the thread pool. Awaiting it means a save exception
            // still reaches the catch block below and is reported as a failure.
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, false, false));
            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - XML saved successfully");

            // Verify save by re-reading
            var verifyData = LoadXmlFile(accessResult.FilePath!);
            // The re-read after saving only feeds the log. The returned result does not depend on
            // it, and a failed re-read is simply skipped.
            if (verifyData != null)
            {
                _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - VERIFY after save: {Count} fields", verifyData.fields?.Count ?? 0);
                for (int i = 0; i < verifyData.fields.Count; i++)
                {
                    _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync - VERIFY field[{Index}]: Name={Name}, Type={Type}",
                        i, verifyData.fields[i].name, verifyData.fields[i].type);
                }
            }

            _logger.LogInformation("[TvtDatabase] UpdateSchemaAsync SUCCESS - DatabaseId: {DatabaseId}", databaseId);
            // A successful schema update always reports one affected item, whatever the number of
            // fields changed.
            return new TvtDatabaseOperationResult
            {
                Success = true,
                AffectedCount = 1
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TvtDatabase] UpdateSchemaAsync ERROR for database {DatabaseId}: {Message}", databaseId, ex.Message);
            return new TvtDatabaseOperationResult
            {
                Success = false,
                ErrorMessage = $"Error updating database schema: {ex.Message}"
            };
        }
    }

    #endregion

    #region Database List Operations

    /// <summary>
    /// Gets a list of database MediaItems assigned to the user (listof2 filtering system).
    /// Uses database type (5) filtering.
    /// </summary>
    /// <param name="user">User requesting the list (determines which assignments to check in listof2)</param>
    /// <param name="parentId">Parent folder ID to filter by (null/0 = root, >0 = specific folder)</param>
    /// <returns>List of database summaries</returns>
    public async Task<List<TvtDatabaseSummaryResult>> GetDatabaseListAsync(TVTUser? user, int? parentId = null)
    {
        try
        {
            // Get medias of type 5 (database) filtered by listof2
            // getMediasFromUserId already handles all access control (listof2:list:database and listof2:database:new categories)
            var medias = await _mediaService.getMediasFromUserId(
                user,
                parentId ?? 0,
                5, // Database type
                1,
                0
            );

            // One summary is built per media returned by getMediasFromUserId, in that order. The
            // user and folder filtering is entirely the media service's responsibility; a null
            // parentId is passed on as 0.
            var result = new List<TvtDatabaseSummaryResult>();

            foreach (var media in medias)
            {
                // Permission check was already done in getMediasFromUserId above
                var summary = new TvtDatabaseSummaryResult
                {
                    Id = media.id,
                    Name = media.text,
                    Path = media.root
                };

                // Try to get additional info from the XML file
                try
                {
                    // Title, field count and row count come from reading each database file in
                    // full. Resolving the path, a missing file or a parse failure leaves these
                    // properties at their defaults, and the inner catch keeps such an entry in the
                    // list with only Id, Name and Path set.
                    var fullPath = await _mediaService.GetMediaFullPathAsync(media.id);
                    if (!string.IsNullOrEmpty(fullPath))
                    {
                        // The path is built the same way as in VerifyAccessAsync: backslashes in
                        // the stored relative path become the platform separator. For example,
                        // "Team\stock.xml" becomes MediasDir/misc/Databases/Team/stock.xml on a
                        // system whose separator is '/'.
                        var xmlPath = Path.Combine(_configuration.MediasDir, "misc", "Databases", fullPath.Replace('\\', Path.DirectorySeparatorChar));
                        if (System.IO.File.Exists(xmlPath))
                        {
                            var xmlData = LoadXmlFile(xmlPath);
                            if (xmlData != null)
                            {
                                summary.Title = xmlData.title;
                                summary.FieldCount = xmlData.fields.Count;
                                summary.RecordCount = xmlData.fields.Count > 0 && xmlData.fields[0].records != null
                                    ? xmlData.fields[0].records.Count
                                    : 0;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore errors when loading extra info
                }

                result.Add(summary);
            }

            return result;
        }
        catch (Exception ex)
        {
            // A failure of the listing itself returns an empty list, the same result as a user
            // with no databases; only the log shows the difference.
            _logger.LogError(ex, "Error getting database list");
            return new List<TvtDatabaseSummaryResult>();
        }
    }

    #endregion

    #region Database Creation

    /// <summary>
    /// Creates a new database MediaItem (type=5) and XML file on disk.
    /// </summary>
    public async Task<TvtDatabaseCreateResult> CreateDatabaseAsync(TVTUser? user, int parentId, string name, string? title = null)
    {
        // Steps run in a fixed order: check the name, check write access on the parent folder,
        // choose the file name, create the media row, then resolve the new row's path and write
        // the XML. The row must exist first because its compteur determines the file's location
        // and is stored in var4.
        _logger.LogInformation("[TvtDatabase] CreateDatabaseAsync - ParentId: {ParentId}, Name: {Name}, Title: {Title}, User: {UserId}",
            parentId, name, title, user?.Compteur);

        try
        {
            // 0. Validate input
            if (string.IsNullOrWhiteSpace(name))
            {
                return new TvtDatabaseCreateResult
                {
                    Success = false,
                    ErrorMessage = "Name is required"
                };
            }

            // Trim whitespace
            name = name.Trim();

            // 1. Verify write access to parent folder
            var parentPath = await _mediaService.GetMediaFullPathAsync(parentId);
            // An empty path means the parent id does not resolve to any media, so no access check
            // or creation is attempted.
            if (string.IsNullOrEmpty(parentPath))
            {
                return new TvtDatabaseCreateResult
                {
                    Success = false,
                    ErrorMessage = $"Parent folder {parentId} not found"
                };
            }

            // Write access is checked on the parent folder's path with media type 5 and write
            // mode. As in VerifyAccessAsync, a null result means denied.
            var accessResult = await _mediaService.verifyIfUserCanAccessMedia(user, parentPath, 5, true, null);
            if (accessResult == null)
            {
                return new TvtDatabaseCreateResult
                {
                    Success = false,
                    ErrorMessage = "Write access denied to parent folder"
                };
            }

            // 2. Sanitize name for filesystem (based on original name)
            var filename = name;
            var displayTitle = title ?? name;

            // Check if name contains invalid characters BEFORE sanitizing
            var hasInvalidChars = !IsValidFileName(name);

            // IsValidFileName lowercases before matching, so "Q3 Sales" passes and is kept as "Q3
            // Sales.xml". "Q3 sales!" fails on the "!", so the file is named "DB_" plus the local
            // time as yyyyMMddHHmmss, and the title becomes the raw name. In this case the raw
            // name replaces any title that was passed. A valid name gets ".xml" appended unless it
            // already ends with it in any case, so "sales" becomes "sales.xml" and "sales.XML"
            // stays as it is.
            if (hasInvalidChars)
            {
                // Name contains invalid characters - use it as title, generate safe filename
                displayTitle = name;
                // Generate a timestamp-based filename
                filename = $"DB_{DateTime.Now:yyyyMMddHHmmss}";
                _logger.LogInformation("[TvtDatabase] Name sanitized: {OriginalName} -> {SanitizedName}, Title: {Title}",
                    name, filename, displayTitle);
            }

            // Ensure filename has extension
            var filenameToSave = filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                ? filename
                : filename + ".xml";

            // 3. Create MediaItem directly in DB
            var mediaItem = new MediaItems
            {
                level = parentId,
                type = 5,           // Database type
                dirType = 0,         // File (not folder)
                name = filenameToSave,
                realName = filenameToSave,
                title = displayTitle,  // Use display title from request or original name
                company_ID = _configuration.CompanyId,
                lastModified = DateTime.Now,
                encoded = 0,
                duration = 0
            };

            // The creator is identified by the user's email, or by an empty string when there is
            // no user. A null return stops the process before any file is written.
            var createdItem = await _mediaItemRepository.CreateAsync(mediaItem, user?.email ?? "");
            if (createdItem == null)
            {
                return new TvtDatabaseCreateResult
                {
                    Success = false,
                    ErrorMessage = "Failed to create database MediaItem"
                };
            }

            _logger.LogInformation("[TvtDatabase] MediaItem created - Id: {Id}", createdItem.compteur);

            // 4. Get full path for new item
            var fullPath = await _mediaService.GetMediaFullPathAsync(createdItem.compteur);

            // 5. Build the database file path
            var dbPath = Path.Combine(_configuration.MediasDir, "misc", "Databases", fullPath.Replace('\\', Path.DirectorySeparatorChar));
            var dbTemplatePath = Path.Combine(_configuration.MediasDir, "misc", "Databases", "_default", "masterdb.xml");

            _logger.LogInformation("[TvtDatabase] Creating database file: {FilePath}", dbPath);

            // Ensure directory exists
            var directory = Path.GetDirectoryName(dbPath);
            // Parent folders of the new relative path may not exist on disk yet, so they are
            // created before the save; an existing directory is left as it is.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Create new XML structure with minimal default fields
            _logger.LogInformation("[TvtDatabase] Creating new XML structure with default fields (id, tvtorder, Titre)");
            // The XML is built from scratch in memory rather than copied from a template. var1 is
            // left as myXML constructs it, and CreateRecordAsync falls back to id 1 whenever var1
            // does not parse.
            var xmlData = new myXML();
            xmlData.fields = new List<myField>();

            // Set title in XML metadata (same as display title)
            xmlData.title = displayTitle;

            // Create default fields: id, tvtorder, and one text field "Titre"
            CreateDefaultFieldsForNewDatabase(xmlData);

            _logger.LogInformation("[TvtDatabase] After CreateDefaultFieldsForNewDatabase - Fields count: {Count}", xmlData.fields?.Count ?? 0);
            if (xmlData.fields != null)
            {
                for (int i = 0; i < xmlData.fields.Count; i++)
                {
                    _logger.LogInformation("[TvtDatabase] Final field[{Index}]: Name={Name}, Type={Type}, ColumnTitle={Title}",
                        i, xmlData.fields[i].name, xmlData.fields[i].type, xmlData.fields[i].columnTitle);
                }
            }

            // Set Var4 to MediaItem compteur
            xmlData.var4 = createdItem.compteur.ToString();

            // var4 ties the file back to its media row through the row's compteur. This save runs
            // synchronously, unlike the record operations, which wrap saveMyXML in Task.Run.
            xmlData.saveMyXML(dbPath, false, false);

            _logger.LogInformation("[TvtDatabase] Database created successfully - Id: {Id}, Name: {Name}, Title: {Title}",
                createdItem.compteur, filenameToSave, displayTitle);

            // Name is the stored file name including ".xml", and Title is the display title chosen
            // above; the two differ whenever a generated name was used.
            return new TvtDatabaseCreateResult
            {
                Success = true,
                DatabaseId = createdItem.compteur,
                Name = filenameToSave,  // XML filename (e.g., DB_20260206151410.xml)
                Title = displayTitle   // Display title (e.g., "my database")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TvtDatabase] Error creating database");
            return new TvtDatabaseCreateResult
            {
                Success = false,
                ErrorMessage = $"Error creating database: {ex.Message}"
            };
        }
    }

    #endregion

    #region Playlist Operations

    /// <summary>
    /// Creates a new PLAYLIST: level MediaItem (dirType=1) + copy of masterDb.xml (dirType=0).
    /// Based on LightWebAuth.createDbList() logic.
    /// </summary>
    public async Task<TvtPlaylistCreateResult> CreatePlaylistAsync(TVTUser? user, int parentId, string name, string? title = null)
    {
        // A playlist is two media rows and one file: a folder row (dirType 1) under the parent, a
        // child "masterDb.xml" row (dirType 0) under that folder, and a copy of the template file
        // at the folder's path. Each step depends on the compteur produced by the step before it.
        _logger.LogInformation("[TvtDatabase] CreatePlaylistAsync - ParentId: {ParentId}, Name: {Name}, Title: {Title}, User: {UserId}",
            parentId, name, title, user?.Compteur);

        try
        {
            // 0. Validate input
            if (string.IsNullOrWhiteSpace(name))
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Name is required"
                };
            }

            name = name.Trim();

            // 1. Verify write access to parent folder
            var parentPath = await _mediaService.GetMediaFullPathAsync(parentId);
            if (string.IsNullOrEmpty(parentPath))
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = $"Parent folder {parentId} not found"
                };
            }

            var accessResult = await _mediaService.verifyIfUserCanAccessMedia(user, parentPath, 5, true, null);
            if (accessResult == null)
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Write access denied to parent folder"
                };
            }

            // 2. Validate name (PHP validates a-z0-9-_ only for level names)
            if (!IsValidFileName(name))
            {
                // Unlike CreateDatabaseAsync, an invalid name is rejected outright instead of
                // being replaced by a generated one, because the name becomes the folder name as
                // given.
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Please use only valid characters (a-z, 0-9, space, _, -)"
                };
            }

            // The title defaults to the trimmed name when none is supplied.
            var displayTitle = title ?? name;

            // 3. Check for duplicate
            var duplicate = await _mediaItemRepository.FindByNameAsync(name, parentId, 5);
            // The duplicate check matches the name among type-5 items under the same parent before
            // anything is created. A null result means the name is free.
            if (duplicate != null)
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = $"{name} already exists in destination directory"
                };
            }

            // 4. Create playlist LEVEL MediaItem (dirType=1, type=5)
            var playlistLevel = new MediaItems
            {
                level = parentId,
                type = 5,
                dirType = 1,  // LEVEL (playlist/folder)
                name = name,
                realName = name,
                title = displayTitle,
                company_ID = _configuration.CompanyId,
                lastModified = DateTime.Now,
                encoded = 0,
                duration = 0
            };

            // The folder row is created with the same fields as a database row except dirType 1
            // and the bare name, which has no ".xml" appended.
            var createdLevel = await _mediaItemRepository.CreateAsync(playlistLevel, user?.email ?? "");
            if (createdLevel == null)
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Failed to create playlist level"
                };
            }

            _logger.LogInformation("[TvtDatabase] Playlist level created - Id: {Id}", createdLevel.compteur);

            // 5. Set metadata on level (set 1<<15 = 32768)
            createdLevel.var1 |= 32768;
            createdLevel.faitArgument(); // Serializes var1 → addons
            // The flag bit is set on the returned object with a bitwise OR, which keeps any bits
            // already in var1. It reaches storage only through this UpdateAsync, so the OR,
            // faitArgument and the update must stay in this order.
            await _mediaItemRepository.UpdateAsync(createdLevel);

            // 6. Create masterDb.xml as child of playlist level
            var masterDbItem = new MediaItems
            {
                level = createdLevel.compteur,
                type = 5,
                dirType = 0,   // File (not folder)
                name = "masterDb.xml",
                realName = "masterDb.xml",
                title = displayTitle,
                company_ID = _configuration.CompanyId,
                lastModified = DateTime.Now,
                encoded = 0,
                duration = 0
            };

            // The child row sits under the new folder's compteur and always has the fixed name
            // "masterDb.xml". Its own compteur is written into the copied file's var4 further
            // down.
            var createdMasterDb = await _mediaItemRepository.CreateAsync(masterDbItem, user?.email ?? "");
            if (createdMasterDb == null)
            {
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Failed to create masterDb.xml"
                };
            }

            _logger.LogInformation("[TvtDatabase] masterDb.xml created - Id: {Id}", createdMasterDb.compteur);

            // 7. Copy template masterDb.xml to playlist location
            // Get full path for the level
            var levelFullPath = await _mediaService.GetMediaFullPathAsync(createdLevel.compteur);

            // The target directory is the folder row's resolved path under misc/Databases, with
            // backslashes converted as elsewhere. The template is read from
            // "_default/masterdb.xml" in lower case, while the copy is named "masterDb.xml"; on a
            // case-sensitive file system these are different names.
            var masterDbDir = Path.Combine(_configuration.MediasDir, "misc", "Databases", levelFullPath!.Replace('\\', Path.DirectorySeparatorChar));
            var masterDbPath = Path.Combine(masterDbDir, "masterDb.xml");
            var templatePath = Path.Combine(_configuration.MediasDir, "misc", "Databases", "_default", "masterdb.xml");

            // Ensure directory exists
            if (!Directory.Exists(masterDbDir))
            {
                Directory.CreateDirectory(masterDbDir);
            }

            if (!System.IO.File.Exists(templatePath))
            {
                _logger.LogError("[TvtDatabase] Template not found: {Template}", templatePath);
                return new TvtPlaylistCreateResult
                {
                    Success = false,
                    ErrorMessage = "Template masterdb.xml not found"
                };
            }

            // Passing true overwrites any file already at the target path.
            System.IO.File.Copy(templatePath, masterDbPath, true);

            // 8. Update masterDb.xml with correct MediaItems ID in var4
            var masterDbData = new myXML();
            // loadMyXML's return value replaces the fresh instance. If it returns null, var4 is
            // not written and the method still reports success.
            masterDbData = masterDbData.loadMyXML(masterDbPath);
            if (masterDbData != null)
            {
                masterDbData.var4 = createdMasterDb.compteur.ToString();
                masterDbData.saveMyXML(masterDbPath, false, false);
            }

            _logger.LogInformation("[TvtDatabase] Playlist created successfully - LevelId: {LevelId}, MasterDbId: {MasterDbId}",
                createdLevel.compteur, createdMasterDb.compteur);

            return new TvtPlaylistCreateResult
            {
                Success = true,
                PlaylistLevelId = createdLevel.compteur,
                MasterDbId = createdMasterDb.compteur,
                Name = name,
                Title = displayTitle
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TvtDatabase] Error creating playlist");
            return new TvtPlaylistCreateResult
            {
                Success = false,
                ErrorMessage = $"Error creating playlist: {ex.Message}"
            };
        }
    }

    #endregion

    /// <summary>
    /// Validates file name according to LightWebAuth rules.
    /// Rules: only lowercase letters, numbers, space, underscore, dash (a-z0-9 _-)
    /// PHP: $patternFichier = "/^[a-z0-9 _-]+$/";
    /// Note: Extension is allowed; a folder part is not
    /// </summary>
    private bool IsValidFileName(string name)
    {
        // Empty names fail. Comparing with Path.GetFileName rejects anything with a folder part,
        // so "team/sales" fails because its file name is "sales". Only the lowercased stem is
        // matched, so "Sales 2.xml" passes as "sales 2", and the characters of the extension are
        // never checked. A name such as ".xml" has an empty stem and fails because the pattern
        // needs at least one character.
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name)
        {
            return false;
        }

        // Remove extension for pattern check (allowed to have .xml, .json, etc.)
        var nameWithoutExt = Path.GetFileNameWithoutExtension(name).ToLower();

        // Pattern from LightWebAuth: "/^[a-z0-9 _-]+$/" (space, underscore, dash allowed)
        return Regex.IsMatch(nameWithoutExt, @"^[a-z0-9 _-]+$");
    }

    /// <summary>
    /// Adds "id", "tvtorder" and "Titre" by name only when they are missing and removes nothing. id
    /// goes to position 0, tvtorder goes right after id, and Titre goes right after tvtorder or at
    /// the end. For example, [Price] becomes [id, tvtorder, Titre, Price]. Added fields get empty
    /// records lists whatever the current row count, and unlike CreateDefaultFieldsForNewDatabase,
    /// the id added here is not hidden from TVT.
    /// </summary>
    private void EnsureSystemFieldsExistForNewDatabase(myXML xmlData)
    {
        // For a new database, create minimal structure:
        // - id field (INTEGER, type 1) - unique record ID
        // - tvtorder field (INTEGER, type 1) - display order for lists
        // - Titre field (STRING, type 0)

        if (xmlData.fields == null)
        {
            // A null list is replaced before the Any checks, which would otherwise throw on it.
            xmlData.fields = new List<myField>();
        }

        // Check if 'id' field exists
        bool hasIdField = xmlData.fields.Any(f => f.name == "id");
        if (!hasIdField)
        {
            var idField = new myField
            {
                name = "id",
                type = "1", // INTEGER (0-based enum)
                columnTitle = "id",
                columnWidth = 50,
                columnMinWidth = 50,
                notVisibleWEB = true,
                notEditWEB = true,
                records = new List<myRecord>()
            };
            xmlData.fields.Insert(0, idField);
        }

        // Check if 'tvtorder' field exists
        bool hasOrderField = xmlData.fields.Any(f => f.name == "tvtorder");
        if (!hasOrderField)
        {
            var orderField = new myField
            {
                name = "tvtorder",
                type = "1", // INTEGER (0-based enum)
                columnTitle = "tvtorder",
                columnWidth = 50,
                columnMinWidth = 50,
                notVisibleTVT = true,
                records = new List<myRecord>()
            };
            var idIndex = xmlData.fields.FindIndex(f => f.name == "id");
            xmlData.fields.Insert(idIndex >= 0 ? idIndex + 1 : 0, orderField);
        }

        // Check if 'Titre' field exists
        bool hasTitleField = xmlData.fields.Any(f => f.name == "Titre");
        if (!hasTitleField)
        {
            var titleField = new myField
            {
                name = "Titre",
                type = "0", // STRING (0-based enum)
                columnTitle = "Titre",
                columnWidth = 200,
                columnMinWidth = 100,
                records = new List<myRecord>()
            };
            // Insert after tvtorder
            var tvtorderIndex = xmlData.fields.FindIndex(f => f.name == "tvtorder");
            xmlData.fields.Insert(tvtorderIndex >= 0 ? tvtorderIndex + 1 : xmlData.fields.Count, titleField);
        }
    }

    /// <summary>
    /// Creates default fields for a NEW database schema.
    /// Creates minimal structure: id, tvtorder, and one text field "Titre"
    /// </summary>
    private void CreateDefaultFieldsForNewDatabase(myXML xmlData)
    {
        // Unlike EnsureSystemFieldsExistForNewDatabase, this clears whatever fields exist, so the
        // result is always exactly id, tvtorder and Titre in that order, each with an empty
        // records list. Having id at index 0 matters because the record operations read the first
        // field as the row id.
        if (xmlData.fields == null)
        {
            xmlData.fields = new List<myField>();
        }

        // Clear any existing fields (for new database)
        xmlData.fields.Clear();

        // Create fields in correct order: id first, then tvtorder, then Titre
        // 1. ID: hidden from TVT and WEB (internal use only)
        xmlData.fields.Add(new myField
        {
            name = "id",
            type = "1", // INTEGER (0-based enum)
            columnTitle = "id",
            columnWidth = 50,
            columnMinWidth = 50,
            notVisibleTVT = true,
            notVisibleWEB = true,      // Hidden from WEB list view
            notEditWEB = true,         // Not editable in WEB
            records = new List<myRecord>()
        });

        // 2. tvtorder: hidden from TVT (used internally), shown in WEB (WEB can reorder)
        xmlData.fields.Add(new myField
        {
            name = "tvtorder",
            type = "1", // INTEGER (0-based enum)
            columnTitle = "tvtorder",
            columnWidth = 50,
            columnMinWidth = 50,
            notVisibleTVT = true,      // Hidden from TVT (used internally for WEB row ordering)
            notVisibleWEB = false,     // Visible in WEB (so WEB can reorder)
            notEditWEB = false,        // Editable if displayed in WEB
            records = new List<myRecord>()
        });

        // 3. Titre: visible in both TVT and WEB
        xmlData.fields.Add(new myField
        {
            name = "Titre",
            type = "0", // STRING (0-based enum)
            columnTitle = "Titre",
            columnWidth = 200,
            columnMinWidth = 100,
            records = new List<myRecord>()
        });
    }

    #region Record Operations

    /// <summary>
    /// Loads the whole file on each call, then maps every row, filters, sorts, pages, and attaches
    /// field definitions only when includeFields is true. Filtering and sorting work on the mapped
    /// values, where every field except id and tvtorder is wrapped in TvtFieldValueWithId;
    /// GetFieldValue unwraps these.
    /// </summary>
    public async Task<TvtRecordListResult> GetRecordsAsync(
        TVTUser? user,
        int databaseId,
        int page,
        int pageSize,
        string? sortBy,
        string? sortDirection,
        string? filter,
        bool includeFields)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: false);
            if (!accessResult.HasAccess)
            {
                return new TvtRecordListResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null)
            {
                return new TvtRecordListResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot load database file: {accessResult.FilePath}"
                };
            }

            // Map all records
            var records = MapRecords(xmlData);
            // totalCount starts as the full row count and is replaced by the filtered count, so
            // pages are always computed over what is actually returned.
            var totalCount = records.Count;

            // Apply filtering
            if (!string.IsNullOrEmpty(filter) && filter.Contains(":"))
            {
                // The filter takes the form "field:value". "Titre:ab" becomes field "Titre" and
                // value "ab", while "a:b:c" splits into three parts and is ignored entirely.
                var parts = filter.Split(':');
                if (parts.Length == 2)
                {
                    var filterField = parts[0];
                    var filterValue = parts[1].ToLowerInvariant();
                    // A row matches when it has the field and the field's text, lowercased,
                    // contains the lowercased value. "Titre:ab" therefore keeps "Absolu" and
                    // "Cab". Rows without the field, or whose value is null, are dropped.
                    records = records.Where(r =>
                        r.ContainsKey(filterField) &&
                        GetFieldValue(r[filterField])?.ToString()?.ToLowerInvariant().Contains(filterValue) == true
                    ).ToList();
                    totalCount = records.Count;
                }
            }

            // Apply sorting
            // If sortBy is not specified or is "tvtorder", records are listed by tvtorder
            var effectiveSortBy = string.IsNullOrEmpty(sortBy) || sortBy == "tvtorder"
                ? "tvtorder"
                : sortBy;

            // Other columns are sorted by their string form, so numbers compare as text ("10"
            // before "9"), and rows without the column sort as "". Only "desc", in any case,
            // reverses the order; any other direction is ascending.
            if (effectiveSortBy != "tvtorder")
            {
                var descending = sortDirection?.ToLowerInvariant() == "desc";
                records = descending
                    ? records.OrderByDescending(r => r.ContainsKey(effectiveSortBy) ? GetFieldValue(r[effectiveSortBy])?.ToString() : "").ToList()
                    : records.OrderBy(r => r.ContainsKey(effectiveSortBy) ? GetFieldValue(r[effectiveSortBy])?.ToString() : "").ToList();
            }
            else
            {
                // tvtorder is sorted on the typed value MapSingleRecord produced, which is an int
                // when the stored text parsed. A row without a tvtorder key sorts as 0.
                records = sortDirection?.ToLowerInvariant() == "desc"
                    ? records.OrderByDescending(r => r.ContainsKey("tvtorder") ? r["tvtorder"] : 0).ToList()
                    : records.OrderBy(r => r.ContainsKey("tvtorder") ? r["tvtorder"] : 0).ToList();
            }

            // Smart pagination: if total records < 50 (TVT limit) and pageSize not specified,
            // return all records to mimic TVT behavior and avoid hiding data
            if (totalCount < 50 && pageSize == 0)
            {
                // With a pageSize of 0 and fewer than 50 rows, everything comes back as one page.
                // For example, 30 rows give pageSize 30, page 1 and totalPages 1. With 50 or more
                // rows, a pageSize of 0 becomes 50.
                pageSize = totalCount;
                page = 1;
            }
            else if (pageSize == 0)
            {
                pageSize = 50; // Default page size
            }

            // Apply pagination
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            // The page is clamped to the range 1 to totalPages. With 120 rows and pageSize 50
            // there are 3 pages, so page 5 becomes 3 and page 0 becomes 1.
            page = Math.Max(1, Math.Min(page, Math.Max(1, totalPages)));

            // Page 3 of 120 rows at pageSize 50 skips 100 rows and takes the remaining 20.
            var pagedRecords = records
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            var result = new TvtRecordListResult
            {
                Success = true,
                DatabaseId = databaseId,
                DatabaseName = accessResult.DatabaseName,
                Records = pagedRecords,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize,
                TotalPages = totalPages,
                HasNextPage = page < totalPages,
                HasPreviousPage = page > 1
            };

            if (includeFields)
            {
                result.Fields = MapFieldDefinitions(xmlData);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting records for database {DatabaseId}", databaseId);
            return new TvtRecordListResult
            {
                Success = false,
                ErrorMessage = $"Error loading records: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns null for every failure alike, whether denied access, an unloadable file, an unknown
    /// id or an exception, so callers cannot tell these cases apart from the return value.
    /// </summary>
    public async Task<TvtRecordResult?> GetRecordAsync(TVTUser? user, int databaseId, int recordId)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: false);
            if (!accessResult.HasAccess)
            {
                return null;
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0 || xmlData.fields[0].records == null)
            {
                return null;
            }

            // First field is typically "id"
            for (int i = 0; i < xmlData.fields[0].records.Count; i++)
            {
                // This is a linear scan of the first field's values, and the first row whose value
                // parses to the requested id wins. Values that do not parse as integers never
                // match.
                if (int.TryParse(xmlData.fields[0].records[i].val, out int recId) && recId == recordId)
                {
                    return MapSingleRecord(xmlData, i);
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting record {RecordId} from database {DatabaseId}", recordId, databaseId);
            return null;
        }
    }

    /// <summary>
    /// Ensures that id and tvtorder fields exist in the database.
    /// Auto-creates them if missing (for databases created without proper creation).
    /// Returns true if fields were created, false if they already existed.
    /// </summary>
    private bool EnsureSystemFieldsExist(myXML xmlData)
    {
        // Repairs files that lack id or tvtorder by inserting each with sequential values for the
        // rows already present. For example, a file with [Titre] holding 3 rows becomes [id,
        // tvtorder, Titre], with id values 1, 2, 3 and tvtorder values 1, 2, 3. The return value
        // only tells the caller whether anything changed.
        bool fieldsCreated = false;
        int recordCount = 0;

        // Determine record count from existing fields
        if (xmlData.fields.Count > 0 && xmlData.fields[0].records != null)
        {
            // The row count is taken from the first field before any insertion, because after
            // insertion index 0 would be the new id field.
            recordCount = xmlData.fields[0].records.Count;
        }

        // Check for 'id' field
        bool hasIdField = xmlData.fields.Any(f => f.name == "id");
        if (!hasIdField)
        {
            var idField = new myField
            {
                name = "id",
                type = "1", // INTEGER (0-based enum)
                columnTitle = "id",
                columnWidth = 50,
                notVisibleWEB = true,
                notEditWEB = true,
                records = new List<myRecord>()
            };

            // Populate sequential values for existing rows
            for (int i = 0; i < recordCount; i++)
            {
                // Ids are numbered 1 to n in the current row order, so the first stored row gets
                // id 1.
                idField.records.Add(new myRecord { val = (i + 1).ToString() });
            }

            xmlData.fields.Insert(0, idField);

            // Update var1 to match record count
            if (recordCount > 0)
            {
                // The counter is set to n only when an id field was created for existing rows, so
                // the next CreateRecordAsync issues id n+1 and does not collide with the ids just
                // generated.
                xmlData.var1 = recordCount.ToString();
            }

            fieldsCreated = true;
        }

        // Check for 'tvtorder' field
        bool hasOrderField = xmlData.fields.Any(f => f.name == "tvtorder");
        if (!hasOrderField)
        {
            var orderField = new myField
            {
                name = "tvtorder",
                type = "1", // INTEGER (0-based enum)
                columnTitle = "tvtorder",
                columnWidth = 50,
                notVisibleTVT = true,
                records = new List<myRecord>()
            };

            // Populate sequential values for existing rows
            for (int i = 0; i < recordCount; i++)
            {
                orderField.records.Add(new myRecord { val = (i + 1).ToString() });
            }

            // 'tvtorder' goes after 'id' (or at position 1)
            var idIndex = hasIdField ? 1 : 1;
            // tvtorder always targets position 1 and is appended only when the list is shorter
            // than that.
            if (idIndex > xmlData.fields.Count)
            {
                xmlData.fields.Add(orderField);
            }
            else
            {
                xmlData.fields.Insert(idIndex, orderField);
            }

            fieldsCreated = true;
        }

        return fieldsCreated;
    }

    /// <summary>
    /// Requires write access. The steps are: repair missing system fields, validate the values,
    /// take the next id from var1, compute the new row's tvtorder, append one record to every
    /// field, save, then re-read the row for the response.
    /// </summary>
    public async Task<TvtRecordOperationResult> CreateRecordAsync(TVTUser? user, int databaseId, Dictionary<string, object?> values, int? insertAtOrder)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            // Auto-create system fields if missing (handles databases created without fields)
            bool fieldsCreated = EnsureSystemFieldsExist(xmlData);
            // Any repair is saved together with the new row, since the file is written only once
            // at the end.
            if (fieldsCreated)
            {
                _logger.LogInformation("Auto-created system fields (id/tvtorder) for database {DatabaseId}", databaseId);
            }

            // Validate values
            var validation = ValidateRecordValues(xmlData, values);
            // Validation runs against the repaired field list, so required fields and field types
            // are checked for every column, including ones that are not in values.
            if (!validation.IsValid)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = "Validation failed",
                    ValidationErrors = validation.Errors
                };
            }

            // Generate new ID from var1 (counter)
            int newId = 1;
            // The counter increments: var1 "12" gives id 13. A var1 that is missing or does not
            // parse gives id 1.
            if (int.TryParse(xmlData.var1, out int currentCounter))
            {
                newId = currentCounter + 1;
            }
            xmlData.var1 = newId.ToString();

            // Find tvtorder col index
            int orderColIndex = -1;
            // The order column is found by name and not by position; if there is none,
            // orderColIndex stays -1 and no column receives the computed order value.
            for (int i = 0; i < xmlData.fields.Count; i++)
            {
                if (xmlData.fields[i].name == "tvtorder")
                {
                    orderColIndex = i;
                    break;
                }
            }

            // Generate new order ID
            int newOrderVal = 1;
            if (orderColIndex >= 0 && xmlData.fields[orderColIndex].records != null)
            {
                var orderField = xmlData.fields[orderColIndex];
                // Inserting at a position shifts every order value at or above it up by one. With
                // orders 1, 2, 3 and insertAtOrder 2, the rows become 1, 3, 4 and the new row
                // takes 2. Zero, negative or missing values append instead.
                if (insertAtOrder.HasValue && insertAtOrder.Value > 0)
                {
                    // Insert at specific position - shift other records down
                    newOrderVal = insertAtOrder.Value;
                    for (int i = 0; i < orderField.records.Count; i++)
                    {
                        if (int.TryParse(orderField.records[i].val, out int currentOrder) && currentOrder >= newOrderVal)
                        {
                            orderField.records[i].val = (currentOrder + 1).ToString();
                        }
                    }
                }
                else
                {
                    // Append at end
                    int maxOrder = 0;
                    // Appending takes the highest parsable order plus one, so orders 1, 5, 2 give
                    // 6. Values that do not parse are ignored, and an empty column gives 1.
                    foreach (var rec in orderField.records)
                    {
                        if (int.TryParse(rec.val, out int o) && o > maxOrder) maxOrder = o;
                    }
                    newOrderVal = maxOrder + 1;
                }
            }

            // Add new record to each field
            for (int i = 0; i < xmlData.fields.Count; i++)
            {
                // Exactly one record is added to every field, which keeps all records lists the
                // same length; a null list is created first so the field is not skipped.
                var field = xmlData.fields[i];
                if (field.records == null)
                {
                    field.records = new List<myRecord>();
                }

                // Determine value for this field
                string recordValue;
                // The field at index 0 receives the new id whatever its name, in line with the
                // other methods that read ids from the first field.
                if (i == 0) // ID field
                {
                    recordValue = newId.ToString();
                }
                else if (i == orderColIndex)
                {
                    recordValue = newOrderVal.ToString();
                }
                else if (values.ContainsKey(field.name))
                {
                    // Convert value to string based on field type
                    int fieldType = int.TryParse(field.type, out int ft) ? ft : 0;
                    // The value is converted using the field's own type code, and a code that does
                    // not parse is treated as 0. Fields not named in values get their default
                    // value, or "" if none is set.
                    recordValue = ConvertValueToString(values[field.name], fieldType);
                }
                else
                {
                    recordValue = field.defaultValue ?? "";
                }

                var newRecord = new myRecord { val = recordValue };
                field.records.Add(newRecord);
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, true, false));

            _logger.LogInformation("Created record {RecordId} in database {DatabaseId}", newId, databaseId);

            // The row returned is read back from disk through GetRecordAsync, which checks access
            // and loads the file again. If that read fails, Success is still true but Record is
            // null.
            var result = await GetRecordAsync(user, databaseId, newId);
            return new TvtRecordOperationResult
            {
                Success = true,
                Record = result
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating record in database {DatabaseId}", databaseId);
            return new TvtRecordOperationResult
            {
                Success = false,
                ErrorMessage = $"Error creating record: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Requires write access. It finds the row by the first field's id and validates the values,
    /// then overwrites only the named fields before saving. The response is mapped from the
    /// in-memory data rather than read back from the file.
    /// </summary>
    public async Task<TvtRecordOperationResult> UpdateRecordAsync(TVTUser? user, int databaseId, int recordId, Dictionary<string, object?> values)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0 || xmlData.fields[0].records == null)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            // Find record index by 'id'
            int recordIndex = -1;
            for (int i = 0; i < xmlData.fields[0].records.Count; i++)
            {
                if (int.TryParse(xmlData.fields[0].records[i].val, out int recId) && recId == recordId)
                {
                    recordIndex = i;
                    break;
                }
            }

            if (recordIndex < 0)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = $"Record {recordId} not found"
                };
            }

            // Validate values
            var validation = ValidateRecordValues(xmlData, values);
            // Required fields are checked against values even though this is a partial update.
            // Leaving out a required field that has no default therefore fails, even when the
            // stored row already has a value.
            if (!validation.IsValid)
            {
                return new TvtRecordOperationResult
                {
                    Success = false,
                    ErrorMessage = "Validation failed",
                    ValidationErrors = validation.Errors
                };
            }

            // Update only provided fields
            foreach (var kv in values)
            {
                // Each key updates the first field with that name at a position above 0. A key
                // naming the first field, or a name that matches no field, is ignored without any
                // error.
                for (int i = 0; i < xmlData.fields.Count; i++)
                {
                    if (xmlData.fields[i].name == kv.Key && i > 0) // Skip the id field
                    {
                        int fieldType = int.TryParse(xmlData.fields[i].type, out int ft) ? ft : 0;
                        xmlData.fields[i].records[recordIndex].val = ConvertValueToString(kv.Value, fieldType);
                        break;
                    }
                }
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, false, false));

            _logger.LogInformation("Updated record {RecordId} in database {DatabaseId}", recordId, databaseId);

            // The row index is still valid here because no rows were added or removed since it was
            // found.
            var result = MapSingleRecord(xmlData, recordIndex);
            return new TvtRecordOperationResult
            {
                Success = true,
                Record = result
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating record {RecordId} in database {DatabaseId}", recordId, databaseId);
            return new TvtRecordOperationResult
            {
                Success = false,
                ErrorMessage = $"Error updating record: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Deleting a single record goes through the batch path, so an unknown id returns "No matching
    /// records found".
    /// </summary>
    public async Task<TvtDatabaseOperationResult> DeleteRecordAsync(TVTUser? user, int databaseId, int recordId)
    {
        var result = await DeleteRecordsAsync(user, databaseId, new List<int> { recordId });
        return result;
    }

    public async Task<TvtDatabaseOperationResult> DeleteRecordsAsync(TVTUser? user, int databaseId, List<int> recordIds)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0 || xmlData.fields[0].records == null)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            // Find indexes of records to delete
            var indicesToDelete = new List<int>();
            for (int i = 0; i < xmlData.fields[0].records.Count; i++)
            {
                // Every row whose id is in the list is collected, so rows that share an id are all
                // deleted. Ids in the request that match nothing are ignored as long as at least
                // one matches.
                if (int.TryParse(xmlData.fields[0].records[i].val, out int recId) && recordIds.Contains(recId))
                {
                    indicesToDelete.Add(i);
                }
            }

            if (indicesToDelete.Count == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "No matching records found"
                };
            }

            // Delete from end to start to preserve indexes
            indicesToDelete = indicesToDelete.OrderByDescending(x => x).ToList();

            // Removing from the highest index down keeps the lower pending indexes valid. With
            // indexes 1 and 3, index 3 is removed first; removing 1 first would shift the old row
            // 3 to position 2. var1 is not touched, so deleted ids are never issued again, and
            // tvtorder keeps its gaps (orders 1, 2, 3 become 1, 3 after deleting the 2).
            foreach (var idx in indicesToDelete)
            {
                foreach (var field in xmlData.fields)
                {
                    // The length guard skips fields whose records list is shorter than the index,
                    // so uneven lists do not throw here.
                    if (field.records != null && idx < field.records.Count)
                    {
                        field.records.RemoveAt(idx);
                    }
                }
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, true, false));

            _logger.LogInformation("Deleted {Count} records from database {DatabaseId}", indicesToDelete.Count, databaseId);

            return new TvtDatabaseOperationResult
            {
                Success = true,
                AffectedCount = indicesToDelete.Count
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting records from database {DatabaseId}", databaseId);
            return new TvtDatabaseOperationResult
            {
                Success = false,
                ErrorMessage = $"Error deleting records: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The count is taken from the first field. An empty table returns success with 0 affected rows
    /// without writing the file.
    /// </summary>
    public async Task<TvtDatabaseOperationResult> DeleteAllRecordsAsync(TVTUser? user, int databaseId)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            int recordCount = xmlData.fields[0].records?.Count ?? 0;

            if (recordCount == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = true,
                    AffectedCount = 0
                };
            }

            // Clear all records
            foreach (var field in xmlData.fields)
            {
                if (field.records != null)
                {
                    // Only the rows are removed; every field definition stays, and var1 keeps its
                    // value, so the next created record continues from the old counter.
                    field.records.Clear();
                }
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, true, false));

            _logger.LogInformation("Deleted all {Count} records from database {DatabaseId}", recordCount, databaseId);

            return new TvtDatabaseOperationResult
            {
                Success = true,
                AffectedCount = recordCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting all records from database {DatabaseId}", databaseId);
            return new TvtDatabaseOperationResult
            {
                Success = false,
                ErrorMessage = $"Error deleting all records: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Requires write access and a tvtorder field. Rows are ranked by their order values, and the
    /// target row is moved relative to that ranking by rewriting only tvtorder values. Moves that
    /// are already at the limit, such as "up" on the first row, still save and report success.
    /// </summary>
    public async Task<TvtDatabaseOperationResult> MoveRecordAsync(TVTUser? user, int databaseId, int recordId, string direction)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            // Find tvtorder column
            int orderColIndex = -1;
            for (int i = 0; i < xmlData.fields.Count; i++)
            {
                if (xmlData.fields[i].name == "tvtorder")
                {
                    orderColIndex = i;
                    break;
                }
            }

            if (orderColIndex < 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Database does not have a tvtorder field"
                };
            }

            var orderField = xmlData.fields[orderColIndex];
            if (orderField.records == null || orderField.records.Count == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "No records in database"
                };
            }

            // Find record index by id
            int recordIndex = -1;
            for (int i = 0; i < xmlData.fields[0].records.Count; i++)
            {
                if (int.TryParse(xmlData.fields[0].records[i].val, out int recId) && recId == recordId)
                {
                    recordIndex = i;
                    break;
                }
            }

            if (recordIndex < 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = $"Record {recordId} not found"
                };
            }

            // Get current order - create list and sort for proper movement
            int currentOrder;
            // An order value that does not parse is treated as the row's position plus one, the
            // same fallback used when building the ranking below.
            if (!int.TryParse(orderField.records[recordIndex].val, out currentOrder))
            {
                // If current order is invalid, assign sequential position
                currentOrder = recordIndex + 1;
            }

            // Create list of (originalIndex, currentOrder) pairs sorted by current order
            var orderedRecords = new List<(int index, int order)>();
            for (int i = 0; i < orderField.records.Count; i++)
            {
                int order = int.TryParse(orderField.records[i].val, out int o) ? o : i + 1;
                orderedRecords.Add((i, order));
            }
            // OrderBy is a stable sort, so rows with equal order values keep their storage order
            // in the ranking.
            orderedRecords = orderedRecords.OrderBy(x => x.order).ToList();

            // Find current position in sorted list
            int currentPos = orderedRecords.FindIndex(x => x.index == recordIndex);

            // Calculate new position in sorted list
            string directionLower = direction.ToLowerInvariant();

            switch (directionLower)
            {
                // "up" swaps order values with the row ranked just above. With orders A 1, B 2, C
                // 3, moving C up gives B 3 and C 2.
                case "up":
                    if (currentPos > 0)
                    {
                        var prevRecord = orderedRecords[currentPos - 1];
                        orderField.records[prevRecord.index].val = currentOrder.ToString();
                        orderField.records[recordIndex].val = prevRecord.order.ToString();
                    }
                    // else: already at top
                    break;

                // "down" swaps order values with the row ranked just below, the mirror of "up".
                case "down":
                    if (currentPos < orderedRecords.Count - 1)
                    {
                        var nextRecord = orderedRecords[currentPos + 1];
                        orderField.records[nextRecord.index].val = currentOrder.ToString();
                        orderField.records[recordIndex].val = nextRecord.order.ToString();
                    }
                    // else: already at bottom
                    break;

                // "top" adds one to the order value of every row ranked above the target and sets
                // the target to 1. With A 1, B 2, C 3, moving C gives A 2, B 3, C 1, while rows
                // below the target are left as they are.
                case "top":
                    if (currentPos > 0)
                    {
                        // Move all records before this one down by 1
                        for (int i = 0; i < currentPos; i++)
                        {
                            var recordAtPos = orderedRecords[i];
                            orderField.records[recordAtPos.index].val = (recordAtPos.order + 1).ToString();
                        }
                        orderField.records[recordIndex].val = "1";
                    }
                    break;

                // "bottom" sets the target to the highest order value plus one and leaves the rest
                // untouched. With A 1, B 2, C 3, moving A gives A 4, which leaves a gap at 1.
                case "bottom":
                    if (currentPos < orderedRecords.Count - 1)
                    {
                        // Get max order from all records
                        var maxOrder = orderedRecords.Max(x => x.order);
                        orderField.records[recordIndex].val = (maxOrder + 1).ToString();
                    }
                    break;

                // The direction is compared in lower case, so "Up" is accepted. An unknown
                // direction returns before anything is saved.
                default:
                    return new TvtDatabaseOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"Invalid direction: {direction}. Use 'up', 'down', 'top', or 'bottom'"
                    };
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, true, false));

            _logger.LogInformation("Moved record {RecordId} {Direction} in database {DatabaseId}", recordId, direction, databaseId);

            return new TvtDatabaseOperationResult
            {
                Success = true,
                AffectedCount = 1
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving record {RecordId} in database {DatabaseId}", recordId, databaseId);
            return new TvtDatabaseOperationResult
            {
                Success = false,
                ErrorMessage = $"Error moving record: {ex.Message}"
            };
        }
    }

    public async Task<TvtDatabaseOperationResult> SetRecordsOrderAsync(TVTUser? user, int databaseId, List<int> orderedRecordIds)
    {
        try
        {
            var accessResult = await VerifyAccessAsync(user, databaseId, modeWrite: true);
            if (!accessResult.HasAccess)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = accessResult.ErrorMessage
                };
            }

            var xmlData = LoadXmlFile(accessResult.FilePath!);
            if (xmlData == null || xmlData.fields.Count == 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Cannot load database file"
                };
            }

            // Find order column
            int orderColIndex = -1;
            for (int i = 0; i < xmlData.fields.Count; i++)
            {
                if (xmlData.fields[i].name == "tvtorder")
                {
                    orderColIndex = i;
                    break;
                }
            }

            if (orderColIndex < 0)
            {
                return new TvtDatabaseOperationResult
                {
                    Success = false,
                    ErrorMessage = "Database does not have a tvtorder field"
                };
            }

            var orderField = xmlData.fields[orderColIndex];

            // Create a dictionary mapping record id to index
            var idToIndex = new Dictionary<int, int>();
            // When several rows share an id, the last one seen wins the mapping.
            for (int i = 0; i < xmlData.fields[0].records.Count; i++)
            {
                if (int.TryParse(xmlData.fields[0].records[i].val, out int recId))
                {
                    idToIndex[recId] = i;
                }
            }

            // Assign new order based on the ordered list
            int newOrder = 1;
            int updatedCount = 0;
            // Orders are assigned from 1 in list order, only for ids that exist. [7, 3] gives
            // record 7 order 1 and record 3 order 2, and unknown ids are skipped without using up
            // a number. Rows left out of the list keep their previous values, which can equal the
            // numbers just assigned.
            foreach (var recordId in orderedRecordIds)
            {
                if (idToIndex.TryGetValue(recordId, out int index))
                {
                    orderField.records[index].val = newOrder.ToString();
                    newOrder++;
                    updatedCount++;
                }
            }

            // Save XML
            await Task.Run(() => xmlData.saveMyXML(accessResult.FilePath!, true, false));

            _logger.LogInformation("Reordered {Count} records in database {DatabaseId}", updatedCount, databaseId);

            return new TvtDatabaseOperationResult
            {
                Success = true,
                AffectedCount = updatedCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering records in database {DatabaseId}", databaseId);
            return new TvtDatabaseOperationResult
            {
                Success = false,
                ErrorMessage = $"Error reordering records: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Reads neither argument and loads no file, so it returns the same valid result for every
    /// input.
    /// </summary>
    public async Task<TvtValidationResult> ValidateRecordAsync(int databaseId, Dictionary<string, object?> values)
    {
        await Task.CompletedTask;

        // Return success by default; actual validation happens in CreateRecordAsync/UpdateRecordAsync
        return new TvtValidationResult { IsValid = true, Errors = new Dictionary<string, string>() };
    }

    /// <summary>
    /// Checks each field of the file against the supplied values and records at most one message
    /// per field, keyed by field name, where a type error replaces a required-field error. Keys in
    /// values that match no field are not reported.
    /// </summary>
    private TvtValidationResult ValidateRecordValues(myXML xmlData, Dictionary<string, object?> values)
    {
        var result = new TvtValidationResult { IsValid = true, Errors = new Dictionary<string, string>() };

        foreach (var field in xmlData.fields)
        {
            // Check required fields
            if (field.obligatoire)
            {
                // A required field counts as missing when it is absent, null, or renders as an
                // empty string. It passes anyway if the field has a non-empty default value, which
                // CreateRecordAsync then stores.
                if (!values.ContainsKey(field.name) || values[field.name] == null || string.IsNullOrEmpty(values[field.name]?.ToString()))
                {
                    if (string.IsNullOrEmpty(field.defaultValue))
                    {
                        result.IsValid = false;
                        result.Errors[field.name] = $"Field '{field.name}' is required";
                    }
                }
            }

            // Type validation for provided values
            if (values.ContainsKey(field.name) && values[field.name] != null)
            {
                var value = values[field.name];
                int fieldType = int.TryParse(field.type, out int ft) ? ft : 0;
                // Only codes 1 to 4 are type-checked; codes such as 0 (String) and 5 (Media)
                // accept anything. When a check passes, continue moves straight to the next field.
                switch (fieldType)
                {
                    case 1: // Integer
                        if (value is int || int.TryParse(value.ToString(), out _)) continue;
                        result.IsValid = false;
                        result.Errors[field.name] = $"Field '{field.name}' must be an integer";
                        break;
                    case 2: // Decimal
                        if (value is double || value is decimal || decimal.TryParse(value.ToString(), out _)) continue;
                        result.IsValid = false;
                        result.Errors[field.name] = $"Field '{field.name}' must be a decimal";
                        break;
                    case 3: // Boolean
                        // bool.TryParse accepts "true" or "False" in any case, but not "1".
                        // ConvertStringToTypedValue does read a stored "1" as true, so that form
                        // has to come from the data and not from this input.
                        if (value is bool || bool.TryParse(value.ToString(), out _)) continue;
                        result.IsValid = false;
                        result.Errors[field.name] = $"Field '{field.name}' must be a boolean";
                        break;
                    case 4: // Date
                        // Date text is parsed with the current culture's rules, so whether a
                        // day-first string is accepted depends on the server's culture.
                        if (value is DateTime || DateTime.TryParse(value.ToString(), out _)) continue;
                        result.IsValid = false;
                        result.Errors[field.name] = $"Field '{field.name}' must be a valid date";
                        break;
                }
            }
        }

        return result;
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Resolves the id to a relative path, asks the media service for type-5 access in the
    /// requested mode, and builds the absolute file path. Every failure, including an exception,
    /// comes back as HasAccess false with a message rather than being thrown.
    /// </summary>
    private async Task<DatabaseAccessResult> VerifyAccessAsync(TVTUser? user, int databaseId, bool modeWrite)
    {
        try
        {
            _logger.LogInformation("[TvtDatabase] VerifyAccessAsync - DatabaseId: {DatabaseId}, ModeWrite: {ModeWrite}, User: {UserId}/{UserName}",
                databaseId, modeWrite, user?.Compteur, user?.Name);

            // Get media item to find path
            var fullPath = await _mediaService.GetMediaFullPathAsync(databaseId);
            _logger.LogInformation("[TvtDatabase] GetMediaFullPathAsync returned: {FullPath}", fullPath ?? "NULL");
            // An empty path means the id resolves to no media, which is reported as not found
            // before any access check.
            if (string.IsNullOrEmpty(fullPath))
            {
                _logger.LogWarning("[TvtDatabase] Database {DatabaseId} not found - fullPath is null or empty", databaseId);
                return new DatabaseAccessResult
                {
                    HasAccess = false,
                    ErrorMessage = $"Database {databaseId} not found"
                };
            }

            _logger.LogInformation("[TvtDatabase] Calling verifyIfUserCanAccessMedia - Path: {Path}, Type: 5, ModeWrite: {ModeWrite}",
                fullPath, modeWrite);

            // Verify access using zero-trust pattern
            var accessResult = await _mediaService.verifyIfUserCanAccessMedia(user, fullPath, 5, modeWrite, null);
            _logger.LogInformation("[TvtDatabase] verifyIfUserCanAccessMedia returned: {Result}, Count: {Count}",
                accessResult != null ? "NOT NULL (access granted)" : "NULL (access denied)", accessResult?.Count ?? -1);

            // Denials are reported with different messages depending on whether write mode was
            // requested.
            if (accessResult == null)
            {
                _logger.LogWarning("[TvtDatabase] Access denied for user {UserId} to database {DatabaseId} (path: {Path})",
                    user?.Compteur, databaseId, fullPath);
                return new DatabaseAccessResult
                {
                    HasAccess = false,
                    ErrorMessage = modeWrite ? "Write access denied" : "Access denied"
                };
            }

            // Build full file path - fullPath already includes subfolders like "Bureau/test.xml"
            var databaseDir = Path.Combine(_configuration.MediasDir, "misc", "Databases");
            // Backslashes in the stored path are converted to the platform separator, so
            // "Shop\menu.xml" becomes MediasDir/misc/Databases/Shop/menu.xml, and dbName becomes
            // "menu".
            var filePath = Path.Combine(databaseDir, fullPath.Replace('\\', Path.DirectorySeparatorChar));
            var dbName = Path.GetFileNameWithoutExtension(fullPath);

            _logger.LogInformation("[TvtDatabase] Access granted - DatabaseName: {DatabaseName}, RelativePath: {RelativePath}, AbsolutePath: {AbsolutePath}",
                dbName, fullPath, filePath);

            return new DatabaseAccessResult
            {
                HasAccess = true,
                FilePath = filePath,
                DatabaseName = dbName
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TvtDatabase] Error verifying access to database {DatabaseId}", databaseId);
            return new DatabaseAccessResult
            {
                HasAccess = false,
                ErrorMessage = $"Error verifying access: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for any exception thrown while loading, after
    /// logging it. Callers treat null as a failure to load the database file.
    /// </summary>
    private myXML? LoadXmlFile(string filePath)
    {
        try
        {
            if (!System.IO.File.Exists(filePath))
            {
                _logger.LogWarning("Database file not found: {FilePath}", filePath);
                return null;
            }

            var xmlData = new myXML();
            // The value returned is whatever loadMyXML returns, not the instance created on the
            // line above.
            return xmlData.loadMyXML(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading XML file: {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// The row count is taken from the first field. var1 is reported as the auto-increment counter,
    /// and var1 to var5, stored as strings, read as 0 when they do not parse. Null params become
    /// "". The extended block is built only when requested.
    /// </summary>
    private TvtDatabaseMetadataResult MapMetadata(myXML xmlData, bool includeAllMetadata = false)
    {
        // Use first field (typically 'id') to count records
        int recordCount = xmlData.fields.Count > 0 && xmlData.fields[0].records != null
            ? xmlData.fields[0].records.Count
            : 0;

        var result = new TvtDatabaseMetadataResult
        {
            Title = xmlData.title,
            TypeBdd = xmlData.typeBDD,
            TypeVue = xmlData.typeVue,
            RowHeight = xmlData.rowHeight,
            MaxWidth = xmlData.maxWidth,
            AutoIncrementCounter = int.TryParse(xmlData.var1, out int counter) ? counter : 0,
            Var2 = int.TryParse(xmlData.var2, out int v2) ? v2 : 0,
            Var3 = int.TryParse(xmlData.var3, out int v3) ? v3 : 0,
            Var4 = int.TryParse(xmlData.var4, out int v4) ? v4 : 0,
            Var5 = int.TryParse(xmlData.var5, out int v5) ? v5 : 0,
            OptionsFlag = xmlData.flag1,
            Flag2 = xmlData.flag2,
            Param1 = xmlData.param1 ?? "",
            Param2 = xmlData.param2 ?? "",
            Param3 = xmlData.param3 ?? "",
            SpecialType = xmlData.specialType,
            RecordCount = recordCount
        };

        // Add extended metadata if requested
        if (includeAllMetadata)
        {
            // Ensure metadata is loaded
            xmlData.metArgument();

            // Null string properties are mapped to "", so clients receive empty strings instead of
            // nulls in the extended block.
            result.Extended = new TvtDatabaseExtendedMetadataResult
            {
                ScreenType = xmlData.screenType,
                ScreenWidth = xmlData.screenWidth,
                ScreenHeight = xmlData.screenHeight,
                CanvaType = xmlData.canvaType,
                BackgroundColor = xmlData.backgroundColor ?? "",
                Theme = xmlData.theme ?? "",
                ThemeId = xmlData.themeId,
                ModelSource = xmlData.modelSource ?? "",
                ModelId = xmlData.modelId,
                SoundLevel = xmlData.soundLevel,
                SynchroParams = xmlData.synchroParams ?? "",
                WeightList = xmlData.weightList ?? "",
                TvtCond = xmlData.tvtcond ?? "",
                SpecialTypeParameter = xmlData.specialTypeParameter ?? "",
                PublishedDate = xmlData.publishedDate ?? "",
                StartDate = xmlData.startDate ?? "",
                EndDate = xmlData.endDate ?? "",
                PlayListIds = xmlData.playListIds ?? "",
                OPType = xmlData.OPType ?? "",
                Hairdressers = xmlData.Hairdressers ?? ""
            };
        }

        return result;
    }

    private List<TvtFieldDefinitionResult> MapFieldDefinitions(myXML xmlData)
    {
        var definitions = new List<TvtFieldDefinitionResult>();
        for (int i = 0; i < xmlData.fields.Count; i++)
        {
            var f = xmlData.fields[i];
            // A type code that does not parse is treated as 0 (String), matching how the record
            // methods read types.
            int fieldType = int.TryParse(f.type, out int ft) ? ft : 0;
            // Zero or empty list and table options are returned as null, meaning "not set".
            // DisplayOrder is the field's position in the file, and position 0 is the one the
            // record operations read as the id.
            definitions.Add(new TvtFieldDefinitionResult
            {
                Name = f.name,
                Type = fieldType,
                TypeName = fieldType >= 0 && fieldType < FieldTypeNames.Length ? FieldTypeNames[fieldType] : "Unknown",
                ColumnTitle = f.columnTitle,
                ColumnWidth = f.columnWidth,
                ColumnMinWidth = f.columnMinWidth,
                DefaultValue = f.defaultValue,
                NotVisibleTvt = f.notVisibleTVT,
                NotVisibleWeb = f.notVisibleWEB,
                NotEditWeb = f.notEditWEB,
                HideColumnWeb = f.hideColumnWEB,
                Heritage = f.heritage,
                Obligatoire = f.obligatoire,
                NumList = f.numList > 0 ? f.numList : null,
                TableId = f.tableID > 0 ? f.tableID : null,
                TableName = !string.IsNullOrEmpty(f.tableName) ? f.tableName : null,
                TableField = !string.IsNullOrEmpty(f.tableField) ? f.tableField : null,
                DisplayOrder = i
            });
        }
        return definitions;
    }

    private List<TvtRecordResult> MapRecords(myXML xmlData)
    {
        var records = new List<TvtRecordResult>();

        if (xmlData.fields.Count == 0 || xmlData.fields[0].records == null)
            return records;

        // The number of rows comes from the first field alone. Other fields with fewer records
        // simply leave those keys out of the affected rows, as handled in MapSingleRecord.
        int numRows = xmlData.fields[0].records.Count;

        for (int i = 0; i < numRows; i++)
        {
            records.Add(MapSingleRecord(xmlData, i));
        }

        return records;
    }

    /// <summary>
    /// Builds one row by reading the same index from every field and converting it by type. id and
    /// tvtorder are stored as plain values. Every other field is wrapped with its record's id,
    /// which is why filtering and sorting go through GetFieldValue.
    /// </summary>
    private TvtRecordResult MapSingleRecord(myXML xmlData, int index)
    {
        var record = new TvtRecordResult();

        foreach (var field in xmlData.fields)
        {
            // A field whose list is null or too short for this index is left out of the row
            // instead of causing an error.
            if (field.records != null && index < field.records.Count)
            {
                var rec = field.records[index];
                int fieldType = int.TryParse(field.type, out int ft) ? ft : 0;

                // Convert value based on field type
                object? value = ConvertStringToTypedValue(rec.val, fieldType);

                // For id and tvtorder fields, return plain value
                // For user fields, return object with value and id
                if (field.name == "id" || field.name == "tvtorder")
                {
                    record[field.name] = value;
                }
                else
                {
                    // Return object with value and record id for editing
                    record[field.name] = new TvtFieldValueWithId { Value = value, Id = rec.id };
                }
            }
        }

        return record;
    }

    /// <summary>
    /// Accepts both shapes that MapSingleRecord produces and returns the plain value, so
    /// comparisons in GetRecordsAsync treat wrapped and unwrapped fields the same way.
    /// </summary>
    private object? GetFieldValue(object? fieldData)
    {
        // Handle both plain values and TvtFieldValueWithId
        if (fieldData is TvtFieldValueWithId wrapped)
        {
            return wrapped.Value;
        }
        return fieldData;
    }

    /// <summary>
    /// Turns stored text into a typed value for the response. null and "" are returned unchanged.
    /// For integer, decimal and date codes, text that does not parse is returned as the original
    /// string, so "abc" in an integer field stays "abc".
    /// </summary>
    private object? ConvertStringToTypedValue(string? value, int fieldType)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        switch (fieldType)
        {
            case 1: // Integer
                if (int.TryParse(value, out int intVal))
                    return intVal;
                break;
            case 2: // Decimal
                if (decimal.TryParse(value, out decimal decVal))
                    return decVal;
                break;
            case 3: // Boolean
                // Booleans never fall back to text: "True" in any case or "1" gives true, and
                // anything else, such as "yes", gives false.
                return value.Equals("True", StringComparison.OrdinalIgnoreCase) || value == "1";
            case 4: // Date
                if (DateTime.TryParse(value, out DateTime dateVal))
                    return dateVal;
                break;
        }

        return value;
    }

    /// <summary>
    /// Turns an incoming value into the text stored in a record, and null becomes "". JSON elements
    /// are converted by their own kind regardless of the field type, and other values are converted
    /// by the field type.
    /// </summary>
    private string ConvertValueToString(object? value, int fieldType)
    {
        if (value == null)
            return "";

        // Handle JsonElement (from JSON API)
        if (value is System.Text.Json.JsonElement jsonElement)
        {
            switch (jsonElement.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    return jsonElement.GetString() ?? "";
                case System.Text.Json.JsonValueKind.Number:
                    // Numbers keep their exact JSON text, so 3.50 is stored as "3.50" and not
                    // reformatted.
                    return jsonElement.GetRawText();
                case System.Text.Json.JsonValueKind.True:
                    return "True";
                case System.Text.Json.JsonValueKind.False:
                    return "False";
                case System.Text.Json.JsonValueKind.Null:
                case System.Text.Json.JsonValueKind.Undefined:
                    return "";
                default:
                    return jsonElement.GetRawText();
            }
        }

        // Handle regular .NET types
        switch (fieldType)
        {
            // A real bool becomes "True" or "False", the same spelling the JSON true and false
            // branches produce and that ConvertStringToTypedValue reads back.
            case 3: // Boolean
                if (value is bool bVal)
                    return bVal ? "True" : "False";
                return value.ToString() ?? "";
            case 4: // Date
                if (value is DateTime dtVal)
                    return dtVal.ToString("yyyy-MM-dd HH:mm:ss");
                return value.ToString() ?? "";
            default:
                return value.ToString() ?? "";
        }
    }

    #endregion
}
