using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;
using NorraRia.Models.ViewBag;
using FenleVia.Models;
using FenleVia.Models.DTOs.TvtDatabase;

namespace FenleVia.Controllers.Playlist;

/// <summary>
/// Every action requires an authenticated caller through [Authorize]. The TVT endpoints also check
/// the view bag through IsUserAuthenticated before touching the database service.
/// </summary>
[ApiController]
[Route("Playlist")]
[Authorize]
public class PlaylistController : GenericMediaController
{
    private readonly IScheduleLevelsService _scheduleLevelsService;
    private readonly IDeviceRepository _deviceRepository;
    private readonly IDeviceStateRepository _deviceStateRepository;
    private readonly ITvtDatabaseService _tvtDatabaseService;

    public PlaylistController(
        IViewBagService viewBagService,
        ILogger<PlaylistController> logger,
        IMediaService mediaService,
        IScheduleLevelsService scheduleLevelsService,
        IDeviceRepository deviceRepository,
        IDeviceStateRepository deviceStateRepository,
        ITvtDatabaseService tvtDatabaseService)
        : base(viewBagService, logger, mediaService, 5, "Playlist", null)
    {
        _scheduleLevelsService = scheduleLevelsService;
        _deviceRepository = deviceRepository;
        _deviceStateRepository = deviceStateRepository;
        // Only this dependency is null-checked at construction. The others are stored as given.
        _tvtDatabaseService = tvtDatabaseService ?? throw new ArgumentNullException(nameof(tvtDatabaseService));
    }

    /// <summary>
    /// Gets device state for all devices assigned to a specific playlist.
    /// Automatically resolves the schedule level from the playlist path and fetches device states.
    /// </summary>
    /// <param name="playlistId">The ID of the playlist.</param>
    /// <returns>
    /// A list of device states for all devices assigned to the playlist, including:
    /// DeviceId, DeviceType, DeviceName, LastUpdateTime, Status (Green/Orange/Red),
    /// and StatusReason (explanation of the status).
    /// </returns>
    /// <response code="200">Returns device states for all devices using this playlist</response>
    /// <response code="400">If the playlistId parameter is invalid</response>
    /// <response code="401">If the user is not authenticated</response>
    /// <response code="404">If the playlist is not found or no devices use it</response>
    /// <response code="500">If an internal server error occurs</response>
    [HttpGet("GetDeviceStateFromPlaylistId")]
    [ProducesResponseType(typeof(DeviceStateResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 500)]
    public async Task<IActionResult> GetDeviceStateFromPlaylistId([FromQuery] int playlistId)
    {
        // Any exception from the services or repositories becomes a generic 500. The details go
        // only to the log.
        try
        {
            var viewBag = await _viewBagService.GetViewBagAsync();
            
            // A null view bag or an empty email means there is no signed-in user context, giving
            // 401. A missing TVT user for a known email is reported as 404 instead.
            if (viewBag == null || viewBag.userEmail == "")
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: No user context found");
                return Unauthorized(new ErrorResponse("User context not found"));
            }

            if (viewBag.tvtUser == null)
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: No TVT user found for {Email}", viewBag.userEmail);
                return NotFound(new ErrorResponse("No TVT user information found"));
            }

            // The id is validated only after the user checks, so an unauthenticated caller gets
            // 401 even for playlistId 0.
            if (playlistId <= 0)
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: Invalid playlistId: {PlaylistId}", playlistId);
                return BadRequest(new ErrorResponse("A valid playlistId must be provided"));
            }

            // The company id comes from the service configuration, not from the user, and scopes
            // the schedule level lookup.
            int iCompanyId = _viewBagService.Configuration.CompanyId;

            // Step 1: Get the playlist full path using MediaService
            string playlistPath = await _mediaService.GetMediaFullPathAsync(playlistId);
            
