/*
 * Acts as the client side of a hub link. When configuration names a central server URL and this
 * instance is not itself the hub, it registers, sends heartbeats and metrics, and pushes local
 * record sets. It can also pull or create record sets remotely and download cache bundles as ZIP
 * archives into a per-record-set folder. Every public operation except the status query first
 * checks the enabled flag, and network calls go through SendRequestAsync, apart from the bundle
 * download, which builds its own request with a longer timeout. Operation errors become
 * DataHubResult failures rather than thrown exceptions. Register, heartbeat, push and pull share
 * the last-success time and failure counter that GetConnectionStatusAsync reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Telemetry;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.DataHub;
using NorraRia.Models.Recordset;
using Stopwatch = System.Diagnostics.Stopwatch;
using Activity = System.Diagnostics.Activity;

namespace NorraRia.Datas.Common.Services.DataHub.Implementations
{
    /// <summary>
    /// Service for DataHub client operations (connecting prod7 to a central server)
    /// </summary>
    public class DataHubClientService : IDataHubClientService
    {
        private readonly IConfiguration _configuration;
        private readonly ITVToolsConfiguration _tvToolsConfig;
        private readonly ILogger<DataHubClientService> _logger;
        /// <summary>
        /// Named client from the factory. When the service is enabled, the constructor sets its
        /// base address and disables its own timeout, so every request path here supplies a
        /// cancellation token with a time limit instead.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IRecordsetCacheRepository _recordSetRepository;
        private readonly IRecordSetAdministrationService _recordSetService;
        private readonly ApiKeyDecryptionService _keyDecryptionService;

        // Configuration
        private readonly string _serverUrl;
        private readonly string _serverId;
        private readonly string _serverName;
        /// <summary>
        /// Computed once in the constructor: true only when the instance is not configured as a hub
        /// server and CentralServerUrl is non-empty. While it is false, every public method except
        /// GetConnectionStatusAsync returns a DISABLED failure, and validation and base-address
        /// setup are skipped.
        /// </summary>
        private readonly bool _isEnabled;

        // Timeout configuration (in seconds)
        private readonly int _httpTimeoutSeconds;
        /// <summary>
        /// Read from DataHub:HttpTimeoutSeconds and DataHub:BundleDownloadTimeoutSeconds,
        /// defaulting to 30 and 120. When enabled, validation bounds them to 1–600 and 1–3600
        /// seconds. The first applies to every call through SendRequestAsync, the second only to
        /// the cache-bundle download and its extraction.
        /// </summary>
        private readonly int _bundleDownloadTimeoutSeconds;

        // Connection tracking
        private DateTime? _lastSuccessfulConnection;
        /// <summary>
        /// Reset to zero on each successful register, heartbeat, push or pull, and incremented only
        /// when one of those throws; a non-success HTTP status leaves it unchanged. Together with
        /// the last-success time, which stays null until the first success, it feeds
        /// GetConnectionStatusAsync.
        /// </summary>
        private int _failedAttempts;

        /// <summary>
        /// Reads all DataHub settings once, except the API key, which is read on every request. If
        /// the client is enabled and validation fails, the InvalidOperationException escapes from
        /// the constructor, so the service cannot be built with a bad URL or an out-of-range
        /// timeout.
        /// </summary>
        public DataHubClientService(
            IConfiguration configuration,
            ITVToolsConfiguration tvToolsConfig,
            ILogger<DataHubClientService> logger,
            IHttpClientFactory httpClientFactory,
            IRecordsetCacheRepository recordSetRepository,
            IRecordSetAdministrationService recordSetService,
            ApiKeyDecryptionService keyDecryptionService)
        {
            _configuration = configuration;
            _tvToolsConfig = tvToolsConfig;
            _logger = logger;
            _httpClient = httpClientFactory.CreateClient("DataHubClient");
            _recordSetRepository = recordSetRepository;
            _recordSetService = recordSetService;
            _keyDecryptionService = keyDecryptionService;

            // Read configuration
            var dataHubSection = _configuration.GetSection("DataHub");
            // A missing IsDataHubServer key counts as false, so a configuration that only sets
            // CentralServerUrl enables the client.
            var isDataHubServer = dataHubSection.GetValue<bool>("IsDataHubServer", false);
            _serverUrl = dataHubSection.GetValue<string>("CentralServerUrl", "");
            _serverId = ""; // Will be set on registration
            _serverName = ""; // Will be set on registration

            // Timeout configuration with defaults
            _httpTimeoutSeconds = dataHubSection.GetValue<int>("HttpTimeoutSeconds", 30);
            _bundleDownloadTimeoutSeconds = dataHubSection.GetValue<int>("BundleDownloadTimeoutSeconds", 120);

            // Only activate if this is NOT a DataHub server and URL is configured
            _isEnabled = !isDataHubServer && !string.IsNullOrEmpty(_serverUrl);

            // Validate configuration if enabled
            if (_isEnabled)
            {
                // Runs before the base address is assigned, so an invalid URL is reported as a
                // validation error listing all problems rather than as a failure from new Uri.
                ValidateConfiguration();
            }

            // Configure base address
            if (_isEnabled && !string.IsNullOrEmpty(_serverUrl))
            {
                var baseUrl = _serverUrl.EndsWith("/") ? _serverUrl : _serverUrl + "/";
                // ValidateConfiguration has already accepted the URL as an absolute http or https
                // address by this point, and adding a trailing slash keeps it absolute.
                _httpClient.BaseAddress = new Uri(baseUrl);
                // The client-wide timeout is disabled. Each request applies its own configurable
                // timeout through a cancellation token.
                _httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // Per-request timeouts apply instead
            }

            _logger.LogInformation(
                "DataHub Client Service initialized. Enabled: {IsEnabled}, Server: {ServerUrl}, Timeouts: {HttpTimeout}s/{BundleTimeout}s",
                _isEnabled, _serverUrl, _httpTimeoutSeconds, _bundleDownloadTimeoutSeconds);
        }

        /// <summary>
        /// Validate configuration and throw if invalid
        /// </summary>
        private void ValidateConfiguration()
        {
            var errors = new System.Collections.Generic.List<string>();

            // Validate server URL
            if (string.IsNullOrWhiteSpace(_serverUrl))
            {
                errors.Add("DataHub:CentralServerUrl is required when DataHub is enabled");
            }
            else if (!Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri))
            {
                errors.Add($"DataHub:CentralServerUrl is not a valid URL: {_serverUrl}");
            }
            else if (uri.Scheme != "http" && uri.Scheme != "https")
            {
                errors.Add($"DataHub:CentralServerUrl must use http or https: {_serverUrl}");
            }

            // Validate timeouts
            if (_httpTimeoutSeconds <= 0)
            {
                // Timeout checks are independent of each other: a value of -5 fails only the
                // positivity check and 900 only the maximum check, so each value adds at most one
                // error.
                errors.Add($"DataHub:HttpTimeoutSeconds must be positive: {_httpTimeoutSeconds}");
            }
            if (_bundleDownloadTimeoutSeconds <= 0)
            {
                errors.Add($"DataHub:BundleDownloadTimeoutSeconds must be positive: {_bundleDownloadTimeoutSeconds}");
            }

            // Warn about very large timeouts
            if (_httpTimeoutSeconds > 600) // 10 minutes
            {
                errors.Add($"DataHub:HttpTimeoutSeconds is too large (maximum 600s): {_httpTimeoutSeconds}");
            }
            if (_bundleDownloadTimeoutSeconds > 3600) // 1 hour
            {
                errors.Add($"DataHub:BundleDownloadTimeoutSeconds is too large (maximum 3600s): {_bundleDownloadTimeoutSeconds}");
            }

            if (errors.Any())
            {
                // With two problems, the message is the header line followed by two lines, each
                // starting with "  - " and holding one collected error.
                var message = "DataHub configuration validation failed:\n" + string.Join("\n", errors.Select(e => "  - " + e));
                _logger.LogError(message);
                throw new InvalidOperationException(message);
            }

            _logger.LogInformation("DataHub configuration validated successfully");
        }

        /// <summary>
        /// Register prod7 with the central server
        /// </summary>
        public async Task<DataHubResult<bool>> RegisterWithDataHubAsync()
        {
            // Returns Ok(true) only on a success status, and the registration body is a fixed
            // object. A non-success status becomes a failure coded by DataHubErrorCodes without
            // bumping the failure counter; only exceptions such as timeouts or connection errors
            // do that.
            if (!_isEnabled)
            {
                return DataHubResult<bool>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                var registration = new
                {
                    Version = "1.0",
                    SupportedFormats = new[] { "RSS", "JSON", "XML" },
                    MaxCacheSize = 1000
                };

                // Any exception from SendRequestAsync lands in the catch below, including the
                // cancellation raised when the per-request timeout elapses.
                var response = await SendRequestAsync("api/data-hub/register", HttpMethod.Post, registration);

                if (response.IsSuccessStatusCode)
                {
                    // Only a successful response refreshes the last-success time that
                    // GetConnectionStatusAsync uses for its five-minute connected window.
                    _lastSuccessfulConnection = DateTime.UtcNow;
                    _failedAttempts = 0;
                    _logger.LogInformation("Successfully registered with DataHub central server");
                    return DataHubResult<bool>.Ok(true);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Failed to register with DataHub: {StatusCode} - {ErrorCode}", response.StatusCode, errorCode);
                    return DataHubResult<bool>.Fail(
                        errorCode,
                        $"Registration failed with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _failedAttempts++;
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error registering with DataHub central server - {ErrorCode}", errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Send a heartbeat to the central server
        /// </summary>
        public async Task<DataHubResult<bool>> SendHeartbeatAsync()
        {
            if (!_isEnabled)
            {
                return DataHubResult<bool>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                // CacheSize comes from a repository query that falls back to 0 on error, so a
                // repository failure does not stop the heartbeat. MemoryUsage is the managed heap
                // estimate in whole megabytes by integer division: 157,286,400 bytes / 1024 / 1024
                // gives 150, and anything under 1 MB gives 0.
                var heartbeat = new
                {
                    Timestamp = DateTime.UtcNow,
                    Status = "Active",
                    CacheSize = await GetLocalRecordSetCount(),
                    MemoryUsage = GC.GetTotalMemory(false) / 1024 / 1024, // MB
                    Version = "1.0"
                };

                // Follows the same counter rules as registration: success resets failures and
                // stamps the time, a bad status is only logged, and an exception increments the
                // count.
                var response = await SendRequestAsync("api/data-hub/heartbeat", HttpMethod.Post, heartbeat);

                if (response.IsSuccessStatusCode)
                {
                    _lastSuccessfulConnection = DateTime.UtcNow;
                    _failedAttempts = 0;
                    return DataHubResult<bool>.Ok(true);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Heartbeat failed: {StatusCode} - {ErrorCode}", response.StatusCode, errorCode);
                    return DataHubResult<bool>.Fail(
                        errorCode,
                        $"Heartbeat failed with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _failedAttempts++;
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error sending heartbeat to DataHub - {ErrorCode}", errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Push a local RecordSet to the central server
        /// </summary>
        public async Task<DataHubResult<bool>> PushRecordSetAsync(int recordSetId)
        {
            if (!_isEnabled)
            {
                return DataHubResult<bool>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                _logger.LogInformation("Pushing RecordSet {RecordSetId} to DataHub central", recordSetId);

                // Get the RecordSet from the local repository
                var recordSet = await _recordSetRepository.GetRecordSetByIdAsync(recordSetId);
                // A missing record set returns NOT_FOUND without contacting the server and without
                // changing the connection counters.
                if (recordSet == null)
                {
                    _logger.LogWarning("RecordSet {RecordSetId} not found locally", recordSetId);
                    return DataHubResult<bool>.Fail(
                        "NOT_FOUND",
                        $"RecordSet {recordSetId} not found locally");
                }

                // The whole repository object is serialized with Newtonsoft.Json inside this
                // wrapper, and its id is also placed in the URL path.
                var payload = new
                {
                    RecordSetId = recordSetId,
                    RecordSet = recordSet,
                    PushedAt = DateTime.UtcNow
                };

                var response = await SendRequestAsync($"api/data-hub/push-recordset/{recordSetId}", HttpMethod.Post, payload);

                if (response.IsSuccessStatusCode)
                {
                    _lastSuccessfulConnection = DateTime.UtcNow;
                    _failedAttempts = 0;
                    _logger.LogInformation("Successfully pushed RecordSet {RecordSetId} to DataHub", recordSetId);
                    return DataHubResult<bool>.Ok(true);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Failed to push RecordSet {RecordSetId}: {StatusCode} - {ErrorCode}", recordSetId, response.StatusCode, errorCode);
                    return DataHubResult<bool>.Fail(
                        errorCode,
                        $"Failed to push RecordSet {recordSetId} with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _failedAttempts++;
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error pushing RecordSet {RecordSetId} to DataHub - {ErrorCode}", recordSetId, errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Pull a RecordSet bundle from the central server
        /// </summary>
        public async Task<DataHubResult<DataHubBundle>> PullRecordSetAsync(int recordSetId)
        {
            if (!_isEnabled)
            {
                return DataHubResult<DataHubBundle>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                _logger.LogInformation("Pulling RecordSet {RecordSetId} from DataHub central", recordSetId);

                // GET without a body. The id in the path is whatever the caller passes, and
                // GetOrCreateRecordSetAsync passes its local record set id.
                var response = await SendRequestAsync($"api/data-hub/bundle/{recordSetId}", HttpMethod.Get);

                if (response.IsSuccessStatusCode)
                {
                    // SendAsync buffered the body before its timeout token was disposed, so this
                    // read comes from memory.
                    var content = await response.Content.ReadAsStringAsync();
                    // The deserialized bundle is wrapped in Ok as is; none of its fields are
                    // checked.
                    var bundle = JsonConvert.DeserializeObject<DataHubBundle>(content);

                    _lastSuccessfulConnection = DateTime.UtcNow;
                    _failedAttempts = 0;
                    _logger.LogInformation("Successfully pulled RecordSet {RecordSetId} from DataHub", recordSetId);
                    return DataHubResult<DataHubBundle>.Ok(bundle);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Failed to pull RecordSet {RecordSetId}: {StatusCode} - {ErrorCode}", recordSetId, response.StatusCode, errorCode);
                    return DataHubResult<DataHubBundle>.Fail(
                        errorCode,
                        $"Failed to pull RecordSet {recordSetId} with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _failedAttempts++;
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error pulling RecordSet {RecordSetId} from DataHub - {ErrorCode}", recordSetId, errorCode);
                return DataHubResult<DataHubBundle>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Synchronize all active RecordSets
        /// </summary>
        public async Task<DataHubResult<DataHubSyncResult>> SyncAllRecordSetsAsync()
        {
            if (!_isEnabled)
            {
                return DataHubResult<DataHubSyncResult>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            var result = new DataHubSyncResult { SyncStartedAt = DateTime.UtcNow };

            try
            {
                _logger.LogInformation("Starting full RecordSet synchronization with DataHub central");

                // Get all active RecordSets from local system
                var activeRecordSets = await _recordSetRepository.GetActiveRecordSetsAsync();
                // Only active record sets are pushed. Each loop pass adds one to exactly one of
                // the two counters, so SuccessfulSyncs plus FailedSyncs equals TotalRecordSets
                // once the loop ends.
                result.TotalRecordSets = activeRecordSets.Count;

                // Pushes run one after another with a 100 ms pause after each, including the last,
                // so 20 record sets spend at least 2 seconds in delays alone. A failed push is
                // added to Errors with its code and message and does not stop the loop.
                foreach (var recordSet in activeRecordSets)
                {
                    // PushRecordSetAsync reports failures as results, so this catch handles only
                    // exceptions that escape it. Either way, the record set counts as one failed
                    // sync.
                    try
                    {
                        var pushResult = await PushRecordSetAsync(recordSet.Id);
                        if (pushResult.Success)
                        {
                            result.SuccessfulSyncs++;
                        }
                        else
                        {
                            result.FailedSyncs++;
                            result.Errors.Add($"Failed to sync RecordSet {recordSet.Id}: {pushResult.ErrorCode} - {pushResult.ErrorMessage}");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.FailedSyncs++;
                        result.Errors.Add($"Error syncing RecordSet {recordSet.Id}: {ex.Message}");
                    }

                    // Delay between syncs to avoid overload
                    await Task.Delay(100);
                }

                // An empty active list yields Success true with all counts at 0. The outer result
                // is Ok even when some pushes failed, so callers must check Success and Errors.
                result.Success = result.FailedSyncs == 0;
                result.SyncCompletedAt = DateTime.UtcNow;

                _logger.LogInformation("Synchronization completed. Success: {Success}/{Total}",
                    result.SuccessfulSyncs, result.TotalRecordSets);

                return DataHubResult<DataHubSyncResult>.Ok(result);
            }
            catch (Exception ex)
            {
                // Reached when fetching the active list fails or anything outside the per-item try
                // throws. The returned failure carries the code from DataHubErrorCodes, a message
                // and the exception itself.
                _logger.LogError(ex, "Error during full synchronization");
                result.Success = false;
                result.Errors.Add($"Synchronization error: {ex.Message}");
                result.SyncCompletedAt = DateTime.UtcNow;

                return DataHubResult<DataHubSyncResult>.Fail(
                    DataHubErrorCodes.FromException(ex),
                    $"Synchronization failed: {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Get connection status
        /// </summary>
        public Task<DataHubResult<DataHubConnectionStatus>> GetConnectionStatusAsync()
        {
            // Connected means enabled plus a success within the last five minutes: a success 3
            // minutes ago gives true, one 6 minutes ago false, and no success yet false. The
            // method makes no network call and always returns Ok, even when disabled. LastError is
            // a count summary such as "Failed 3 attempts", not the text of the last exception.
            var status = new DataHubConnectionStatus
            {
                IsConnected = _isEnabled
                              && _lastSuccessfulConnection.HasValue
                              && (DateTime.UtcNow - _lastSuccessfulConnection.Value).TotalMinutes < 5,
                ServerUrl = _serverUrl,
                LastSuccessfulConnection = _lastSuccessfulConnection,
                FailedAttempts = _failedAttempts,
                LastError = _failedAttempts > 0 ? $"Failed {_failedAttempts} attempts" : null
            };

            return Task.FromResult(DataHubResult<DataHubConnectionStatus>.Ok(status));
        }

        /// <summary>
        /// Send metrics to the central server
        /// </summary>
        public async Task<DataHubResult<bool>> SendMetricsAsync(Dictionary<string, object> metrics)
        {
            if (!_isEnabled)
            {
                return DataHubResult<bool>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                // The metrics dictionary is passed through unchanged. This method neither stamps
                // the last-success time nor changes the failure counter, and it returns a bad
                // status without logging it; only exceptions are logged.
                var payload = new
                {
                    Timestamp = DateTime.UtcNow,
                    Metrics = metrics
                };

                var response = await SendRequestAsync("api/data-hub/metrics", HttpMethod.Post, payload);

                if (response.IsSuccessStatusCode)
                {
                    return DataHubResult<bool>.Ok(true);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    return DataHubResult<bool>.Fail(
                        errorCode,
                        $"Failed to send metrics with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error sending metrics to DataHub - {ErrorCode}", errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        #region Private Methods

        /// <summary>
        /// Send an HTTP request to the central server
        /// </summary>
        private async Task<HttpResponseMessage> SendRequestAsync(string endpoint, HttpMethod method, object data = null)
        {
            // The endpoint is relative and resolves against the base address, which the
            // constructor sets only when enabled; each caller checks the enabled flag before
            // getting here.
            var request = new HttpRequestMessage(method, endpoint);

            // Add authentication header
            var apiKey = GetCurrentApiKey();
            // The key is read and decrypted on each request. If it is missing or cannot be
            // decrypted, the request still goes out with an empty header value, and the server's
            // status decides the outcome.
            request.Headers.Add("X-DataHub-API-Key", apiKey);

            // Add data if present
            if (data != null)
            {
                // Only non-null data gets a JSON body. The bundle pull passes none, while the
                // DELETE in ReleaseRecordSetAsync does carry one.
                var json = JsonConvert.SerializeObject(data);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }

            // The token source lives until this method returns. SendAsync without a completion
            // option buffers the full response body before completing, so the limit covers both
            // headers and body. On expiry it throws a TaskCanceledException, which each caller's
            // catch turns into a failed result.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_httpTimeoutSeconds));
            var response = await _httpClient.SendAsync(request, cts.Token);
            return response;
        }

        /// <summary>
        /// Get the current API key from encrypted configuration
        /// </summary>
        private string GetCurrentApiKey()
        {
            try
            {
                // Configuration is read afresh on every call rather than cached in the
                // constructor. A blank or whitespace value is logged and returned as an empty
                // string.
                var dataHubSection = _configuration.GetSection("DataHub");
                var apiKey = dataHubSection.GetValue<string>("ApiKey", "");

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    _logger.LogWarning("[DataHub] API Key not configured in appsettings.json");
                    return "";
                }

                // Decrypt API Key only when needed
                var decryptedKey = _keyDecryptionService.DecryptApiKeyIfNeeded(apiKey);
                // Decryption is delegated to the injected service. Any exception it throws is
                // logged below and also mapped to an empty string, so no key-related exception
                // reaches the callers.
                return decryptedKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DataHub] Error loading/decrypting API Key from configuration");
                return "";
            }
        }

        /// <summary>
        /// Get the number of local RecordSets
        /// </summary>
        private async Task<int> GetLocalRecordSetCount()
        {
            try
            {
                // Loads the full active list just to count it; any repository error yields 0, so
                // the heartbeat can still be sent.
                var activeRecordSets = await _recordSetRepository.GetActiveRecordSetsAsync();
                return activeRecordSets.Count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting local RecordSet count - returning 0");
                return 0;
            }
        }

        /// <summary>
        /// Create a RecordSet on the central DataHub server
        /// </summary>
        public async Task<DataHubResult<DataHubBundle>> CreateRecordSetOnCentralAsync(string sourceUrl, int localRecordSetId)
        {
            if (!_isEnabled)
            {
                return DataHubResult<DataHubBundle>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                // Creation takes two steps. The server builds a record set from the URL and
                // replies with its own id, then the matching cache bundle is downloaded and
                // unpacked under the local id. Neither step touches the connection counters.
                _logger.LogInformation("Creating RecordSet on DataHub central for URL: {Url}, LocalId: {Id}", sourceUrl, localRecordSetId);

                // Send the Prod6 RecordSet ID so prod7 can create/reuse the mapping
                var createRequest = new
                {
                    SourceUrl = sourceUrl,
                    LocalRecordSetId = localRecordSetId,
                    CreatedAt = DateTime.UtcNow
                };

                // The local id travels in the body. The recordSetId in the reply is the server's
                // own id and is kept separate from it from here on.
                var response = await SendRequestAsync("api/data-hub/create-from-url", HttpMethod.Post, createRequest);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // The reply is read as a dynamic JSON object. Both its lowercase success and
                    // recordSetId properties must be present, with success true; otherwise
                    // INVALID_DATA is returned.
                    var result = JsonConvert.DeserializeObject<dynamic>(content);

                    if (result?.success == true && result?.recordSetId != null)
                    {
                        // The server id is used in the download URL and the local id names the
                        // destination folder.
                        int prod7RecordSetId = (int)result.recordSetId;
                        _logger.LogInformation("Successfully created RecordSet {Prod7Id} on DataHub central for URL: {Url}",
                            prod7RecordSetId, sourceUrl);

                        // Download and extract the cache bundle from prod7
                        var result2 = await DownloadAndExtractCacheBundleAsync(prod7RecordSetId, localRecordSetId);

                        // The download returns false instead of throwing, so every cause (bad
                        // status, timeout, I/O or a broken archive) is reported here as
                        // NETWORK_ERROR. The detailed reason appears only in the download's own
                        // logs and telemetry.
                        if (result2)
                        {
                            // The returned bundle holds the server's id and the URL with an empty
                            // item list; the content itself is the files written to the local
                            // cache folder.
                            var bundle = new DataHubBundle
                            {
                                RecordSetId = prod7RecordSetId,
                                SourceUrl = sourceUrl,
                                Items = new List<BundleItem>()
                            };
                            return DataHubResult<DataHubBundle>.Ok(bundle);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to download/extract cache bundle for RecordSet {RecordSetId}", prod7RecordSetId);
                            return DataHubResult<DataHubBundle>.Fail(
                                "NETWORK_ERROR",
                                $"Failed to download cache bundle for RecordSet {prod7RecordSetId}");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("DataHub returned unsuccessful response for URL: {Url}", sourceUrl);
                        return DataHubResult<DataHubBundle>.Fail(
                            "INVALID_DATA",
                            $"DataHub returned invalid response for URL: {sourceUrl}");
                    }
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Failed to create RecordSet on DataHub: {StatusCode} - {ErrorCode}", response.StatusCode, errorCode);
                    return DataHubResult<DataHubBundle>.Fail(
                        errorCode,
                        $"Failed to create RecordSet with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error creating RecordSet on DataHub central - {ErrorCode}", errorCode);
                return DataHubResult<DataHubBundle>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Get or create a RecordSet on the central DataHub server
        /// If the RecordSet doesn't exist, creates it with the provided URL
        /// </summary>
        public async Task<DataHubResult<DataHubBundle>> GetOrCreateRecordSetAsync(string sourceUrl, int localRecordSetId)
        {
            if (!_isEnabled)
            {
                return DataHubResult<DataHubBundle>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                // First try to pull the existing RecordSet
                var pullResult = await PullRecordSetAsync(localRecordSetId);
                // Tries the pull first, so an existing server record set is returned without
                // starting a creation and download.
                if (pullResult.Success)
                {
                    _logger.LogDebug("RecordSet {Id} found on DataHub central", localRecordSetId);
                    return pullResult;
                }

                // If it doesn't exist, create it
                if (pullResult.ErrorCode == "NOT_FOUND")
                {
                    // Creation is attempted only when the pull's error code is exactly NOT_FOUND.
                    // Timeouts, network errors and every other code are returned to the caller
                    // unchanged.
                    _logger.LogInformation("RecordSet {Id} not found, creating on DataHub central for URL: {Url}", localRecordSetId, sourceUrl);
                    var createResult = await CreateRecordSetOnCentralAsync(sourceUrl, localRecordSetId);
                    return createResult;
                }

                // Other error (timeout, network, etc.)
                return pullResult;
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error in GetOrCreateRecordSetAsync - {ErrorCode}", errorCode);
                return DataHubResult<DataHubBundle>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Release a RecordSet on the central DataHub server
        /// Called when iframe is closed by user to clean up temporary RecordSets
        /// </summary>
        public async Task<DataHubResult<bool>> ReleaseRecordSetAsync(string sourceUrl, int localRecordSetId)
        {
            if (!_isEnabled)
            {
                return DataHubResult<bool>.Fail(
                    "DISABLED",
                    "DataHub client is not enabled");
            }

            try
            {
                _logger.LogInformation("Releasing temporary RecordSet on DataHub central. URL: {Url}, LocalId: {Id}", sourceUrl, localRecordSetId);

                // Sent as a DELETE whose JSON body names the URL and local id and flags the record
                // set as temporary. The connection counters are not updated here either.
                var releaseRequest = new
                {
                    SourceUrl = sourceUrl,
                    LocalRecordSetId = localRecordSetId,
                    IsTemporary = true,
                    ReleasedAt = DateTime.UtcNow
                };

                var response = await SendRequestAsync("api/data-hub/release", HttpMethod.Delete, releaseRequest);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Successfully released temporary RecordSet on DataHub central");
                    return DataHubResult<bool>.Ok(true);
                }
                else
                {
                    var errorCode = DataHubErrorCodes.FromHttpStatusCode((int)response.StatusCode);
                    _logger.LogWarning("Failed to release RecordSet on DataHub: {StatusCode} - {ErrorCode}", response.StatusCode, errorCode);
                    return DataHubResult<bool>.Fail(
                        errorCode,
                        $"Failed to release RecordSet with status {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                var errorCode = DataHubErrorCodes.FromException(ex);
                _logger.LogError(ex, "Error releasing RecordSet on DataHub central - {ErrorCode}", errorCode);
                return DataHubResult<bool>.FromException(ex, errorCode);
            }
        }

        /// <summary>
        /// Download and extract the cache bundle from the remote server (prod7)
        /// </summary>
        private async Task<bool> DownloadAndExtractCacheBundleAsync(int remoteRecordSetId, int localRecordSetId)
        {
            // Start DataHub telemetry activity
            using var activity = DataHubTelemetry.StartDownloadBundleActivity(remoteRecordSetId, localRecordSetId);
            // The stopwatch times the download plus extraction and is read only on success;
            // failures are recorded on the activity without a duration. The activity may be null,
            // hence the null-conditional calls below.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.LogInformation("[DataHub] Downloading cache bundle from prod7 - Remote ID: {RemoteId}, Local ID: {LocalId}, Timeout: {Timeout}s",
                    remoteRecordSetId, localRecordSetId, _bundleDownloadTimeoutSeconds);

                // Request the cache bundle using the remote RecordSet ID (prod7)
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/data-hub/cache-bundle/{remoteRecordSetId}");

                // Builds the request directly, instead of through SendRequestAsync, so the longer
                // bundle timeout applies. The token source is declared at method scope, so the
                // same limit also bounds reading and writing each archive entry, not just the HTTP
                // call.
                var apiKey = GetCurrentApiKey();
                request.Headers.Add("X-DataHub-API-Key", apiKey);

                // Use configurable timeout for bundle download
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_bundleDownloadTimeoutSeconds));
                // Per-request token for the bundle timeout. The client-wide HttpClient.Timeout is
                // disabled in the constructor, so this limit alone bounds the download.
                var response = await _httpClient.SendAsync(request, cts.Token);

                // A non-success status returns false before any directory is created or file
                // written.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("[DataHub] Failed to download cache bundle: {StatusCode} - {ReasonPhrase}",
                        response.StatusCode, response.ReasonPhrase);
                    return false;
                }

                // Content-Length may be absent, in which case the log shows "unknown".
                _logger.LogDebug("[DataHub] Download successful, Content-Type: {ContentType}, Length: {Length}",
                    response.Content.Headers.ContentType, response.Content.Headers.ContentLength?.ToString() ?? "unknown");

                // Get the ZIP file stream
                using var zipStream = await response.Content.ReadAsStreamAsync();

                // Determine the local cache directory path using local RecordSet ID
                var localCacheDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "cache", "rss", localRecordSetId.ToString());

                // Ensure the directory exists
                if (!Directory.Exists(localCacheDir))
                {
                    // CreateDirectory also creates missing parent folders. Files already in this
                    // folder but absent from the archive stay in place, since nothing is removed
                    // before extraction.
                    Directory.CreateDirectory(localCacheDir);
                    _logger.LogInformation("[DataHub] Created cache directory: {Path}", localCacheDir);
                }

                // Extract the ZIP file to the local cache directory
                using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);

                // Entries.Count includes directory entries and entries skipped below, so the
                // logged and recorded counts can exceed the number of files written.
                _logger.LogInformation("[DataHub] Starting extraction of {Count} entries from ZIP archive", archive.Entries.Count);

                // Normalized with a trailing separator so the prefix test below cannot accept a
                // sibling folder; without it, a root of .../rss/7 would also match
                // .../rss/70/file.
                var cacheRoot = Path.GetFullPath(localCacheDir);
                if (!cacheRoot.EndsWith(Path.DirectorySeparatorChar))
                {
                    cacheRoot += Path.DirectorySeparatorChar;
                }

                var entryIndex = 0;
                foreach (var entry in archive.Entries)
                {
                    entryIndex++;

                    // Skip directory entries
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // Directory entries have an empty Name because their full name ends with a
                        // separator. Folders are created on demand from each file's path instead.
                        _logger.LogDebug("[DataHub] Skipping directory entry: {FullName}", entry.FullName);
                        continue;
                    }

                    // Resolving the combined path removes ".." segments, so an entry named
                    // ../8/a.xml lands outside the root and is skipped with a warning. A rooted
                    // entry name replaces the root in Path.Combine and is skipped the same way.
                    // The comparison is ordinal, so it is case-exact.
                    var destinationPath = Path.GetFullPath(Path.Combine(cacheRoot, entry.FullName));
                    if (!destinationPath.StartsWith(cacheRoot, StringComparison.Ordinal))
                    {
                        _logger.LogWarning("[DataHub] Skipping entry outside cache directory: {FullName}", entry.FullName);
                        continue;
                    }
                    _logger.LogDebug("[DataHub] Extracting entry {Index}/{Total}: {Name} ({Size} bytes)",
                        entryIndex, archive.Entries.Count, entry.FullName, entry.Length);

                    // Ensure the destination directory exists
                    var destinationDir = Path.GetDirectoryName(destinationPath);
                    // Covers nested entries such as images/a.jpg whose subfolder does not exist
                    // yet.
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir!);
                        _logger.LogDebug("[DataHub] Created subdirectory: {Dir}", destinationDir);
                    }

                    // Special handling for recordset.json: replace remote RecordSetId with local RecordSetId
                    if (entry.Name.Equals("recordset.json", StringComparison.OrdinalIgnoreCase) || entry.Name.Equals("recordset.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both metadata file names, matched case-insensitively, are read as text
                        // so their embedded ids can be rewritten; every other entry is copied byte
                        // for byte.
                        using var entryStream = entry.Open();
                        using var reader = new StreamReader(entryStream);
                        var content = await reader.ReadToEndAsync(cts.Token);

                        // Replace the remote RecordSetId inside CacheUrl from the metadata file
                        var originalCacheUrlPattern = $"/rss/{remoteRecordSetId}/";
                        // Every occurrence in the file is rewritten, not only a CacheUrl value.
                        // With remote id 42 and local id 7, "/rss/42/" becomes "/rss/7/", and the
                        // surrounding slashes keep "/rss/421/" from matching.
                        var replacementCacheUrlPattern = $"/rss/{localRecordSetId}/";
                        content = content.Replace(originalCacheUrlPattern, replacementCacheUrlPattern);

                        _logger.LogInformation("[DataHub] Replaced RecordSetId in {FileName}: {Remote} → {Local}", entry.Name, remoteRecordSetId, localRecordSetId);

                        // Written back as text, replacing any existing file at that path.
                        await File.WriteAllTextAsync(destinationPath, content, cts.Token);
                        _logger.LogDebug("[DataHub] Written modified file: {Path}", destinationPath);
                    }
                    else
                    {
                        // Extract other files directly
                        using var entryStream = entry.Open();
                        // File.Create truncates an existing file, so downloading a bundle again
                        // replaces files that have the same names.
                        using var fileStream = File.Create(destinationPath);
                        await entryStream.CopyToAsync(fileStream, cts.Token);
                        _logger.LogDebug("[DataHub] Extracted file: {Path}", destinationPath);
                    }
                }

                _logger.LogInformation("[DataHub] Successfully extracted {Count} files to {Path}",
                    archive.Entries.Count, localCacheDir);

                // Stop telemetry and record success
                stopwatch.Stop();
                // Telemetry receives the entry count and the declared response length, which is 0
                // for the cache stats and null for the success record when the server sent no
                // Content-Length.
                activity?.RecordCacheStats(archive.Entries.Count, response.Content.Headers.ContentLength ?? 0);
                activity?.RecordSuccess(
                    stopwatch.ElapsedMilliseconds,
                    response.Content.Headers.ContentLength,
                    archive.Entries.Count);

                _logger.LogInformation("[DataHub] Cache bundle download and extraction completed successfully for RecordSet {LocalId}", localRecordSetId);
                return true;
            }
            catch (TaskCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
            {
                // The filter restricts this branch to cancellations whose token was signalled,
                // which here is the bundle timeout; other cancellations fall through to the final
                // catch. The TIMEOUT code goes only to telemetry, since the method just returns
                // false.
                _logger.LogError(ex, "[DataHub] Cache bundle download timed out after {Timeout}s for RecordSet {RemoteId}",
                    _bundleDownloadTimeoutSeconds, remoteRecordSetId);
                activity?.RecordFailure(ex, "TIMEOUT");
                return false;
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures from SendAsync; the caller maps the resulting false to
                // NETWORK_ERROR and no failure counter is touched.
                _logger.LogError(httpEx, "[DataHub] Network error downloading cache bundle for RecordSet {RemoteId}: {Message}",
                    remoteRecordSetId, httpEx.Message);
                activity?.RecordFailure(httpEx, "NETWORK_ERROR");
                return false;
            }
            catch (IOException ioEx)
            {
                // Covers disk errors while creating folders or writing files. A corrupt archive
                // raises InvalidDataException, which is not an IOException, so the last catch
                // handles it.
                _logger.LogError(ioEx, "[DataHub] I/O error extracting cache bundle for RecordSet {LocalId}: {Message}",
                    localRecordSetId, ioEx.Message);
                activity?.RecordFailure(ioEx, "IO_ERROR");
                return false;
            }
            catch (Exception ex)
            {
                // The catch-all records the failure without an error code; the caller sees the
                // same false as for every other failure.
                _logger.LogError(ex, "[DataHub] Unexpected error downloading/extracting cache bundle for RecordSet {RemoteId}/{LocalId}",
                    remoteRecordSetId, localRecordSetId);
                activity?.RecordFailure(ex, null);
                return false;
            }
        }

        #endregion
    }
}
