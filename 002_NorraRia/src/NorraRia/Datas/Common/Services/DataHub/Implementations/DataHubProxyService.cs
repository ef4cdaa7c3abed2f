/*
 * Handles the server side of DataHub: it registers client sources against shared server
 * RecordSets, records heartbeats, checks API keys, reports RecordSet details and removes idle
 * mappings. Registration hashes the source URL and looks for a mapping. If the caller's own
 * mapping still points at a live RecordSet, it is reused, and it is first refreshed through the
 * RSS orchestrator when forced or when an RSSAPP cache file is missing, empty or unreadable. In
 * every other case a RecordSet for the URL is reused, refreshed or created, and then a mapping
 * with a subscription is written. Mapping, subscription and key state live behind the repository.
 * The cache files under MediasDir are read directly, both for refresh decisions and for details.
 * Each public Task method catches its exceptions and returns them as a failed DataHubResult with a
 * code from DataHubErrorCodes.
 */
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.DataHub;
using NorraRia.Models.RSS;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.Utilities;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Configuration;


namespace NorraRia.Datas.Common.Services.DataHub.Implementations
{
    /// <summary>
    /// Proxy service for DataHub server that wraps RssOrchestratorService
    /// </summary>
    public class DataHubProxyService : IDataHubProxyService
    {
        /// <summary>
        /// Store this service uses for mappings, subscriptions, API key lookups, usage tracking and
        /// cleanup logs; every mapping read or write below goes through it.
        /// </summary>
        private readonly IDataHubRepository _repository;
        private readonly IRecordSetAdministrationService _recordSetService;
        private readonly IRecordSetCacheService _cacheService;
        /// <summary>
        /// RecordSet table access: it confirms that a mapped RecordSet still exists, finds a
        /// RecordSet by source URL and creates new ones during registration.
        /// </summary>
        private readonly IRecordsetCacheRepository _recordSetRepo;
        private readonly IRssAppClient _rssAppClient;
        /// <summary>
        /// Runs the feed processing that produces a RecordSet's content. It is called in Update
        /// mode for refreshes of existing RecordSets and in Create mode for new ones.
        /// </summary>
        private readonly IRssOrchestrator _rssOrchestrator;
        private readonly ILogger<DataHubProxyService> _logger;
        /// <summary>
        /// Root of the on-disk cache. Both the RSSAPP refresh check and GetRecordSetDetailsAsync
        /// build {MediasDir}/misc/cache/rss/{ServerRecordSetId}/recordset.json from it, so a change
        /// to that layout must be made in both places.
        /// </summary>
        private readonly string _mediasDir;

        /// <summary>
        /// Of the configuration, only MediasDir is read, and only here; the string is captured once
        /// for the lifetime of this instance.
        /// </summary>
        public DataHubProxyService(
            IDataHubRepository repository,
            IRecordSetAdministrationService recordSetService,
            IRecordSetCacheService cacheService,
            IRecordsetCacheRepository recordsetRepository,
            IRssAppClient rssAppClient,
            IRssOrchestrator rssOrchestrator,
            NorraRia.Datas.Configuration.Interfaces.ITVToolsConfiguration tvToolsConfig,
            ILogger<DataHubProxyService> logger)
        {
            _repository = repository;
            _recordSetService = recordSetService;
            _cacheService = cacheService;
            _recordSetRepo = recordsetRepository;
            _rssAppClient = rssAppClient;
            _rssOrchestrator = rssOrchestrator;
            _logger = logger;
            _mediasDir = tvToolsConfig.MediasDir;
        }