            // An empty path covers both an unknown id and a playlist the user may not see, so both
            // give the same 404.
            if (string.IsNullOrWhiteSpace(playlistPath))
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: Playlist not found or access denied for ID {PlaylistId}", playlistId);
                return NotFound(new ErrorResponse($"Playlist with ID {playlistId} not found or access denied"));
            }

            // Remove "databases\" prefix if present
            string sPrefix = @"databases\";
            // The prefix is compared case-insensitively and only at the start, e.g.
            // "Databases\x-Tvt.mdb" becomes "x-Tvt.mdb". The backslash is literal, so a path
            // written with forward slashes keeps its prefix. The stripped path is what the
            // schedule level lookup below receives and what the response echoes.
            if (playlistPath.ToLower().StartsWith(sPrefix))
            {
                playlistPath = playlistPath.Substring(sPrefix.Length);
            }

            _logger.LogInformation("GetDeviceStateFromPlaylistId: Found playlist path '{Path}' for ID {PlaylistId}", playlistPath, playlistId);

            // Step 2: Resolve schedule level ID from the playlist path
            int scheduleLevelId = await _scheduleLevelsService.GetScheduleLevelIdFromPathAsync(playlistPath, iCompanyId, viewBag.tvtUser);
            
            // -1 is the value the lookup returns when it cannot resolve a level. It is answered
            // with 404, like a missing playlist.
            if (scheduleLevelId == -1)
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: Could not resolve schedule level from path '{Path}'", playlistPath);
                return NotFound(new ErrorResponse($"Could not resolve schedule level from path '{playlistPath}'"));
            }

            // Step 3: Find all devices assigned to this schedule level
            var devices = await _deviceRepository.FindByScheduleLevelAsync(scheduleLevelId);
            
            // Having no devices is not an error. It returns 200 with an empty list and zeroed
            // summary, which differs from the 404 the XML docs mention.
            if (devices == null || !devices.Any())
            {
                _logger.LogInformation("GetDeviceStateFromPlaylistId: No devices found for schedule level {LevelId}", scheduleLevelId);
                return Ok(new DeviceStateResponse
                {
                    PlaylistId = playlistId,
                    PlaylistPath = playlistPath,
                    ScheduleLevelId = scheduleLevelId,
                    Devices = new List<DeviceStateDto>(),
                    Summary = new { Total = 0, Green = 0, Orange = 0, Red = 0 },
                    RetrievedAt = DateTime.UtcNow,
                    Message = "No devices found for this playlist"
                });
            }

            _logger.LogInformation("GetDeviceStateFromPlaylistId: Found {Count} devices for schedule level {LevelId}", devices.Count, scheduleLevelId);

            // Step 4: For each device, get its state and calculate status
            var deviceStates = new List<DeviceStateDto>();

            // One state query per device, awaited one after another, so the response time grows
            // with the number of devices on the level.
            foreach (var device in devices)
            {
                var deviceState = await _deviceStateRepository.GetDeviceStateFullAsync(device.Id);
                
                // The DTO starts as Red with "Diffuseur non connecté" and SecondsSinceLastUpdate
                // 0. A device with no state row keeps these values, so it is counted as Red in the
                // summary and in the offline log. LastUpdateTime stays null in that case.
                var stateDto = new DeviceStateDto
                {
                    DeviceId = device.Id,
                    DeviceType = deviceState?.Extra?.DeviceType ?? 0,
                    DeviceName = device.Name,
                    LastUpdateTime = deviceState?.LastUpdateTime,
                    SecondsSinceLastUpdate = 0,
                    Status = "Red",
                    StatusReason = "Diffuseur non connecté"
                };

                if (deviceState != null)
                {
                    var now = DateTime.UtcNow;
                    // Elapsed whole seconds since the device last reported, e.g. a report 45.9 s
                    // ago gives 45. If LastUpdateTime lies in the future, the value is negative
                    // and the device counts as Green.
                    var secondsSinceLastUpdate = (int)(now - deviceState.LastUpdateTime).TotalSeconds;
                    stateDto.SecondsSinceLastUpdate = secondsSinceLastUpdate;

                    // Determine status based on rules
                    if (!string.IsNullOrEmpty(deviceState.ErrorState) && deviceState.ErrorState != "OK")
                    {
                        stateDto.Status = "Red";
                        stateDto.StatusReason = $"Erreur: {deviceState.ErrorState}";
                    }
                    else if (secondsSinceLastUpdate > 300)
                    {
                        stateDto.Status = "Red";
                        stateDto.StatusReason = "Hors ligne depuis plus de 5 minutes";
                    }
                    else if (secondsSinceLastUpdate > 30)
                    {
                        stateDto.Status = "Orange";
                        stateDto.StatusReason = "Connexion intermittente";
                    }
                    else
                    {
                        stateDto.Status = "Green";
                        stateDto.StatusReason = "En ligne";
                    }
                }

                deviceStates.Add(stateDto);
            }

            // Calculate summary
            var summary = new
            {
                Total = deviceStates.Count,
                Green = deviceStates.Count(d => d.Status == "Green"),
                Orange = deviceStates.Count(d => d.Status == "Orange"),
                Red = deviceStates.Count(d => d.Status == "Red")
            };

            // Find devices with issues
            var offlineDevices = deviceStates.Where(d => d.Status == "Red").ToList();
            if (offlineDevices.Any())
            {
                _logger.LogWarning("GetDeviceStateFromPlaylistId: Devices offline for playlist {PlaylistId}: {DeviceIds}",
                    playlistId,
                    string.Join(", ", offlineDevices.Select(d => d.DeviceId)));
            }

            _logger.LogInformation("GetDeviceStateFromPlaylistId: Successfully retrieved state for {Count} devices. Green: {Green}, Orange: {Orange}, Red: {Red}",
                deviceStates.Count, summary.Green, summary.Orange, summary.Red);

            return Ok(new DeviceStateResponse
            {
                PlaylistId = playlistId,
                PlaylistPath = playlistPath,
                ScheduleLevelId = scheduleLevelId,
                Devices = deviceStates,
                Summary = summary,
                RetrievedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetDeviceStateFromPlaylistId: {Message}", ex.Message);
            return StatusCode(500, new ErrorResponse("An error occurred while retrieving device state"));
        }
    }

    //#################################
    //#       TVT DATABASE API        #
    //#################################

    /// <summary>
    /// Creates a new TVT playlist database.
    /// </summary>
    /// <remarks>
    /// Create a new "-Tvt" database (playlist) at the root level.
    /// This creates an empty playlist that can be populated with records (slides).
    /// 
    /// ## Request Example
    /// ```json
    /// {
    ///     "name": "my-playlist-Tvt",
    ///     "title": "My Playlist"
    /// }
    /// ```
    /// 
    /// ## Response Example
    /// ```json
    /// {
    ///     "success": true,
    ///     "playlistLevelId": 6,
    ///     "masterDbId": 5,
    ///     "name": "my-playlist-Tvt",
    ///     "title": "My Playlist"
    /// }
    /// ```
    /// 
    /// ## Field Descriptions
    /// - `PlaylistLevelId`: API identifier for the created playlist (use this for subsequent API calls)
    /// - `MasterDbId`: Internal TVT database ID (for reference only)
    /// - `Name`: Database name (must be unique, typically ends with "-Tvt")
    /// - `Title`: Display title for the playlist
    /// 
    /// ## Notes
    /// - The playlist is created at the root level of the schedule hierarchy
    /// - The full path will be: databases/{name}.mdb (e.g., databases/my-playlist-Tvt.mdb)
    /// </remarks>
    /// <param name="request">Playlist creation parameters</param>
    /// <response code="201">Playlist created successfully</response>
    /// <response code="400">Invalid request (missing name, invalid format)</response>
    /// <response code="401">Unauthorized - valid token required</response>
    /// <response code="403">Forbidden - no permission to create playlist</response>
    /// <response code="404">Parent database not found</response>
    [HttpPost]
    [ProducesResponseType(typeof(TvtPlaylistCreateResultDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> CreatePlaylist([FromBody] TvtPlaylistCreateDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        // This check repeats at the start of every TVT action. When it fails, authError holds the
        // response to return, so the null-forgiving operator relies on that out contract.
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // ParentId and Title are passed through unchecked. Only Name is required here.
        if (request == null || string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(new { message = "Name is required" });
        }

        var result = await _tvtDatabaseService.CreatePlaylistAsync(
            vb.tvtUser!,
            request.ParentId,
            request.Name,
            request.Title);

        // Service failures are mapped to HTTP codes by substring. A message containing "not found"
        // gives 404, one containing "denied" gives 403, and anything else gives 400. The order
        // matters when a message contains both, and rewording service messages changes the status
        // code. ErrorMessage is dereferenced without a null check whenever Success is false.
        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        var response = new TvtPlaylistCreateResultDto
        {
            Success = true,
            PlaylistLevelId = result.PlaylistLevelId,
            MasterDbId = result.MasterDbId,
            Name = result.Name,
            Title = result.Title
        };

        // The Location header points at the schema route using MasterDbId, not PlaylistLevelId.
        return CreatedAtAction(
            nameof(GetPlaylistSchema),
            new { id = result.MasterDbId },
            response);
    }

    /// <summary>
    /// Gets the schema (structure and metadata) of a playlist database.
    /// </summary>
    /// <remarks>
    /// Retrieves the complete database schema including field definitions and metadata.
    /// Use this to understand the database structure and available fields.
    /// 
    /// ## Response Example
    /// ```json
    /// {
    ///     "id": 5,
    ///     "name": "-Tvt",
    ///     "metadata": {
    ///         "title": "Main Playlist",
    ///         "typeBdd": "Common",
    ///         "typeVue": "Column",
    ///         "rowHeight": 50,
    ///         "maxWidth": 200,
    ///         "autoIncrementCounter": 20,
    ///         "recordCount": 5
    ///     },
    ///     "fields": [
    ///         {
    ///             "name": "ID",
    ///             "type": "Double",
    ///             "typeName": "Numérique",
    ///             "columnTitle": "ID",
    ///             "columnWidth": 50,
    ///             "columnMinWidth": 25,
    ///             "defaultValue": null,
    ///             "notVisibleTvt": "False",
    ///             "notVisibleWeb": "False",
    ///             "notEditWeb": "True",
    ///             "hideColumnWeb": "False",
    ///             "heritage": "",
    ///             "obligatoire": false,
    ///             "numList": "1",
    ///             "tableId": -1,
    ///             "tableName": "",
    ///             "tableField": "",
    ///             "displayOrder": 1
    ///         }
    ///     ]
    /// }
    /// ```
    /// 
    /// ## Field Descriptions (DatabaseMetadata)
    /// - `title`: Display title of the playlist
    /// - `typeBdd`: Database type (e.g., "Common", "Simple")
    /// - `typeVue`: View type (e.g., "Column" for playlist editing)
    /// - `rowHeight`: Default row height in pixels (read-only from server)
    /// - `maxWidth`: Maximum column width in pixels
    /// - `autoIncrementCounter`: Next available ID for new rows
    /// - `recordCount`: Current number of rows in the playlist
    /// 
    /// ## Field Descriptions (DatabaseFieldDto)
    /// - `name`: Field name (e.g., "ID", "Fichier", "Texte RSS")
    /// - `type`: Field data type (Text, Numeric, Boolean, Date)
    /// - `typeName`: Display type name
    /// - `columnTitle`: Column header title
    /// - `columnWidth`: Column width in pixels
    /// - `columnMinWidth`: Minimum column width
    /// - `defaultValue`: Default field value
    /// - `notVisibleTvt`: Set to "True" to hide in Windows UI
    /// - `notVisibleWeb`: Set to "True" to hide from web UI
    /// - `notEditWeb`: Set to "True" to prevent web editing
    /// - `hideColumnWeb`: Set to "True" to hide column from web grid
    /// - `heritage`: Inheritance code (A=auto, B=backup, D=down limit, U=up limit)
    /// - `obligatoire`: Indicates if field is required
    /// - `numList`: Display order/priority (used in restricted views)
    /// - `tableId`: Referenced table ID (-1 if none)
    /// - `tableName`: Referenced table name (for Many-to-Many relationships)
    /// - `tableField`: Referenced field name
    /// - `displayOrder`: Display order in the grid
    /// </remarks>
    /// <param name="id">Playlist ID (from Database.Id in company map)</param>
    /// <response code="200">Returns the database schema</response>
    /// <response code="401">Unauthorized - valid token required</response>
    /// <response code="403">Forbidden - no permission to access this playlist</response>
    /// <response code="404">Playlist not found</response>
    [HttpGet("{id}/Data/Schema")]
    [ProducesResponseType(typeof(TvtDatabaseSchemaDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetPlaylistSchema(int id)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // false is passed as the third argument to GetSchemaAsync.
        var result = await _tvtDatabaseService.GetSchemaAsync(vb.tvtUser!, id, false);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        return Ok(MapToSchemaDto(result));
    }

    /// <summary>
    /// Gets records (slides) from a playlist database with pagination and filtering.
    /// </summary>
    /// <remarks>
    /// Retrieves records from a playlist with support for pagination, sorting, and search filtering.
    /// 
    /// ## Request Example
    /// ```http
    /// GET /Playlist/5/Data/Records?page=1&pageSize=20&sortBy=ID&sortDirection=desc&filter=Sample
    /// ```
    /// 
    /// ## Response Example
    /// ```json
    /// {
    ///     "databaseId": 5,
    ///     "databaseName": "-Tvt",
    ///     "records": [
    ///         {
    ///             "ID": 1,
    ///             "Delais": "5",
    ///             "№№": "1",
    ///             "Recherche URL": "NULL",
    ///             "Titre": "Sample-Slide",
    ///             "URL": "D:/Videos/sample/image001.jpg",
    ///             "Titre du message": ""
    ///         }
    ///     ],
    ///     "totalCount": 6,
    ///     "page": 1,
    ///     "pageSize": 20,
    ///     "totalPages": 1,
    ///     "hasNextPage": false,
    ///     "hasPreviousPage": false,
    ///     "fields": [
    ///         {
    ///             "name": "ID",
    ///             "type": "Double",
    ///             "typeName": "Numérique",
    ///             "columnTitle": "ID",
    ///             "columnWidth": 50,
    ///             "columnMinWidth": 25,
    ///             "defaultValue": null,
    ///             "notVisibleTvt": "False",
    ///             "notVisibleWeb": "False",
    ///             "notEditWeb": "True",
    ///             "hideColumnWeb": "False",
    ///             "heritage": "",
    ///             "numList": "1",
    ///             "isPrimaryKey": true,
    ///             "displayOrder": 1
    ///         }
    ///     ]
    /// }
    /// ```
    /// 
    /// ## Pagination Fields
    /// - `totalCount`: Total number of records (before pagination)
    /// - `page`: Current page number (1-based)
    /// - `pageSize`: Number of records per page
    /// - `totalPages`: Total number of pages
    /// - `hasNextPage`: Whether there are more pages after current
    /// - `hasPreviousPage`: Whether there are pages before current
    /// 
    /// ## Field Metadata
    /// - `name`: Field name (matches record dictionary keys)
    /// - `type`: Field data type (Text, Numeric, Boolean, Date)
    /// - `typeName`: Display type name (Numérique, Texte, Booléen, Date)
    /// - `columnTitle`: User-friendly column header
    /// - `columnWidth`: Default column width in pixels
    /// - `columnMinWidth`: Minimum column width
    /// - `defaultValue`: Default value for new records
    /// - `notVisibleTvt`: Field hidden in Windows UI ("True" or "False")
    /// - `notVisibleWeb`: Field hidden in web UI ("True" or "False")
    /// - `notEditWeb`: Field cannot be edited via web ("True" or "False")
    /// - `hideColumnWeb`: Column hidden in web grid ("True" or "False")
    /// - `heritage`: Inheritance code (A=auto, B=backup, D=down limit, U=up limit)
    /// - `obligatoire`: Whether field is required
    /// - `numList`: Display order/priority in restricted views
    /// - `isPrimaryKey`: Whether this is the primary key field
    /// - `displayOrder`: Display order in the grid
    /// </remarks>
    /// <param name="id">Playlist ID</param>
    /// <param name="page">Page number (default: 1)</param>
    /// <param name="pageSize">Records per page (default: 50)</param>
    /// <param name="sortBy">Field name to sort by (default: "tvtorder")</param>
    /// <param name="sortDirection">Sort direction: asc or desc (default: asc)</param>
    /// <param name="filter">Search text to filter records</param>
    /// <param name="includeFields">Include field definitions in response (default: false)</param>
    /// <response code="200">Returns paginated records</response>
    /// <response code="401">Unauthorized</response>
    /// <response code="403">Forbidden</response>
    /// <response code="404">Playlist not found</response>
    [HttpGet("{id}/Data/Records")]
    [ProducesResponseType(typeof(TvtRecordListResponseDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetPlaylistRecords(
        int id,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string? sortBy = "tvtorder",
        [FromQuery] string? sortDirection = "asc",
        [FromQuery] string? filter = null,
        [FromQuery] bool includeFields = false)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // page, pageSize, sort and filter values are forwarded unchanged, so range checks such as
        // page < 1 or pageSize 0 are left to the service. The paging fields in the response are
        // the service's values, not the query values.
        var result = await _tvtDatabaseService.GetRecordsAsync(
            vb.tvtUser!, id, page, pageSize, sortBy, sortDirection, filter, includeFields);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        var response = new TvtRecordListResponseDto
        {
            DatabaseId = result.DatabaseId,
            DatabaseName = result.DatabaseName,
            Records = result.Records.Select(r =>
            {
                var dto = new TvtRecordDto();
                foreach (var kvp in r) dto[kvp.Key] = kvp.Value;
                return dto;
            }).ToList(),
            TotalCount = result.TotalCount,
            Page = result.Page,
            PageSize = result.PageSize,
            TotalPages = result.TotalPages,
            HasNextPage = result.HasNextPage,
            HasPreviousPage = result.HasPreviousPage,
            Fields = includeFields && result.Fields != null
                ? result.Fields.Select(MapToFieldDefinitionDto).ToList()
                : null
        };

        return Ok(response);
    }

    /// <summary>
    /// Gets a single record by ID from a playlist.
    /// </summary>
    [HttpGet("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(typeof(TvtRecordDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetPlaylistRecord(int id, int recordId)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        var result = await _tvtDatabaseService.GetRecordAsync(vb.tvtUser!, id, recordId);

        // A null result alone stands for not found. This action never returns 403, unlike the
        // others.
        if (result == null)
            return NotFound(new { message = $"Record {recordId} not found in playlist {id}" });

        var dto = new TvtRecordDto();
        foreach (var kvp in result) dto[kvp.Key] = kvp.Value;

        return Ok(dto);
    }

    /// <summary>
    /// Creates a new record in a playlist.
    /// </summary>
    [HttpPost("{id}/Data/Records")]
    [ProducesResponseType(typeof(TvtRecordOperationResultDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> CreatePlaylistRecord(
        int id,
        [FromBody] TvtRecordCreateDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // An empty Values dictionary passes this check. Only a missing body or a null Values is
        // rejected.
        if (request == null || request.Values == null)
        {
            return BadRequest(new { message = "Values are required" });
        }

        var result = await _tvtDatabaseService.CreateRecordAsync(
            vb.tvtUser!, id, request.Values, request.InsertAtOrder);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            // Validation errors are sent only after the not-found and denied checks. A message
            // containing those words therefore hides the per-field errors.
            if (result.ValidationErrors != null && result.ValidationErrors.Count > 0)
                return BadRequest(new { message = result.ErrorMessage, errors = result.ValidationErrors });
            return BadRequest(new { message = result.ErrorMessage });
        }

        TvtRecordDto? recordDto = null;
        if (result.Record != null)
        {
            recordDto = new TvtRecordDto();
            foreach (var kvp in result.Record) recordDto[kvp.Key] = kvp.Value;
        }

        var response = new TvtRecordOperationResultDto
        {
            Success = true,
            Record = recordDto
        };

        // Without a returned record the 201 is sent without a Location header.
        var newRecordId = recordDto?["id"];
        if (newRecordId == null)
            return StatusCode(201, response);
        return CreatedAtAction(
            nameof(GetPlaylistRecord),
            new { id, recordId = newRecordId },
            response);
    }

    /// <summary>
    /// Updates an existing record in a playlist.
    /// </summary>
    [HttpPut("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(typeof(TvtRecordOperationResultDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UpdatePlaylistRecord(
        int id,
        int recordId,
        [FromBody] TvtRecordUpdateDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        if (request == null || request.Values == null)
        {
            return BadRequest(new { message = "Values are required" });
        }

        var result = await _tvtDatabaseService.UpdateRecordAsync(
            vb.tvtUser!, id, recordId, request.Values);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            if (result.ValidationErrors != null && result.ValidationErrors.Count > 0)
                return BadRequest(new { message = result.ErrorMessage, errors = result.ValidationErrors });
            return BadRequest(new { message = result.ErrorMessage });
        }

        TvtRecordDto? recordDto = null;
        if (result.Record != null)
        {
            recordDto = new TvtRecordDto();
            foreach (var kvp in result.Record) recordDto[kvp.Key] = kvp.Value;
        }

        var response = new TvtRecordOperationResultDto
        {
            Success = true,
            Record = recordDto
        };

        return Ok(response);
    }

    /// <summary>
    /// Deletes a record from a playlist.
    /// </summary>
    [HttpDelete("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DeletePlaylistRecord(int id, int recordId)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        var result = await _tvtDatabaseService.DeleteRecordAsync(vb.tvtUser!, id, recordId);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        return Ok(new { success = true, message = "Record deleted successfully" });
    }

    /// <summary>
    /// Deletes multiple records from a playlist (bulk delete).
    /// </summary>
    [HttpPost("{id}/Data/Records/bulk-delete")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> BulkDeletePlaylistRecords(
        int id,
        [FromBody] TvtRecordBulkDeleteDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        if (request == null)
        {
            return BadRequest(new { message = "Request body is required" });
        }

        TvtDatabaseOperationResult result;

        // DeleteAll takes priority, so RecordIds is ignored when it is set. An empty id list
        // without DeleteAll is rejected before any service call.
        if (request.DeleteAll)
        {
            result = await _tvtDatabaseService.DeleteAllRecordsAsync(vb.tvtUser!, id);
        }
        else if (request.RecordIds == null || request.RecordIds.Count == 0)
        {
            return BadRequest(new { message = "RecordIds are required when DeleteAll is false" });
        }
        else
        {
            result = await _tvtDatabaseService.DeleteRecordsAsync(vb.tvtUser!, id, request.RecordIds);
        }

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        // deletedCount reports the service's AffectedCount, which may be lower than the number of
        // ids sent.
        return Ok(new { success = true, deletedCount = result.AffectedCount });
    }

    /// <summary>
    /// Moves a record up or down in the playlist order.
    /// </summary>
    [HttpPost("{id}/Data/Records/{recordId}/Move")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> MovePlaylistRecord(
        int id,
        int recordId,
        [FromBody] TvtRecordMoveDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // Direction is only checked for presence here. Its accepted values are decided by
        // MoveRecordAsync, and it is echoed back in the success message.
        if (request == null || string.IsNullOrWhiteSpace(request.Direction))
        {
            return BadRequest(new { message = "Direction is required" });
        }

        var result = await _tvtDatabaseService.MoveRecordAsync(vb.tvtUser!, id, recordId, request.Direction);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        return Ok(new { success = true, message = $"Record moved {request.Direction}" });
    }

    /// <summary>
    /// Sets the display order of records in the playlist.
    /// </summary>
    [HttpPut("{id}/Data/Records/Order")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetPlaylistRecordsOrder(
        int id,
        [FromBody] TvtRecordsOrderDto request)
    {
        myViewBag vb = await GetViewBagAsync();
        if (!IsUserAuthenticated(vb, out var authError))
            return authError!;

        // An empty list is rejected. The list order is passed to SetRecordsOrderAsync as given.
        if (request == null || request.RecordIds == null || request.RecordIds.Count == 0)
        {
            return BadRequest(new { message = "RecordIds are required" });
        }

        var result = await _tvtDatabaseService.SetRecordsOrderAsync(vb.tvtUser!, id, request.RecordIds);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { message = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { message = result.ErrorMessage });
            return BadRequest(new { message = result.ErrorMessage });
        }

        return Ok(new { success = true, updatedCount = result.AffectedCount });
    }

    //#################################
    //#         HELPER METHODS        #
    //#################################

    private TvtDatabaseSchemaDto MapToSchemaDto(TvtDatabaseSchemaResult result)
    {
        // A null Metadata stays null, but null Fields becomes an empty list, so clients always get
        // an array of fields.
        return new TvtDatabaseSchemaDto
        {
            Id = result.Id,
            Name = result.Name,
            Metadata = result.Metadata == null ? null : new TvtDatabaseMetadataDto
            {
                Title = result.Metadata.Title,
                TypeBdd = result.Metadata.TypeBdd,
                TypeVue = result.Metadata.TypeVue,
                RowHeight = result.Metadata.RowHeight,
                MaxWidth = result.Metadata.MaxWidth,
                AutoIncrementCounter = result.Metadata.AutoIncrementCounter,
                RecordCount = result.Metadata.RecordCount
            },
            Fields = result.Fields?.Select(MapToFieldDefinitionDto).ToList() ?? new List<TvtFieldDefinitionDto>()
        };
    }

    /// <summary>
    /// Shared by the schema and records responses, so both expose the same field definition shape.
    /// </summary>
    private TvtFieldDefinitionDto MapToFieldDefinitionDto(TvtFieldDefinitionResult field)
    {
        return new TvtFieldDefinitionDto
        {
            Name = field.Name,
            Type = field.Type,
            TypeName = field.TypeName,
            ColumnTitle = field.ColumnTitle,
            ColumnWidth = field.ColumnWidth,
            ColumnMinWidth = field.ColumnMinWidth,
            DefaultValue = field.DefaultValue,
            NotVisibleTvt = field.NotVisibleTvt,
            NotVisibleWeb = field.NotVisibleWeb,
            NotEditWeb = field.NotEditWeb,
            HideColumnWeb = field.HideColumnWeb,
            Heritage = field.Heritage,
            Obligatoire = field.Obligatoire,
            NumList = field.NumList,
            TableId = field.TableId,
            TableName = field.TableName,
            TableField = field.TableField,
            DisplayOrder = field.DisplayOrder
        };
    }
}
