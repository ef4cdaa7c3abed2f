/*
 * Exposes an authenticated HTTP API on the Database route for creating databases, reading and
 * replacing their schema, and listing, reading, creating, updating, deleting, moving and
 * reordering their records. Each action runs in the same order: load the per-request view bag,
 * return early if IsUserAuthenticated rejects it, check the request body, then pass the view bag's
 * tvtUser with route and body values to ITvtDatabaseService. A failed service result becomes a
 * status code by searching its ErrorMessage text: "not found" gives 404, "denied" gives 403, and
 * anything else gives 400. Successful results are copied property by property into response DTOs,
 * and record dictionaries are copied key by key into TvtRecordDto.
 */
#pragma warning disable 1591
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using System.Text.Json;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.ViewBag;
using FenleVia.Models.DTOs;
using FenleVia.Models.DTOs.TvtDatabase;

namespace FenleVia.Controllers;

/// <summary>
/// Besides the [Authorize] attribute, every action also calls IsUserAuthenticated on the view bag
/// before doing any work, so a request must pass both checks to reach the service.
/// </summary>
[ApiController]
[Route("Database")]
[Authorize]
public class DatabaseController : GenericMediaController
{
    /// <summary>
    /// The only dependency this controller adds beyond the base class; every database, schema and
    /// record action calls it with the current user from the view bag.
    /// </summary>
    private readonly ITvtDatabaseService _tvtDatabaseService;

    /// <summary>
    /// The view-bag, logger and media services go to GenericMediaController together with the
    /// values 5 and "Database"; only the database service is kept in this class.
    /// </summary>
    public DatabaseController(IViewBagService viewBagService,
                               ILogger<DatabaseController> logger,
                               IMediaService mediaService,
                               ITvtDatabaseService tvtDatabaseService)
        : base(viewBagService, logger, mediaService, 5, "Database")
    {
        // Construction fails at once with ArgumentNullException if no database service is
        // supplied, so the actions below never need to null-check it.
        _tvtDatabaseService = tvtDatabaseService ?? throw new ArgumentNullException(nameof(tvtDatabaseService));
    }

    /// <summary>
    /// Overridden only to carry this controller's routing and response attributes; the call goes
    /// straight to GenericMediaController with the same depth, so GET on the Database route returns
    /// whatever the base produces, with depth defaulting to 1.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    public override Task<ActionResult> GetRootItems([FromQuery] int depth = 1)
    {
        return base.GetRootItems(depth);
    }

    #region Database Operations