        /// <summary>
        /// Registers or gets existing source mapping
        /// </summary>
        public async Task<DataHubResult<RegisterSourceResponse>> RegisterOrGetMappingAsync(
            string clientServerId, RegisterSourceRequest request)
        {
            // Any exception in the whole registration flow lands in the outer catch and is
            // returned as a failed result instead of propagating. This includes the exception
            // thrown when CreateRecordSetAsync returns an id of 0 or less.
            try
            {
                _logger.LogInformation("[DataHub]Registering source for {ServerId}: {Url}", 
                    clientServerId, request.SourceUrl);

                // Calculate source hash for lookup
                var sourceHash = ComputeHash(request.SourceUrl);

                _logger.LogInformation("[DataHub]Looking for mapping - URL: {Url}, Hash: {Hash}, ClientServerId: {ServerId}", 
                    request.SourceUrl, sourceHash, clientServerId);

                // Check if mapping already exists: the caller's own for this source first, then any server's
                var existingMapping = await _repository.GetMappingByClientAsync(clientServerId, request.ClientRecordSetId) is { } own && own.SourceHash == sourceHash
                    ? own : await _repository.GetMappingBySourceHashAsync(sourceHash);

                // existingMapping comes from a two-step lookup. The caller's own mapping for
                // ClientRecordSetId wins only when its SourceHash equals this URL's hash.
                // Otherwise any mapping with that hash is taken, and that mapping may belong to a
                // different server.
                if (existingMapping != null)
                {
                    _logger.LogInformation("[DataHub]Found existing mapping - ServerRecordSetId: {RecordSetId}, ClientServerId: {MappingServerId}, RequestServerId: {RequestServerId}", 
                        existingMapping.ServerRecordSetId, existingMapping.ClientServerId, clientServerId);
                }
                else
                {
                    _logger.LogInformation("[DataHub]No existing mapping found for hash: {Hash}", sourceHash);
                }

                // Only a mapping owned by the caller is reused. A mapping found under another
                // server's id skips this block. Like a missing mapping, it falls through to the
                // URL lookup below, so the caller ends up with a mapping of its own.
                if (existingMapping != null && existingMapping.ClientServerId == clientServerId)
                {
                    // Mapping belongs to same server - verify RecordSet exists
                    var recordSet = await _recordSetRepo.GetRecordSetByIdAsync(existingMapping.ServerRecordSetId);

                    // A null RecordSet means the mapping is stale. The else branch deletes it and
                    // continues to the creation path instead of returning.
                    if (recordSet != null)
                    {
                        _logger.LogInformation("[DataHub]Existing mapping found: {MappingId} with RecordSet {RecordSetId}", 
                            existingMapping.Id, existingMapping.ServerRecordSetId);

                        // Check if we need to force refresh from original URL
                        // This happens when the URL was previously converted and the cached content might be outdated or deleted
                        bool needsRefreshFromOriginal = false;

                        // Check if refresh was requested from metadata (e.g., after deleting media files)
                        bool forceRefresh = false;
                        // Only a boxed bool true counts. A string "true" or any other value type
                        // leaves forceRefresh false, and a null Metadata dictionary reads as no
                        // request because of the null-conditional.
                        if (request.Metadata?.ContainsKey("ForceRefresh") == true)
                        {
                            var forceRefreshObj = request.Metadata["ForceRefresh"];
                            if (forceRefreshObj is bool boolValue && boolValue)
                            {
                                forceRefresh = true;
                            }
                        }

                        // ForceRefresh takes precedence and skips the file inspection. Without it,
                        // only URLs that RequiresRssApp flags have their cache file checked, so
                        // other mappings are returned without a refresh.
                        if (forceRefresh)
                        {
                            needsRefreshFromOriginal = true;
                            _logger.LogInformation("[DataHub]ForceRefresh requested for RecordSet {RecordSetId}", 
                                existingMapping.ServerRecordSetId);
                        }
                        else if (RequiresRssApp(request.SourceUrl))
                        {
                            // Check if the RecordSet content is missing or empty
                            var cacheDir = Path.Combine(_mediasDir, "misc", "cache", "rss", existingMapping.ServerRecordSetId.ToString());
                            var recordSetFile = Path.Combine(cacheDir, "recordset.json");
                            
                            // A missing recordset.json counts as empty content and triggers a
                            // refresh.
                            if (!File.Exists(recordSetFile))
                            {
                                needsRefreshFromOriginal = true;
                                _logger.LogInformation("[DataHub]RSS.app RecordSet {RecordSetId} has no content file, forcing refresh", 
                                    existingMapping.ServerRecordSetId);
                            }
                            else
                            {
                                try
                                {
                                    var content = await File.ReadAllTextAsync(recordSetFile, System.Text.Encoding.UTF8);
                                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                                    var root = doc.RootElement;
                                    
                                    // Two empty shapes trigger a refresh: {"items":[]} and a bare
                                    // []. {"items":[x]}, a non-empty array and an object with no
                                    // "items" property leave the flag false. If "items" is not an
                                    // array, GetArrayLength throws InvalidOperationException, and
                                    // the catch below turns that into a refresh as well.
                                    if (root.ValueKind == System.Text.Json.JsonValueKind.Object && root.TryGetProperty("items", out var itemsElement))
                                    {
                                        if (itemsElement.GetArrayLength() == 0)
                                        {
                                            needsRefreshFromOriginal = true;
                                            _logger.LogInformation("[DataHub]RSS.app RecordSet {RecordSetId} has empty items array, forcing refresh", 
                                                existingMapping.ServerRecordSetId);
                                        }
                                    }
                                    else if (root.ValueKind == System.Text.Json.JsonValueKind.Array && root.GetArrayLength() == 0)
                                    {
                                        needsRefreshFromOriginal = true;
                                        _logger.LogInformation("[DataHub]RSS.app RecordSet {RecordSetId} has empty array, forcing refresh", 
                                            existingMapping.ServerRecordSetId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Unreadable or invalid JSON also sets the flag, so a corrupt
                                    // cache file leads to a refresh attempt rather than a direct
                                    // return.
                                    needsRefreshFromOriginal = true;
                                    _logger.LogWarning(ex, "Error checking RecordSet {RecordSetId} content, forcing refresh", 
                                        existingMapping.ServerRecordSetId);
                                }
                            }
                        }

                        if (needsRefreshFromOriginal)
                        {
                            _logger.LogInformation("[DataHub]Refreshing RecordSet {RecordSetId} from original URL: {Url}", 
                                existingMapping.ServerRecordSetId, request.SourceUrl);

                            try
                            {
                                // Update mode with ExistingRecordSetId targets the RecordSet
                                // already mapped, so no second RecordSet is created for this URL.
                                // Media download is requested as on the creation path.
                                var refreshRequest = new RssProcessingRequest
                                {
                                    Url = request.SourceUrl, // Original URL, not the cached RSSAPP URL
                                    Mode = ProcessingMode.Update,
                                    ExistingRecordSetId = existingMapping.ServerRecordSetId,
                                    DownloadMedia = true
                                };

                                var refreshResult = await _rssOrchestrator!.ProcessRssFeedAsync(refreshRequest);
                                // Whether the refresh succeeds or fails, execution continues to
                                // return the existing mapping; a failed refresh is only logged.
                                if (refreshResult.Success)
                                {
                                    _logger.LogInformation("[DataHub]RecordSet {RecordSetId} refreshed successfully with {Count} items", 
                                        existingMapping.ServerRecordSetId, refreshResult.Statistics?.ItemsProcessed ?? 0);
                                }
                                else
                                {
                                    _logger.LogError("[DataHub]Failed to refresh RecordSet {RecordSetId}: {Error}", 
                                        existingMapping.ServerRecordSetId, refreshResult.Message);
                                    // Continue anyway - the mapping still exists and cache probably has old data
                                    _logger.LogWarning("[DataHub]Returning existing mapping {MappingId} despite refresh failure", 
                                        existingMapping.Id);
                                }
                            }
                            catch (Exception refreshEx)
                            {
                                // A thrown refresh error is handled the same way as a failed
                                // result: it is logged and the mapping is still returned.
                                _logger.LogError(refreshEx, "Error refreshing RecordSet {RecordSetId}", 
                                    existingMapping.ServerRecordSetId);
                                // Continue anyway - better to have stale data than no data
                            }
                        }

                        // Update access
                        await _repository.UpdateMappingAccessAsync(existingMapping.Id);

                        // Access is recorded before this return on both the refreshed and the
                        // unrefreshed reuse path. BundleUrl is the mapping id, an underscore and
                        // the current UTC time as fourteen digits (yyyyMMddHHmmss). For example,
                        // mapping 42 gives /api/data-hub/download/42_ followed by those digits, so
                        // each call yields a distinct URL.
                        return DataHubResult<RegisterSourceResponse>.Ok(new RegisterSourceResponse
                        {
                            MappingId = existingMapping.Id,
                            ServerRecordSetId = existingMapping.ServerRecordSetId,
                            IsNewMapping = false,
                            SourceHash = existingMapping.SourceHash,
                            BundleUrl = $"/api/data-hub/download/{existingMapping.Id}_{DateTime.UtcNow:yyyyMMddHHmmss}",
                            BundleSize = 0, // Will be set when actual bundle is requested
                            LastModified = DateTime.UtcNow, // Current time as bundle doesn't exist yet
                            BundleHash = "" // Not available until actual bundle is generated
                        });
                    }
                    else
                    {
                        // Stale mapping - RecordSet doesn't exist
                        _logger.LogWarning("[DataHub]Mapping {MappingId} points to non-existent RecordSet {RecordSetId}, will recreate", 
                            existingMapping.Id, existingMapping.ServerRecordSetId);
                        
                        // The stale mapping is removed and execution continues to the URL lookup.
                        // That lookup ends with a new mapping for the caller or with a failed
                        // result.
                        await _repository.DeleteMappingAsync(existingMapping.Id, 
                            "RecordSet not found", existingMapping.ServerRecordSetId);
                    }
                }

                // Check if RecordSet exists with this URL (regardless of mapping)

                var existingRecordSet = await _recordSetRepo.GetRecordSetBySourceUrlAsync(request.SourceUrl);
                // Chooses how the processing step runs: true reuses the found RecordSet id in
                // Update mode, false creates a new RecordSet and processes it in Create mode.
                bool shouldRefreshRecordSet = false;
                
                // An inactive RecordSet for the URL is treated like no RecordSet at all, and a new
                // one is created for the same URL below.
                if (existingRecordSet != null && existingRecordSet.IsActive)
                {
                    // Check if RecordSet was recently updated (less than 30 minutes)
                    bool isRecent = existingRecordSet.LastFetch > DateTime.MinValue && 
                                   (DateTime.Now - existingRecordSet.LastFetch).TotalMinutes < 30;
                    
                    // Worked cases: LastFetch 20 minutes before DateTime.Now counts as recent, so
                    // the RecordSet is reused with no processing. At 45 minutes it is not recent
                    // and gets refreshed. DateTime.MinValue (never fetched) is excluded by the
                    // first test and is also refreshed.
                    if (isRecent)
                    {
                        _logger.LogInformation("[DataHub]RecordSet {RecordSetId} already exists for URL {Url} with recent cache (LastFetch: {LastFetch}), reusing without refresh", 
                            existingRecordSet.Id, request.SourceUrl, existingRecordSet.LastFetch);
                        
                        // Create new mapping to existing RecordSet
                        var reuseMappingDto = new DataHubMappingDto
                        {
                            ClientServerId = clientServerId,
                            ClientRecordSetId = request.ClientRecordSetId,
                            ServerRecordSetId = existingRecordSet.Id,
                            SourceHash = sourceHash,
                            SourceUrl = request.SourceUrl,
                            CreatedByServerId = clientServerId
                        };
                        
                        // The caller's mapping and subscription are written as at the end of the
                        // method; this reuse path only skips processing and
                        // MarkRecordSetAsPermanentAsync.
                        var reuseMappingId = await _repository.CreateMappingWithSubscriptionAsync(reuseMappingDto, clientServerId);
                        
                        // IsNewMapping is true because a mapping row was just written for this
                        // caller, even though the RecordSet it points to already existed and is
                        // shared.
                        return DataHubResult<RegisterSourceResponse>.Ok(new RegisterSourceResponse
                        {
                            MappingId = reuseMappingId,
                            ServerRecordSetId = existingRecordSet.Id,
                            IsNewMapping = true,
                            SourceHash = sourceHash,
                            BundleUrl = $"/api/data-hub/download/{reuseMappingId}_{DateTime.UtcNow:yyyyMMddHHmmss}",
                            BundleSize = 0,
                            LastModified = DateTime.UtcNow,
                            BundleHash = ""
                        });
                    }
                    else
                    {
                        // Falling through with shouldRefreshRecordSet set keeps the existing
                        // RecordSet id and skips creation.
                        _logger.LogInformation("[DataHub]RecordSet {RecordSetId} exists but cache is old (LastFetch: {LastFetch}), will refresh", 
                            existingRecordSet.Id, existingRecordSet.LastFetch);
                        shouldRefreshRecordSet = true;
                    }
                }
                
                // Create new mapping
                var title = request.Metadata?.ContainsKey("title") == true 
                    ? request.Metadata["title"].ToString() 
                    : $"DataHub: {request.SourceUrl}";

                // Determine which RecordSet ID to use
                int recordSetId = shouldRefreshRecordSet ? existingRecordSet!.Id : 0;

                // recordSetId is still 0 at this point and is replaced by the id from
                // CreateRecordSetAsync.
                if (!shouldRefreshRecordSet)
                {
                    // Check if URL requires RssApp processing
                    string recordSetType;
                    // The RSSAPP type overrides whatever SourceType the client sent. For other
                    // URLs, a null SourceType defaults to "RSS".
                    if (RequiresRssApp(request.SourceUrl))
                    {
                        recordSetType = "RSSAPP";
                    }
                    else
                    {
                        recordSetType = request.SourceType ?? "RSS";
                    }

                    _logger.LogInformation("[DataHub]Creating RecordSet for URL: {Url}, Type: {Type}", 
                        request.SourceUrl, recordSetType);
                    
                    // Arguments are the source URL, an empty cache path, the type chosen above and
                    // a 15-minute scan period.
                    recordSetId = await _recordSetRepo.CreateRecordSetAsync(
                        request.SourceUrl, 
                        "", // Empty cache path - will be set by processing
                        recordSetType,
                        15 // Default 15 minutes scan period
                    );

                    // A non-positive id is treated as a failed insert. The exception reaches the
                    // outer catch, which returns a failed result with a code from
                    // DataHubErrorCodes.
                    if (recordSetId <= 0)
                    {
                        throw new Exception("Failed to create RecordSet in database");
                    }

                    _logger.LogInformation("[DataHub]Created RecordSet {RecordSetId} for URL: {Url}", 
                        recordSetId, request.SourceUrl);
                }
                else
                {
                    _logger.LogInformation("[DataHub]Refreshing existing RecordSet {RecordSetId} for URL: {Url}", 
                        recordSetId, request.SourceUrl);
                }

                // Process RSS feed to generate recordset.json file
                try
                {
                    // The same request shape serves both paths: Update for the stale RecordSet
                    // found by URL and Create for the one just inserted. In both cases recordSetId
                    // tells processing which row to fill.
                    var requestToProcess = new RssProcessingRequest
                    {
                        Url = request.SourceUrl,
                        Mode = shouldRefreshRecordSet ? ProcessingMode.Update : ProcessingMode.Create,
                        ExistingRecordSetId = recordSetId,
                        DownloadMedia = true
                    };
                    
                    var processingResult = await _rssOrchestrator!.ProcessRssFeedAsync(requestToProcess);
                    
                    // Unlike the reuse-path refresh, a failure here ends the call with
                    // PROCESSING_ERROR. No mapping is written, although a RecordSet inserted above
                    // remains in the database.
                    if (processingResult.Success)
                    {
                        _logger.LogInformation("[DataHub]RecordSet {RecordSetId} processed successfully with {Count} items", 
                            recordSetId, processingResult.Statistics?.ItemsProcessed ?? 0);
                    }
                    else
                    {
                        _logger.LogError("[DataHub]Failed to process RecordSet {RecordSetId}: {Error}", 
                            recordSetId, processingResult.Message);
                        return DataHubResult<RegisterSourceResponse>.Fail("PROCESSING_ERROR", 
                            $"Failed to process RSS feed: {processingResult.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // A thrown processing error returns the same PROCESSING_ERROR code with the
                    // exception message, not the code the outer catch would derive.
                    _logger.LogError(ex, "Error processing RecordSet {RecordSetId}", recordSetId);
                    return DataHubResult<RegisterSourceResponse>.Fail("PROCESSING_ERROR", 
                        $"Exception while processing RSS feed: {ex.Message}");
                }

                // Mark RecordSet as permanent for DataHub sharing
                try
                {
                    // Marking the RecordSet permanent is best effort: a failure only logs a
                    // warning, and the mapping is still created. This step runs only after
                    // processing, never on the reuse paths that return earlier.
                    await _cacheService.MarkRecordSetAsPermanentAsync(recordSetId);
                    _logger.LogInformation("[DataHub]RecordSet {RecordSetId} marked as permanent for DataHub", recordSetId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not mark RecordSet {RecordSetId} as permanent", recordSetId);
                }

                // Create new mapping with subscription in transaction
                var mappingDto = new DataHubMappingDto
                {
                    ClientServerId = clientServerId,
                    ClientRecordSetId = request.ClientRecordSetId,
                    ServerRecordSetId = recordSetId,
                    SourceUrl = request.SourceUrl,
                    SourceHash = sourceHash,
                    CreatedByServerId = clientServerId // This server originally requested this mapping
                };

                // Writes the mapping and the caller's subscription together. CreatedByServerId is
                // set to the caller, and the cleanup routine later uses it to decide which
                // mappings get creator protection.
                var mappingId = await _repository.CreateMappingWithSubscriptionAsync(mappingDto, clientServerId);

                _logger.LogInformation("[DataHub]Created new mapping {MappingId} for {ServerId}", 
                    mappingId, clientServerId);

                // The response has the same shape as on the reuse paths, with IsNewMapping true
                // and BundleUrl built from the new mapping id.
                return DataHubResult<RegisterSourceResponse>.Ok(new RegisterSourceResponse
                {
                    MappingId = mappingId,
                    ServerRecordSetId = recordSetId,
                    IsNewMapping = true,
                    SourceHash = sourceHash,
                    BundleUrl = $"/api/data-hub/download/{mappingId}_{DateTime.UtcNow:yyyyMMddHHmmss}",
                    BundleSize = 0, // Will be set when actual bundle is requested
                    LastModified = DateTime.UtcNow, // Current time as bundle doesn't exist yet
                    BundleHash = "" // Not available until actual bundle is generated
                });
            }
            catch (Exception ex)
            {
                // The error code is derived from the exception by DataHubErrorCodes and passed on
                // to FromException, so the log entry and the result carry the same code.
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error registering source for {ServerId} - {ErrorCode}", 
                    clientServerId, errorCode);
                return DataHubResult<RegisterSourceResponse>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// @deprecated NOT IMPLEMENTED - Server now uses cache-bundle API for all updates
        /// </summary>
        [Obsolete("Not implemented - always returns false. Use cache-bundle API instead.")]
        public async Task<DataHubResult<bool>> CheckForUpdateAsync(int mappingId, DateTime? since)
        {
            // The existence check still runs, so an unknown id gets NOT_FOUND while a known id
            // always gets Ok(false).
            try
            {
                // Get mapping to verify it exists
                var mapping = await _repository.GetMappingAsync(mappingId);
                if (mapping == null)
                {
                    return DataHubResult<bool>.Fail("NOT_FOUND", $"Mapping {mappingId} not found");
                }

                // DataHub uses cache-bundle API for all content retrieval
                // This method exists only for interface compatibility
                _logger.LogWarning("CheckForUpdateAsync called but not implemented - returning false");
                // No content is inspected; the logged warning is the only side effect for a known
                // mapping.
                return DataHubResult<bool>.Ok(false);
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error checking updates for mapping {MappingId} - {ErrorCode}", mappingId, errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// @deprecated NOT IMPLEMENTED - Server now uses cache-bundle API for all updates  
        /// </summary>
        [Obsolete("Not implemented - returns empty delta. Use cache-bundle API instead.")]
        public async Task<DataHubResult<DeltaResponse>> GetDeltaAsync(int mappingId, DateTime? since)
        {
            try
            {
                // Get mapping first to verify it exists
                var mapping = await _repository.GetMappingAsync(mappingId);
                // Unlike CheckForUpdateAsync, this method records access on the mapping before
                // answering, which counts as activity for that mapping.
                if (mapping == null)
                {
                    return DataHubResult<DeltaResponse>.Fail("NOT_FOUND", $"Mapping {mappingId} not found");
                }

                // Update access time
                await _repository.UpdateMappingAccessAsync(mappingId);

                // DataHub uses cache-bundle API for all content retrieval
                // This method exists only for interface compatibility
                _logger.LogWarning("GetDeltaAsync called but not implemented - returning empty delta");
                // Since falls back to DateTime.MinValue when null, and Until is the current UTC
                // time. All collections are empty and DeltaSize is 0.
                var emptyDelta = new DeltaResponse
                {
                    MappingId = mappingId,
                    Since = since ?? DateTime.MinValue,
                    Until = DateTime.UtcNow,
                    AddedItems = new List<DeltaItem>(),
                    UpdatedItems = new List<DeltaItem>(),
                    DeletedItemIds = new List<string>(),
                    UpdatedMetadata = new Dictionary<string, string>(),
                    DeltaSize = 0
                };
                
                return DataHubResult<DeltaResponse>.Ok(emptyDelta);
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error getting delta for mapping {MappingId} - {ErrorCode}", mappingId, errorCode);
                return DataHubResult<DeltaResponse>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Records heartbeat from client
        /// </summary>
        public async Task<DataHubResult<HeartbeatResponse>> RecordHeartbeatAsync(
            string clientServerId, HeartbeatRequest request)
        {
            // A failed upsert part way through the list leaves the earlier upserts in place and
            // returns a failed result.
            try
            {
                // Update all subscriptions as active
                if (request.ActiveMappingIds != null && request.ActiveMappingIds.Any())
                {
                    // Each listed id is upserted as a subscription for the caller, one awaited
                    // call at a time. A duplicate id is upserted again, and a null or empty list
                    // writes nothing but still returns Success.
                    foreach (var mappingId in request.ActiveMappingIds)
                    {
                        await _repository.UpsertSubscriptionAsync(clientServerId, mappingId);
                    }
                }


                // ServerTime is UTC, and UpdatedMappings is always empty here, so clients learn of
                // no changes through this reply.
                return DataHubResult<HeartbeatResponse>.Ok(new HeartbeatResponse
                {
                    Success = true,
                    ServerTime = DateTime.UtcNow,
                    UpdatedMappings = new List<int>()
                });
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error recording heartbeat for {ServerId} - {ErrorCode}", clientServerId, errorCode);
                return DataHubResult<HeartbeatResponse>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Gets RecordSet details for a mapping
        /// </summary>
        public async Task<DataHubResult<Interfaces.RecordSetDetails>> GetRecordSetDetailsAsync(int mappingId)
        {
            try
            {
                // Only the mapping row is consulted from the database; everything else comes from
                // the cache directory.
                var mapping = await _repository.GetMappingAsync(mappingId);
                if (mapping == null)
                {
                    return DataHubResult<Interfaces.RecordSetDetails>.Fail("NOT_FOUND", $"Mapping {mappingId} not found");
                }

                // These defaults are what a caller receives when the cache directory or files are
                // absent. SourceType "RSS" and IsActive true are fixed values, not read from the
                // RecordSet.
                var details = new Interfaces.RecordSetDetails
                {
                    RecordSetId = mapping.ServerRecordSetId,
                    SourceUrl = mapping.SourceUrl,
                    SourceType = "RSS",
                    IsActive = true,
                    Title = "",
                    ItemCount = 0,
                    Metadata = new System.Collections.Generic.Dictionary<string, object>(),
                    LastModified = DateTime.MinValue,
                    TotalSize = 0
                };

                // Try to read from cache directly using configured MediasDir
                var cacheDir = Path.Combine(_mediasDir, "misc", "cache", "rss", mapping.ServerRecordSetId.ToString());
                // A missing cache directory still returns success with the defaults above, not
                // NOT_FOUND.
                if (Directory.Exists(cacheDir))
                {
                    var recordSetFile = Path.Combine(cacheDir, "recordset.json");
                    
                    if (System.IO.File.Exists(recordSetFile))
                    {
                        // Size and modification time come from the file system, in bytes and UTC.
                        var fileInfo = new FileInfo(recordSetFile);
                        details.TotalSize = fileInfo.Length;
                        details.LastModified = fileInfo.LastWriteTimeUtc;

                        // Try to get item count
                        try
                        {
                            var content = await System.IO.File.ReadAllTextAsync(recordSetFile, System.Text.Encoding.UTF8);
                            using var doc = System.Text.Json.JsonDocument.Parse(content);
                            // Only a top-level array is counted. An object such as
                            // {"items":[...]}, which the registration check also accepts, leaves
                            // ItemCount at 0.
                            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                details.ItemCount = doc.RootElement.GetArrayLength();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse failure only logs a warning; size and modification time
                            // already set above are kept.
                            _logger.LogWarning(ex, "Failed to read item count from recordset.json for RecordSet {RecordSetId}", 
                                mapping.ServerRecordSetId);
                        }
                    }

                    // Try to get metadata
                    var metadataFile = Path.Combine(cacheDir, "metadata.json");
                    if (System.IO.File.Exists(metadataFile))
                    {
                        try
                        {
                            var metadataJson = await System.IO.File.ReadAllTextAsync(metadataFile);
                            // Values deserialize as JsonElement, whose ToString gives a string's
                            // text, so {"title":"News"} yields Title "News". A file holding JSON
                            // null sets Metadata to null and Title to "".
                            var metadata = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(metadataJson);
                            details.Metadata = metadata;
                            details.Title = metadata?.ContainsKey("title") == true ? metadata["title"].ToString() : "";
                        }
                        catch (Exception ex)
                        {
                            // A bad metadata.json only logs a warning; the details gathered from
                            // recordset.json are still returned.
                            _logger.LogWarning(ex, "Failed to read metadata.json for RecordSet {RecordSetId}", 
                                mapping.ServerRecordSetId);
                        }
                    }
                }

                return DataHubResult<Interfaces.RecordSetDetails>.Ok(details);
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error getting RecordSet details for mapping {MappingId} - {ErrorCode}", 
                    mappingId, errorCode);
                return DataHubResult<Interfaces.RecordSetDetails>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Validates API key and updates usage tracking
        /// </summary>
        public async Task<DataHubResult<DataHubApiKeyInfo>> ValidateAndTrackApiKeyAsync(string apiKey, string? ipAddress)
        {
            try
            {
                // Hash the API key for lookup
                using var sha256 = SHA256.Create();
                // The key is hashed with SHA-256 over its UTF-8 bytes and encoded as Base64, a
                // 44-character string. The lookup therefore works on the hash, not the raw key. A
                // null apiKey throws in GetBytes and returns through the catch.
                var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(apiKey));
                var apiKeyHash = Convert.ToBase64String(hashBytes);

                var keyInfo = await _repository.ValidateApiKeyAsync(apiKeyHash);
                // Unknown and inactive keys get the same AUTH_FAILED result. Usage, including a
                // possibly null ipAddress, is recorded against the key's ServerId only when the
                // key is accepted.
                if (keyInfo != null && keyInfo.IsActive)
                {
                    // Update usage tracking
                    await _repository.UpdateApiKeyUsageAsync(keyInfo.ServerId, ipAddress);

                    return DataHubResult<DataHubApiKeyInfo>.Ok(keyInfo);
                }

                return DataHubResult<DataHubApiKeyInfo>.Fail("AUTH_FAILED", "Invalid or inactive API key");
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error validating API key - {ErrorCode}", errorCode);
                return DataHubResult<DataHubApiKeyInfo>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Cleanup inactive mappings with intelligent protection
        /// </summary>
        /// <param name="inactiveDays">Days of inactivity before cleanup</param>
        /// <param name="protectOriginalCreatorDays">Extra protection for original creators</param>
        /// <returns>Number of mappings cleaned up</returns>
        public async Task<DataHubResult<int>> CleanupInactiveMappingsAsync(int inactiveDays = 15, int protectOriginalCreatorDays = 30)
        {
            try
            {
                _logger.LogInformation("[DataHub] Starting cleanup of inactive mappings - InactiveDays: {InactiveDays}, ProtectCreatorDays: {ProtectDays}", 
                    inactiveDays, protectOriginalCreatorDays);

                // Get inactive mapping candidates
                var candidates = await _repository.GetInactiveMappingsAsync(inactiveDays);

                // A null or empty candidate list returns Ok(0) without touching anything.
                if (candidates == null || candidates.Count == 0)
                {
                    _logger.LogInformation("[DataHub] No inactive mappings found for cleanup");
                    return DataHubResult<int>.Ok(0);
                }

                _logger.LogInformation("[DataHub] Found {Count} inactive mapping candidates", candidates.Count);

                int cleanedCount = 0;

                // The filters run in order: creator protection first, then subscribers. With
                // defaults 15 and 30, an original creator idle 20 days is kept, while one idle 30
                // days moves on to the subscriber check. A mapping with SubscriberCount 0 is
                // deleted there; any other count keeps it.
                foreach (var candidate in candidates)
                {
                    // Additional protection for original creators with very recent activity
                    if (candidate.IsOriginalCreator && candidate.DaysInactive < protectOriginalCreatorDays)
                    {
                        _logger.LogDebug("[DataHub] Protecting mapping {MappingId} - original creator {ServerId}, inactive only {Days} days", 
                            candidate.MappingId, candidate.ClientServerId, candidate.DaysInactive);
                        continue;
                    }

                    // Don't cleanup if there are subscribers
                    if (candidate.SubscriberCount != 0)
                    {
                        _logger.LogDebug("[DataHub] Keeping mapping {MappingId} - has {Count} active subscribers", 
                            candidate.MappingId, candidate.SubscriberCount);
                        continue;
                    }

                    // Safe to cleanup
                    await _repository.DeleteMappingAsync(candidate.MappingId, 
                        $"Inactive for {candidate.DaysInactive} days, 0 subscribers", 
                        inactiveDays);

                    // The cleanup log is written after the deletion. If it throws, that mapping is
                    // already gone, the loop stops, and the call returns a failed result without a
                    // count.
                    await _repository.LogCleanupAsync(
                        candidate.RecordSetId,
                        candidate.MappingId,
                        "Inactive mapping cleanup",
                        candidate.DaysInactive,
                        candidate.SubscriberCount);

                    // Only deleted mappings are counted, so the returned number can be lower than
                    // the number of candidates.
                    cleanedCount++;

                    _logger.LogInformation("[DataHub] Deleted inactive mapping {MappingId} for RecordSet {RecordSetId} - inactive {Days} days, {Subs} subscribers", 
                        candidate.MappingId, candidate.RecordSetId, candidate.DaysInactive, candidate.SubscriberCount);
                }

                _logger.LogInformation("[DataHub] Cleanup completed - {Cleaned} mappings deleted out of {Total} candidates", 
                    cleanedCount, candidates.Count);

                return DataHubResult<int>.Ok(cleanedCount);
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error during cleanup - {ErrorCode}", errorCode);
                return DataHubResult<int>.FromException(ex, errorCode);
            }
        }

        // Helper methods
        private string ComputeHash(string input)
        {
            // Uses DataHubRepository's static generator, the same source of the SourceHash values
            // this service looks up and stores in new mappings.
            return DataHubRepository.GenerateSourceHash(input);
        }

        private bool RequiresRssApp(string url)
        {
            // Its answer selects the RSSAPP type for new RecordSets and decides whether
            // registration inspects the cache file of a reused mapping.
            return SocialMediaDetector.RequiresRssApp(url);
        }


    }
}