    [HttpPost]
    [ProducesResponseType(typeof(TvtDatabaseCreateResultDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> CreateDatabase([FromBody] TvtDatabaseCreateDto request)
    {
        var myViewBag = await GetViewBagAsync();
        // IsUserAuthenticated is expected to set authResult whenever it returns false, which the
        // null-forgiving operator relies on; the same guard opens every action below.
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // A null body and a blank or whitespace-only Name are both rejected with 400 before the
        // service is reached; ParentId and Title go to the service unchecked.
        if (request == null || string.IsNullOrWhiteSpace(request.Name))
            return BadRequest(new { error = "Name is required" });

        var result = await _tvtDatabaseService.CreateDatabaseAsync(
            myViewBag.tvtUser,
            request.ParentId,
            request.Name,
            request.Title);

        if (!result.Success)
        {
            // The status is chosen by a case-sensitive substring match on the service's message,
            // and "not found" is tested first, so a message containing both "not found" and
            // "denied" yields 404 rather than 403, while one matching neither yields 400.
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        var response = new TvtDatabaseCreateResultDto
        {
            Success = true,
            DatabaseId = result.DatabaseId,
            Name = result.Name,
            Title = result.Title
        };

        // The 201 Location header points at GetSchema for the new DatabaseId, so a client can
        // follow it straight to the created database's schema.
        return CreatedAtAction(nameof(GetSchema), new { id = result.DatabaseId }, response);
    }

    #endregion

    #region Schema Operations

    /// <summary>
    /// Gets the schema for a database including all field definitions.
    /// </summary>
    [HttpGet("{id}/Data/Schema")]
    [ProducesResponseType(typeof(TvtDatabaseSchemaDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetSchema(int id, [FromQuery] bool includeAllMetadata = false)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // includeAllMetadata is forwarded unchanged; what it adds is up to the service, and the
        // mapping below copies Extended only when the result carries it.
        var result = await _tvtDatabaseService.GetSchemaAsync(
            myViewBag.tvtUser,
            id,
            includeAllMetadata);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // MapToSchemaDto turns null metadata into null and a null field list into an empty list,
        // so a successful response always contains a Fields array.
        var response = MapToSchemaDto(result);
        return Ok(response);
    }

    /// <summary>
    /// Updates the schema for a database.
    /// </summary>
    [HttpPut("{id}/Data/Schema")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UpdateSchema(int id, [FromBody] TvtDatabaseSchemaUpdateDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // A schema update must carry at least one field: a null body, null Fields and an empty
        // list all return 400, so this endpoint cannot send an empty field set.
        if (request == null || request.Fields == null || !request.Fields.Any())
            return BadRequest(new { error = "Fields are required" });

        // Metadata is optional and null goes to the service when it is absent.
        // AutoIncrementCounter, RecordCount and Extended exist in the schema read model but have
        // no counterpart in this input, so this endpoint cannot set them.
        var metadata = request.Metadata != null ? new TvtDatabaseMetadataInput
        {
            Title = request.Metadata.Title,
            TypeBdd = request.Metadata.TypeBdd,
            TypeVue = request.Metadata.TypeVue,
            RowHeight = request.Metadata.RowHeight,
            MaxWidth = request.Metadata.MaxWidth,
            Var2 = request.Metadata.Var2,
            Var3 = request.Metadata.Var3,
            Var4 = request.Metadata.Var4,
            Var5 = request.Metadata.Var5,
            OptionsFlag = request.Metadata.OptionsFlag,
            Flag2 = request.Metadata.Flag2,
            Param1 = request.Metadata.Param1,
            Param2 = request.Metadata.Param2,
            Param3 = request.Metadata.Param3,
            SpecialType = request.Metadata.SpecialType
        } : null;

        // Each incoming field is copied one to one in request order, which Select and ToList keep;
        // TypeName and DisplayOrder appear only on the read side and are not taken from the
        // request.
        var fields = request.Fields.Select(f => new TvtFieldDefinitionInput
        {
            Name = f.Name,
            Type = f.Type,
            ColumnTitle = f.ColumnTitle,
            ColumnWidth = f.ColumnWidth,
            ColumnMinWidth = f.ColumnMinWidth,
            DefaultValue = f.DefaultValue,
            NotVisibleTvt = f.NotVisibleTvt,
            NotVisibleWeb = f.NotVisibleWeb,
            NotEditWeb = f.NotEditWeb,
            HideColumnWeb = f.HideColumnWeb,
            Heritage = f.Heritage,
            Obligatoire = f.Obligatoire,
            NumList = f.NumList,
            TableId = f.TableId,
            TableName = f.TableName,
            TableField = f.TableField
        }).ToList();

        var result = await _tvtDatabaseService.UpdateSchemaAsync(
            myViewBag.tvtUser,
            id,
            metadata,
            fields);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // The response is a fixed confirmation and does not echo the stored schema; a client that
        // needs the result must call the schema GET route again.
        return Ok(new { success = true, message = "Schema updated successfully" });
    }

    #endregion

    #region Record Operations

    /// <summary>
    /// Gets records from a database with pagination.
    /// </summary>
    [HttpGet("{id}/Data/Records")]
    [ProducesResponseType(typeof(TvtRecordListResponseDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetRecords(int id,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string sortBy = "tvtorder",
        [FromQuery] string sortDirection = "asc",
        [FromQuery] string? filter = null,
        [FromQuery] bool includeFields = false)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // Paging, sort and filter values are forwarded without checks in this controller, with
        // defaults of page 1, 50 rows, sort by "tvtorder" ascending and no filter; range limits,
        // accepted sort names and filter syntax are not enforced here.
        var result = await _tvtDatabaseService.GetRecordsAsync(
            myViewBag.tvtUser,
            id,
            page,
            pageSize,
            sortBy,
            sortDirection,
            filter,
            includeFields);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // TotalCount, Page, PageSize, TotalPages and the next/previous flags are copied from the
        // service result rather than recomputed, so they are whatever the service reports, not the
        // raw query values.
        var response = new TvtRecordListResponseDto
        {
            DatabaseId = result.DatabaseId,
            DatabaseName = result.DatabaseName,
            Records = result.Records.Select(r =>
            {
                // Each record arrives as a key/value collection and is copied entry by entry
                // through the TvtRecordDto indexer, so the DTO ends up with the same keys and
                // values as the service record.
                var dto = new TvtRecordDto();
                foreach (var kvp in r)
                    dto[kvp.Key] = kvp.Value;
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
    /// Gets a single record by ID.
    /// </summary>
    [HttpGet("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(typeof(TvtRecordDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetRecord(int id, int recordId)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // Unlike the other actions, this call returns the record itself or null. A null result is
        // the only failure checked here and is always answered with 404 naming both ids, for
        // example "Record 7 not found in database 3"; there is no 403 path.
        var result = await _tvtDatabaseService.GetRecordAsync(myViewBag.tvtUser, id, recordId);

        if (result == null)
            return NotFound(new { error = $"Record {recordId} not found in database {id}" });

        // Same key-by-key copy used by GetRecords, so a single record and a listed record have the
        // same shape.
        var dto = new TvtRecordDto();
        foreach (var kvp in result)
            dto[kvp.Key] = kvp.Value;

        return Ok(dto);
    }

    /// <summary>
    /// Creates a new record in a database.
    /// </summary>
    [HttpPost("{id}/Data/Records")]
    [ProducesResponseType(typeof(TvtRecordOperationResultDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> CreateRecord(int id, [FromBody] TvtRecordCreateDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // Only a null Values collection is rejected; an empty one passes on to the service, and
        // any per-field problems it finds come back as ValidationErrors below.
        if (request == null || request.Values == null)
            return BadRequest(new { error = "Values are required" });

        // InsertAtOrder is forwarded as given; this controller does not decide where the new
        // record is placed.
        var result = await _tvtDatabaseService.CreateRecordAsync(
            myViewBag.tvtUser,
            id,
            request.Values,
            request.InsertAtOrder);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            // After the 404 and 403 text checks, a non-empty ValidationErrors collection is
            // returned alongside the message in the 400 body; a null or empty one gives the plain
            // error shape.
            if (result.ValidationErrors != null && result.ValidationErrors.Any())
                return BadRequest(new { error = result.ErrorMessage, validationErrors = result.ValidationErrors });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // The created record is copied into a DTO only if the service returned one; otherwise
        // Record stays null in the response body.
        TvtRecordDto? recordDto = null;
        if (result.Record != null)
        {
            recordDto = new TvtRecordDto();
            foreach (var kvp in result.Record)
                recordDto[kvp.Key] = kvp.Value;
        }

        var response = new TvtRecordOperationResultDto
        {
            Success = true,
            Record = recordDto
        };

        // The Location route value is read from the "id" key of the returned record; if the
        // service returns no record, the 201 is sent without a Location header, while the body
        // still reports success.
        var newRecordId = recordDto?["id"];
        if (newRecordId == null)
            return StatusCode(201, response);
        // Location targets GetRecord using the route's database id and the id value read from the
        // returned record.
        return CreatedAtAction(nameof(GetRecord), new { id, recordId = newRecordId }, response);
    }

    /// <summary>
    /// Updates a record in a database.
    /// </summary>
    [HttpPut("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(typeof(TvtRecordOperationResultDto), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UpdateRecord(int id, int recordId, [FromBody] TvtRecordUpdateDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        if (request == null || request.Values == null)
            return BadRequest(new { error = "Values are required" });

        // recordId from the route identifies the record and request.Values are passed exactly as
        // received; this controller does not decide whether keys left out of Values are kept or
        // cleared.
        var result = await _tvtDatabaseService.UpdateRecordAsync(
            myViewBag.tvtUser,
            id,
            recordId,
            request.Values);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            if (result.ValidationErrors != null && result.ValidationErrors.Any())
                return BadRequest(new { error = result.ErrorMessage, validationErrors = result.ValidationErrors });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // The 200 body carries the record the service returned after the update, or null if it
        // returned none.
        TvtRecordDto? recordDto = null;
        if (result.Record != null)
        {
            recordDto = new TvtRecordDto();
            foreach (var kvp in result.Record)
                recordDto[kvp.Key] = kvp.Value;
        }

        var response = new TvtRecordOperationResultDto
        {
            Success = true,
            Record = recordDto
        };

        return Ok(response);
    }

    /// <summary>
    /// Deletes a record from a database.
    /// </summary>
    [HttpDelete("{id}/Data/Records/{recordId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DeleteRecord(int id, int recordId)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // Deletion has no body to check; the result goes through the same message-based status
        // mapping as the other actions.
        var result = await _tvtDatabaseService.DeleteRecordAsync(myViewBag.tvtUser, id, recordId);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        return Ok(new { success = true, message = "Record deleted successfully" });
    }

    /// <summary>
    /// Bulk deletes records from a database.
    /// </summary>
    [HttpPost("{id}/Data/Records/bulk-delete")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> BulkDeleteRecords(int id, [FromBody] TvtRecordBulkDeleteDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        if (request == null)
            return BadRequest(new { error = "Request body is required" });

        TvtDatabaseOperationResult result;

        // DeleteAll takes precedence: when it is true, RecordIds is ignored even if it lists ids,
        // and DeleteAllRecordsAsync is called for the whole database.
        if (request.DeleteAll)
        {
            result = await _tvtDatabaseService.DeleteAllRecordsAsync(myViewBag.tvtUser, id);
        }
        else
        {
            // Without DeleteAll, a missing or empty id list is rejected before the service is
            // called, so DeleteRecordsAsync never receives zero ids.
            if (request.RecordIds == null || !request.RecordIds.Any())
                return BadRequest(new { error = "RecordIds are required when DeleteAll is false" });

            result = await _tvtDatabaseService.DeleteRecordsAsync(myViewBag.tvtUser, id, request.RecordIds);
        }

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // deletedCount reports the service's AffectedCount rather than the number of ids the
        // client sent.
        return Ok(new { success = true, deletedCount = result.AffectedCount });
    }

    /// <summary>
    /// Moves a record within the database.
    /// </summary>
    [HttpPost("{id}/Data/Records/{recordId}/Move")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> MoveRecord(int id, int recordId, [FromBody] TvtRecordMoveDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // Direction is only checked for being non-blank; which values are accepted is not checked
        // in this controller.
        if (request == null || string.IsNullOrWhiteSpace(request.Direction))
            return BadRequest(new { error = "Direction is required" });

        var result = await _tvtDatabaseService.MoveRecordAsync(
            myViewBag.tvtUser,
            id,
            recordId,
            request.Direction);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // The success message echoes Direction exactly as the client sent it, so Direction "up"
        // gives "Record moved up".
        return Ok(new { success = true, message = $"Record moved {request.Direction}" });
    }

    /// <summary>
    /// Sets the order of records in a database.
    /// </summary>
    [HttpPut("{id}/Data/Records/Order")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetRecordsOrder(int id, [FromBody] TvtRecordsOrderDto request)
    {
        var myViewBag = await GetViewBagAsync();
        if (!IsUserAuthenticated(myViewBag, out var authResult)) return authResult!;

        // A null body, null list or empty list returns 400; the ids are forwarded to the service
        // in the order received.
        if (request == null || request.RecordIds == null || !request.RecordIds.Any())
            return BadRequest(new { error = "RecordIds are required" });

        var result = await _tvtDatabaseService.SetRecordsOrderAsync(
            myViewBag.tvtUser,
            id,
            request.RecordIds);

        if (!result.Success)
        {
            if (result.ErrorMessage.Contains("not found"))
                return NotFound(new { error = result.ErrorMessage });
            if (result.ErrorMessage.Contains("denied"))
                return StatusCode(403, new { error = result.ErrorMessage });
            return BadRequest(new { error = result.ErrorMessage });
        }

        // updatedCount is the service's AffectedCount, not the length of the submitted list.
        return Ok(new { success = true, updatedCount = result.AffectedCount });
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Builds the schema response from the service result. Nested objects are copied only when
    /// present: null Metadata gives null Metadata, and null Extended gives null Extended inside
    /// otherwise filled metadata. Fields is never null in the output, because a null source list
    /// becomes an empty list.
    /// </summary>
    private TvtDatabaseSchemaDto MapToSchemaDto(TvtDatabaseSchemaResult result)
    {
        var dto = new TvtDatabaseSchemaDto
        {
            Id = result.Id,
            Name = result.Name,
            Metadata = result.Metadata != null ? new TvtDatabaseMetadataDto
            {
                Title = result.Metadata.Title,
                TypeBdd = result.Metadata.TypeBdd,
                TypeVue = result.Metadata.TypeVue,
                RowHeight = result.Metadata.RowHeight,
                MaxWidth = result.Metadata.MaxWidth,
                AutoIncrementCounter = result.Metadata.AutoIncrementCounter,
                Var2 = result.Metadata.Var2,
                Var3 = result.Metadata.Var3,
                Var4 = result.Metadata.Var4,
                Var5 = result.Metadata.Var5,
                OptionsFlag = result.Metadata.OptionsFlag,
                Flag2 = result.Metadata.Flag2,
                Param1 = result.Metadata.Param1,
                Param2 = result.Metadata.Param2,
                Param3 = result.Metadata.Param3,
                SpecialType = result.Metadata.SpecialType,
                RecordCount = result.Metadata.RecordCount,
                Extended = result.Metadata.Extended != null ? new TvtDatabaseExtendedMetadataDto
                {
                    ScreenType = result.Metadata.Extended.ScreenType,
                    ScreenWidth = result.Metadata.Extended.ScreenWidth,
                    ScreenHeight = result.Metadata.Extended.ScreenHeight,
                    CanvaType = result.Metadata.Extended.CanvaType,
                    BackgroundColor = result.Metadata.Extended.BackgroundColor,
                    Theme = result.Metadata.Extended.Theme,
                    ThemeId = result.Metadata.Extended.ThemeId,
                    ModelSource = result.Metadata.Extended.ModelSource,
                    ModelId = result.Metadata.Extended.ModelId,
                    SoundLevel = result.Metadata.Extended.SoundLevel,
                    SynchroParams = result.Metadata.Extended.SynchroParams,
                    WeightList = result.Metadata.Extended.WeightList,
                    TvtCond = result.Metadata.Extended.TvtCond,
                    SpecialTypeParameter = result.Metadata.Extended.SpecialTypeParameter,
                    PublishedDate = result.Metadata.Extended.PublishedDate,
                    StartDate = result.Metadata.Extended.StartDate,
                    EndDate = result.Metadata.Extended.EndDate,
                    PlayListIds = result.Metadata.Extended.PlayListIds,
                    OPType = result.Metadata.Extended.OPType,
                    Hairdressers = result.Metadata.Extended.Hairdressers
                } : null
            } : null,
            Fields = result.Fields?.Select(MapToFieldDefinitionDto).ToList() ?? new List<TvtFieldDefinitionDto>()
        };

        return dto;
    }

    /// <summary>
    /// Copies one field definition property by property, including TypeName and DisplayOrder, which
    /// the update input does not have; both MapToSchemaDto and GetRecords use it, so the two
    /// endpoints describe fields the same way.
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

    #endregion
}
