/*
 * Runs diagnostics for RSS feed processing and for device commands. It puts feeds through the RSS
 * orchestrator, either as a dry run or with saving, and runs a fixed suite of six feeds against
 * expected outcomes. It reports on and inspects the RecordSetCache table and the per-RecordSet
 * cache folders under a fixed media root, and can wipe that test environment. Each feed test first
 * gets a temporary RecordSet from the cache service, passes its ID to the orchestrator, and maps
 * the outcome onto RssTestResult. The only shared state is the last suite start time, held in
 * memory by this instance. Device commands use the optional legacy web service client to look up
 * the company, open an admin session, send the command, optionally poll for a reply, and release
 * the session.
 */
using System.Text;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.DataHub.Implementations
{
    /// <summary>
    /// Service de test pour le RSS Hub.
    /// </summary>
    public class DataHubTestService : IDataHubTestService
    {
        private readonly ILogger<DataHubTestService> _logger;
        private readonly IRssOrchestrator _rssOrchestrator;
        private readonly IRecordSetCacheService _cacheService;
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Optional dependency; only SendDeviceCommandAsync uses it, and when it is null that
        /// method returns a failed result without contacting anything.
        /// </summary>
        private readonly ILegacyWebServiceClient? _legacyWebServiceClient;
        private readonly string _connectionString;
        /// <summary>
        /// Fixed media root; every cache path here is built as
        /// &lt;root&gt;\misc\cache\rss\&lt;RecordSetId&gt;, so changing it moves where tests,
        /// status counts, inspection and the reset all look.
        /// </summary>
        private readonly string _mediasDir;

        // Track last test run (memory only)
        private DateTime? _lastTestRunTime;

        /// <summary>
        /// The connection string is read once here, and each database method opens its own
        /// short-lived connection with it.
        /// </summary>
        public DataHubTestService(
            ILogger<DataHubTestService> logger,
            IRssOrchestrator rssOrchestrator,
            IRecordSetCacheService cacheService,
            ITVToolsConfiguration configuration,
            ILegacyWebServiceClient? legacyWebServiceClient = null)
        {
            _logger = logger;
            _rssOrchestrator = rssOrchestrator;
            _cacheService = cacheService;
            _configuration = configuration;
            _legacyWebServiceClient = legacyWebServiceClient;

            // Get connection string from configuration
            _connectionString = configuration.ConnectionString;
            _mediasDir = @"D:\Medias";
        }

        #region Test des flux

        /// <summary>
        /// Runs a feed through the orchestrator with at most 10 items and a document trace
        /// requested, and reports it as unsaved. The orchestrator still needs a RecordSet, so a
        /// temporary one is created first and processing runs in Update mode against it. Exceptions
        /// are turned into a failed result with ErrorCode "EXCEPTION" rather than rethrown.
        /// </summary>
        public async Task<RssTestResult> TestFeedDryRunAsync(string url)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Collected through the whole run and handed back in DebugLogs so callers can see the
            // steps, including the fallback and override decisions below.
            var debugLogs = new List<string>();

            try
            {
                _logger.LogInformation("[TEST] Dry-run test for URL: {Url}", url);
                debugLogs.Add($"Starting dry-run test for {url}");

                // Create a temporary RecordSet for the test
                // NOTE: We use Update mode because the temporary RecordSet already exists
                var tempSessionId = $"dry-run-{Guid.NewGuid():N}";

                // The session ID is "dry-run-" followed by 32 hex digits from the GUID "N" format,
                // so every dry run gets its own temporary RecordSet.
                var tempRecordSetId = await _cacheService.CreateTemporaryRecordSetAsync(url, "RSS", tempSessionId);
                debugLogs.Add($"Created temporary RecordSet ID: {tempRecordSetId} for dry-run");

                // Use Update mode since we have an existing RecordSet
                var request = new RssProcessingRequest
                {
                    Url = url,
                    ExistingRecordSetId = tempRecordSetId,
                    Mode = Models.RSS.ProcessingMode.Update,
                    DownloadMedia = true,
                    MaxItems = 10,
                    AdditionalData = new Dictionary<string, object>
                    {
                        ["doc-trace"] = "true"  // Request document file generation
                    }
                };

                // Control is handed to the orchestrator with the existing RecordSet ID,
                // DownloadMedia on, the 10-item cap and the "doc-trace" flag. The statistics and
                // success adjustments below only reinterpret what comes back.
                var result = await _rssOrchestrator.ProcessRssFeedAsync(request);
                stopwatch.Stop();

                // Debug: Log statistics
                var itemsProcessed = result.Statistics?.ItemsProcessed ?? 0;
                // A count of 0 can mean either no statistics or a real zero. In both cases the
                // parsed item list is used when it has entries. For example, null Statistics with
                // 7 Items reports 7.
                if (itemsProcessed == 0)
                {
                    // Fallback: use Items.Count if statistics not set
                    if (result.Items?.Any() == true)
                    {
                        itemsProcessed = result.Items.Count;
                        debugLogs.Add($"Using Items.Count as fallback: {itemsProcessed} items");
                    }
                }

                if (result.Statistics != null)
                {
                    debugLogs.Add($"Statistics - ItemsProcessed: {result.Statistics.ItemsProcessed}, ItemCount: {result.Statistics.ItemCount}");
                }

                // Si Success=false mais des items trouvés, on considère comme un succès
                // Cela peut arriver si les identifiants sont manquants mais les items ont quand même été parsés
                if (!result.Success && result.Items?.Any() == true)
                {
                    // A failed run that still parsed items is reported as a warning with all of
                    // its errors, and may then be promoted to success.
                    debugLogs.Add($"WARNING: Success=false but {result.Items.Count} items found");
                    if (result.Errors?.Any() == true)
                    {
                        debugLogs.Add($"Errors: {string.Join(", ", result.Errors)}");
                    }
                    // The override happens only when Errors is non-null and no error contains
                    // "SECURITY" or "TIMEOUT". For example, 4 items with the single error "missing
                    // credentials" become Success=true, while an error containing "TIMEOUT" keeps
                    // it false. When Errors is null, no override happens.
                    if (result.Items.Count > 0 && result.Errors != null && !result.Errors.Any(e => e.Contains("SECURITY") || e.Contains("TIMEOUT")))
                    {
                        debugLogs.Add("Overriding Success to true (items found, no critical errors)");
                        result.Success = true;
                    }
                }

                // ErrorMessage and the HTML flags both come from the first error only, and the
                // check is a case-sensitive "HTML" substring match. An overridden success can
                // therefore still carry an ErrorMessage.
                var testResult = new RssTestResult
                {
                    Url = url,
                    Success = result.Success,
                    ErrorMessage = result.Errors?.FirstOrDefault(),
                    ErrorCode = result.Errors?.FirstOrDefault()?.Contains("HTML") == true ? "HTML_INSTEAD_OF_RSS" : null,
                    ItemCount = itemsProcessed,
                    DetectedFields = ExtractDetectedFields(result.Items),
                    IsHtml = result.Errors?.FirstOrDefault()?.Contains("HTML") == true,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                    WasSaved = false,
                    DebugLogs = debugLogs,
                    ExecutionTrace = result.ExecutionTrace,
                    HasExecutionTrace = result.ExecutionTrace != null
                };

                // These closing lines are added to the same list after the result is built, so
                // they follow the statistics and override entries in the log.
                if (result.Success)
                {
                    debugLogs.Add($"Success: {testResult.ItemCount} items found");
                }
                else
                {
                    debugLogs.Add($"Failed: {testResult.ErrorMessage}");
                }

                return testResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in dry-run test");
                stopwatch.Stop();

                return new RssTestResult
                {
                    Url = url,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ErrorCode = "EXCEPTION",
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                    WasSaved = false,
                    DebugLogs = debugLogs
                };
            }
        }

        /// <summary>
        /// Runs a feed against a newly created temporary RecordSet and reports where its cache
        /// folder should be. Unlike the dry run, it uses the orchestrator overload that takes the
        /// URL and RecordSet ID, reads ItemCount from statistics only, and never overrides Success.
        /// Exceptions come back as a failed result with ErrorCode "EXCEPTION".
        /// </summary>
        public async Task<RssTestResult> TestFeedWithSaveAsync(string url, string? sessionId = null)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var debugLogs = new List<string>();

            try
            {
                _logger.LogInformation("[TEST] Test with save for URL: {Url}", url);
                debugLogs.Add($"Starting test with save for {url}");

                // Generate session ID if not provided
                if (sessionId == null)
                {
                    // A missing session ID becomes "test-" plus 32 hex digits; callers such as the
                    // suite pass their own "suite-" IDs instead.
                    sessionId = $"test-{Guid.NewGuid():N}";
                }

                // Create a temporary RecordSet
                var recordSetId = await _cacheService.CreateTemporaryRecordSetAsync(url, "RSS", sessionId);
                // The RecordSet ID from this call ties the result, the cache path and any later
                // InspectCacheAsync call together.
                debugLogs.Add($"Created temporary RecordSet ID: {recordSetId}");

                // Process the feed
                var result = await _rssOrchestrator.ProcessRssFeedAsync(url, recordSetId);
                stopwatch.Stop();

                // Get cache path
                var cachePath = Path.Combine(_mediasDir, "misc", "cache", "rss", recordSetId.ToString());

                // CachePath is only computed, never checked for existence; InspectCacheAsync is
                // the way to confirm what was written there. ItemCount is 0 whenever Statistics is
                // null.
                var testResult = new RssTestResult
                {
                    Url = url,
                    Success = result.Success,
                    ErrorMessage = result.Errors?.FirstOrDefault(),
                    ErrorCode = result.Errors?.FirstOrDefault()?.Contains("HTML") == true ? "HTML_INSTEAD_OF_RSS" : null,
                    ItemCount = result.Statistics?.ItemsProcessed ?? 0,
                    DetectedFields = ExtractDetectedFields(result.Items),
                    IsHtml = result.Errors?.FirstOrDefault()?.Contains("HTML") == true,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                    RecordSetId = recordSetId,
                    CachePath = cachePath,
                    WasSaved = true,
                    DebugLogs = debugLogs
                };

                if (result.Success)
                {
                    debugLogs.Add($"Success: {testResult.ItemCount} items saved to RecordSet {recordSetId}");
                }
                else
                {
                    debugLogs.Add($"Failed: {testResult.ErrorMessage}");
                }

                return testResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in test with save");
                stopwatch.Stop();

                return new RssTestResult
                {
                    Url = url,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ErrorCode = "EXCEPTION",
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
                    WasSaved = false,
                    DebugLogs = debugLogs
                };
            }
        }

        /// <summary>
        /// Runs six fixed cases one after another through TestFeedWithSaveAsync. Each case creates
        /// its own temporary RecordSet and cache folder. A case passes when the actual success
        /// equals the expected one, so a feed expected to fail passes by failing.
        /// </summary>
        public async Task<TestSuiteResult> RunFullTestSuiteAsync(bool resetBeforeTests = false)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The start time is recorded before any reset or test, so GetTestStatusAsync shows it
            // even if the run is still in progress or a case fails.
            _lastTestRunTime = DateTime.UtcNow;

            // The reset result is discarded here; WasReset only echoes the flag. A failed reset
            // still lets the tests run.
            if (resetBeforeTests)
            {
                await ResetTestEnvironmentAsync();
            }

            // The first three cases are expected to succeed and the last three to fail, such as an
            // HTML page or a host that cannot resolve. With all six behaving as expected, Passed=6
            // and Failed=0.
            var testCases = new[]
            {
                (url: "https://www.lefigaro.fr/rss/figaro_actualites.xml", shouldWork: true, name: "Le Figaro"),
                (url: "https://feeds.feedburner.com/codinghorror", shouldWork: true, name: "FeedBurner"),
                (url: "https://www.lemonde.fr/rss/une.xml", shouldWork: true, name: "Le Monde"),
                (url: "https://www.cloudflare.com/rss", shouldWork: false, name: "Cloudflare Protection"),
                (url: "https://www.google.com", shouldWork: false, name: "HTML instead of RSS"),
                (url: "https://invalid-url-12345.com/rss", shouldWork: false, name: "Invalid URL")
            };

            var results = new List<TestCaseResult>();

            foreach (var testCase in testCases)
            {
                _logger.LogInformation("[TEST SUITE] Testing {Name}: {Url}", testCase.name, testCase.url);

                // TestFeedWithSaveAsync catches its own exceptions, so one bad case cannot stop
                // the loop.
                var testResult = await TestFeedWithSaveAsync(testCase.url, $"suite-{Guid.NewGuid():N}");

                // For example, the HTML case with Success=false and shouldWork=false gives
                // TestPassed=true, and the log shows PASS.
                var caseResult = new TestCaseResult
                {
                    Url = testCase.url,
                    ExpectedToWork = testCase.shouldWork,
                    ActualSuccess = testResult.Success,
                    TestPassed = testResult.Success == testCase.shouldWork,
                    ErrorMessage = testResult.ErrorMessage,
                    RecordSetId = testResult.RecordSetId,
                    ItemCount = testResult.ItemCount
                };

                results.Add(caseResult);

                var status = caseResult.TestPassed ? "PASS" : "FAIL";
                _logger.LogInformation("[TEST SUITE] {Status} - {Name}", status, testCase.name);
            }

            stopwatch.Stop();

            // Passed and Failed are counted from the same list by the same flag, so they always
            // add up to TotalTests.
            return new TestSuiteResult
            {
                TotalTests = results.Count,
                Passed = results.Count(r => r.TestPassed),
                Failed = results.Count(r => !r.TestPassed),
                TotalTimeMs = stopwatch.ElapsedMilliseconds,
                WasReset = resetBeforeTests,
                Results = results
            };
        }

        #endregion

        #region Gestion environnement de test

        /// <summary>
        /// Wipes the test environment in a fixed order: RecordSetCache rows, cache folders, the
        /// DataHub tables, then the identity reseed. Only a throw from the first step reaches the
        /// catch, which sets Success to false and skips the remaining steps. The other steps absorb
        /// their own errors and report 0 or nothing.
        /// </summary>
        public async Task<ResetResult> ResetTestEnvironmentAsync()
        {
            _logger.LogWarning("=== DÉBUT RAZ COMPLÈTE ENVIRONNEMENT TEST ===");

            // Success starts as true and is cleared only in the catch, so a step that logged an
            // error and returned 0 still leaves the reset marked successful.
            var result = new ResetResult { Success = true };

            try
            {
                // 1. Truncate RecordSetCache
                result.RecordSetsDeleted = await TruncateRecordSetCacheAsync();

                // 2. Clear cache files
                result.CacheFoldersDeleted = await ClearCacheFilesAsync();

                // 3. Clear DataHub tables (Subscriptions, Mappings, CleanupLog)
                result.DataHubMappingsDeleted = await TruncateDataHubTablesAsync();

                // 4. Reset identity counters
                await ResetIdentityCountersAsync();
                // Set after the call regardless of outcome, because ResetIdentityCountersAsync
                // logs and swallows its own failures.
                result.CountersReset = true;

                result.Message = "Environnement test réinitialisé avec succès";

                _logger.LogWarning("=== RAZ COMPLÈTE TERMINÉE ===");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la RAZ");
                result.Success = false;
                result.Message = $"Erreur: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Reads aggregate counts and the failing feeds from RecordSetCache, counts the cache
        /// folders, and adds the last suite start time. Errors are logged and rethrown to the
        /// caller.
        /// </summary>
        public async Task<TestEnvironmentStatus> GetTestStatusAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                // A single connection serves both queries. The first reader is disposed by its
                // using block before the second command runs, which is required because a
                // SqlConnection normally allows only one open reader.
                await connection.OpenAsync();

                // The time is the UTC value from RunFullTestSuiteAsync, formatted without a zone;
                // it reads "Never" until a suite has run on this instance.
                var status = new TestEnvironmentStatus
                {
                    LastTestRun = _lastTestRunTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"
                };

                // Get RecordSetCache counts
                using (var cmd = new SqlCommand(@"
                    SELECT
                        COUNT(*) as Total,
                        SUM(CASE WHEN RefCount = -1 THEN 1 ELSE 0 END) as Temporary,
                        SUM(CASE WHEN RefCount >= 0 THEN 1 ELSE 0 END) as Permanent,
                        SUM(CASE WHEN ConsecutiveFailures > 0 THEN 1 ELSE 0 END) as Failed
                    FROM RecordSetCache", connection))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // Temporary means RefCount = -1 and permanent means RefCount >= 0. Any other
                    // negative RefCount falls in neither, so the two need not add up to Total.
                    if (await reader.ReadAsync())
                    {
                        status.TotalRecordSets = reader.GetInt32(0);
                        // SUM over an empty table returns NULL while COUNT(*) returns 0, which is
                        // why only columns 1 to 3 get the DBNull check.
                        status.TemporaryRecordSets = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                        status.PermanentRecordSets = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        status.FailedFeeds = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                    }
                }

                // Get failed feed details
                using var failedCmd = new SqlCommand(@"
                    SELECT Id, SourceUrl, LastErrorMessage, ConsecutiveFailures
                    FROM RecordSetCache
                    WHERE ConsecutiveFailures > 0
                    ORDER BY ConsecutiveFailures DESC", connection);

                // The list is sorted by ConsecutiveFailures, highest first. A NULL
                // LastErrorMessage maps to null, while SourceUrl is read without a null check.
                status.FailedFeedDetails = new List<FailedFeedInfo>();

                using var failedReader = await failedCmd.ExecuteReaderAsync();
                while (await failedReader.ReadAsync())
                {
                    status.FailedFeedDetails.Add(new FailedFeedInfo
                    {
                        RecordSetId = failedReader.GetInt32(0),
                        SourceUrl = failedReader.GetString(1),
                        LastErrorMessage = failedReader.IsDBNull(2) ? null : failedReader.GetString(2),
                        ConsecutiveFailures = failedReader.GetInt32(3)
                    });
                }

                // Count cache folders
                var cacheRoot = Path.Combine(_mediasDir, "misc", "cache", "rss");
                // CacheFoldersCount is set only when the cache root exists. It counts top-level
                // folders, one per RecordSet that wrote a cache.
                if (Directory.Exists(cacheRoot))
                {
                    status.CacheFoldersCount = Directory.GetDirectories(cacheRoot).Length;
                }

                return status;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting test status");
                throw;
            }
        }

        /// <summary>
        /// Lists the top-level files of one RecordSet's cache folder and flags the three known file
        /// names. It returns Exists=false both when the folder is missing and when reading fails;
        /// the error is logged rather than thrown.
        /// </summary>
        public async Task<CacheInspectionResult> InspectCacheAsync(int recordSetId)
        {
            var result = new CacheInspectionResult
            {
                RecordSetId = recordSetId,
                CachePath = Path.Combine(_mediasDir, "misc", "cache", "rss", recordSetId.ToString())
            };

            try
            {
                // The path is filled in before the check, so even a missing folder returns the
                // path that was looked for.
                result.Exists = Directory.Exists(result.CachePath);

                if (!result.Exists)
                {
                    return result;
                }

                result.Files = new List<CacheFileInfo>();
                // Only direct files are listed; subfolders and their contents are not included in
                // Files.
                var files = Directory.GetFiles(result.CachePath);

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    var fileName = Path.GetFileName(file);

                    result.Files.Add(new CacheFileInfo
                    {
                        FileName = fileName,
                        SizeBytes = fileInfo.Length,
                        LastModified = fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")
                    });

                    // Check for metadata.json
                    if (fileName == "metadata.json")
                    {
                        result.HasMetadata = true;
                        // The whole metadata file is returned as text with no parsing.
                        result.MetadataContent = await File.ReadAllTextAsync(file);
                    }
                    else if (fileName == "recordset.json")
                    {
                        // ItemCount counts occurrences of the exact text "id": (quote, id, quote,
                        // colon). Splitting on that marker gives one more piece than there are
                        // matches, so 3 matches give 4 pieces and ItemCount = 3.
                        result.HasRecordset = true;
                        // Count items in recordset
                        var content = await File.ReadAllTextAsync(file);
                        // items are objects starting with "id":
                        result.ItemCount = content.Split(new[] { "\"id\":" }, StringSplitOptions.None).Length - 1;
                    }
                    else if (fileName == "source.xml")
                    {
                        result.HasSource = true;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inspecting cache for RecordSet {RecordSetId}", recordSetId);
                // Files may already hold entries added before the failure, even though Exists is
                // now false.
                result.Exists = false;
                return result;
            }
        }

        #endregion

        #region Helper methods pour RAZ

        /// <summary>
        /// Returns the row count read just before the table is emptied. Any error is logged and
        /// rethrown, which makes ResetTestEnvironmentAsync mark the reset as failed and skip its
        /// later steps.
        /// </summary>
        public async Task<int> TruncateRecordSetCacheAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // First, get count before deletion
                using var countCmd = new SqlCommand("SELECT COUNT(*) FROM RecordSetCache", connection);
                // COUNT(*) always returns one int row, so the cast is sound for any table size
                // that fits in an int.
                var count = (int)await countCmd.ExecuteScalarAsync();

                // Truncate the table (faster than DELETE)
                using var cmd = new SqlCommand("TRUNCATE TABLE RecordSetCache", connection);
                // TRUNCATE also resets the table's identity; ResetIdentityCountersAsync reseeds it
                // explicitly afterwards as a separate step.
                await cmd.ExecuteNonQueryAsync();

                _logger.LogWarning("RecordSetCache truncated: {Count} records deleted", count);
                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error truncating RecordSetCache");
                throw;
            }
        }

        /// <summary>
        /// Vide les tables DataHub (Mappings, Subscriptions, CleanupLog)
        /// </summary>
        public async Task<int> TruncateDataHubTablesAsync()
        {
            // Empties up to three DataHub tables in array order and returns the sum of the counts
            // read before each delete. Any error returns 0, even if earlier tables were already
            // emptied, so the reset continues.
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var totalDeleted = 0;
                // The names come from this fixed array, which is what the interpolated SQL below
                // relies on; the order here is the order of deletion.
                var tables = new[] { "DataHubSubscriptions", "DataHubMappings", "DataHubCleanupLog" };

                foreach (var table in tables)
                {
                    // Check if table exists
                    using var checkCmd = new SqlCommand($@"
                        SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                        WHERE TABLE_NAME = '{table}'", connection);

                    // A table that does not exist is skipped and adds nothing to the total, so the
                    // method also works on databases where some DataHub tables were never created.
                    var tableExists = (int)await checkCmd.ExecuteScalarAsync() > 0;

                    if (tableExists)
                    {
                        // Count before truncate
                        using var countCmd = new SqlCommand($"SELECT COUNT(*) FROM {table}", connection);
                        var count = (int)await countCmd.ExecuteScalarAsync();

                        // Delete (DataHubSubscriptions first due to FK, then others); TRUNCATE is refused on FK-referenced tables
                        using var truncateCmd = new SqlCommand($"DELETE FROM {table}", connection);
                        // DELETE is used instead of TRUNCATE because, as noted above, TRUNCATE is
                        // refused on tables referenced by a foreign key.
                        await truncateCmd.ExecuteNonQueryAsync();

                        totalDeleted += count;
                        _logger.LogDebug("{Table} truncated: {Count} records", table, count);
                    }
                }

                return totalDeleted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error truncating DataHub tables");
                return 0; // Don't fail the whole reset if this fails
            }
        }

        /// <summary>
        /// Deletes every top-level folder under the RSS cache root and returns how many were found.
        /// Task.Run moves the blocking file system work off the caller's thread.
        /// </summary>
        public async Task<int> ClearCacheFilesAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var cacheRoot = Path.Combine(_mediasDir, "misc", "cache", "rss");

                    if (!Directory.Exists(cacheRoot))
                    {
                        // A missing root is created rather than treated as an error, so later
                        // tests have somewhere to write, and 0 is returned.
                        Directory.CreateDirectory(cacheRoot);
                        return 0;
                    }

                    var folders = Directory.GetDirectories(cacheRoot);
                    // The count is taken before deletion and includes folders whose deletion fails
                    // below, since those failures are only logged.
                    var count = folders.Length;

                    foreach (var folder in folders)
                    {
                        try
                        {
                            Directory.Delete(folder, recursive: true);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Could not delete directory {Dir}", folder);
                        }
                    }

                    _logger.LogWarning("Cache directories deleted: {Count}", count);
                    return count;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error clearing cache files");
                    return 0;
                }
            });
        }

        /// <summary>
        /// Reseeds the RecordSetCache identity to 0 with DBCC CHECKIDENT. Failures are logged and
        /// never thrown, so this step cannot fail a reset.
        /// </summary>
        public async Task ResetIdentityCountersAsync()
        {
            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Reset ID identity to 0
                using var cmd = new SqlCommand(
                    "DBCC CHECKIDENT ('RecordSetCache', RESEED, 0)", connection);
                await cmd.ExecuteNonQueryAsync();

                _logger.LogDebug("Identity counters reset");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting identity counters");
                // Don't throw - this is not critical
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Builds the sorted set of field names seen in the first five items. For example, keys
        /// {title, link} and {title, pubDate} give [link, pubDate, title]. A null or empty list
        /// gives an empty list, and items with null Fields add nothing.
        /// </summary>
        private List<string> ExtractDetectedFields(List<TVTools.Plugins.Interfaces.Models.PreviewItem>? items)
        {
            if (items == null || !items.Any())
            {
                return new List<string>();
            }

            // Collect all unique field names from the first few items
            var fieldNames = new HashSet<string>();
            // Only five items are sampled, so a field that first appears in the sixth item or
            // later is not reported.
            foreach (var item in items.Take(5))
            {
                if (item.Fields != null)
                {
                    foreach (var fieldName in item.Fields.Keys)
                    {
                        fieldNames.Add(fieldName);
                    }
                }
            }

            // The default string ordering is used, which keeps the output stable for identical
            // inputs.
            return fieldNames.OrderBy(f => f).ToList();
        }

        #endregion

        #region Device Command Testing

        /// <summary>
        /// Sends a command to a device and returns the raw response.
        /// </summary>
        public async Task<DeviceCommandResult> SendDeviceCommandAsync(int deviceId, string commandCode, bool waitForResponse = true)
        {
            // Without the client, the result has only Success and Error set; DeviceId and
            // CommandCode are left at their defaults.
            if (_legacyWebServiceClient == null)
            {
                return new DeviceCommandResult
                {
                    Success = false,
                    Error = "LegacyWebServiceClient not available. Please configure the service."
                };
            }

            // These inputs are recorded up front so that every later return, including failures
            // and exceptions, echoes them.
            var result = new DeviceCommandResult
            {
                DeviceId = deviceId,
                CommandCode = commandCode,
                WaitedForResponse = waitForResponse,
            };
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Starts at 0 so the finally block can tell whether a session was opened; only a
            // positive ID is released.
            var ppcSessionId = 0;

            try
            {
                // Step 1: Get CompanyID from device (Ping1)
                var companyId = await _legacyWebServiceClient.GetCompanyIdAsync();
                // A company ID of 0 means the lookup failed. Returning here happens before any
                // session exists, so nothing needs to be released.
                if (companyId == 0)
                {
                    stopwatch.Stop();
                    result.Success = false;
                    result.Error = "Failed to get company ID (Ping1 failed or returned 0)";
                    result.ElapsedMs = stopwatch.ElapsedMilliseconds;
                    _logger.LogError("[DataHubTest] Failed to get company ID for device {DeviceId}", deviceId);
                    return result;
                }

                _logger.LogDebug("[DataHubTest] Company ID retrieved: {CompanyId}", companyId);

                // Step 2: Start admin session (Login3)
                ppcSessionId = await _legacyWebServiceClient.StartAdminSessionAsync(companyId);
                // The session ID is stored before it is validated, so a failed login still reports
                // the returned 0.
                result.PpcSessionId = ppcSessionId;

                if (ppcSessionId == 0)
                {
                    stopwatch.Stop();
                    result.Success = false;
                    result.Error = "Failed to start admin session (webservice returned 0)";
                    result.ElapsedMs = stopwatch.ElapsedMilliseconds;
                    _logger.LogError("[DataHubTest] Failed to start admin session for device {DeviceId}", deviceId);
                    return result;
                }

                // Step 3: Send command (CommandMulti4)
                var fullCommand = $"1!{ppcSessionId}!{commandCode}";
                // The command line is "1!<session>!<code>". For example, session 42 and code PING
                // give "1!42!PING".
                _logger.LogInformation("[DataHubTest] Sending command {Command} to device {DeviceId} (PPC: {SessionPPC})",
                    fullCommand, deviceId, ppcSessionId);

                // The device ID is sent as a one-element array. A result of 0 is treated as the
                // device being offline or unknown.
                var sendResult = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, fullCommand, ppcSessionId);

                // This return happens after a session was opened; the finally block still releases
                // it.
                if (sendResult == 0)
                {
                    // Device is offline or not found
                    stopwatch.Stop();
                    result.Success = false;
                    result.Error = "Device offline ou introuvable (dernière connexion > 5 minutes)";
                    result.ElapsedMs = stopwatch.ElapsedMilliseconds;
                    _logger.LogWarning("[DataHubTest] Device {DeviceId} offline or not found", deviceId);
                    return result;
                }

                result.CommandSent = true;

                // ElapsedMs covers different spans: on this path it includes polling, on the other
                // path it ends once the command is sent.
                if (waitForResponse)
                {
                    // Step 4: Poll for response (CommandResultMulti4)
                    _logger.LogInformation("[DataHubTest] Polling response for PPC session {SessionPPC}...", ppcSessionId);
                    var response = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);

                    stopwatch.Stop();
                    result.ElapsedMs = stopwatch.ElapsedMilliseconds;

                    // Success needs both a successful poll and at least one device message; only
                    // the first message is used.
                    if (response.Success && response.DeviceMessages != null && response.DeviceMessages.Length > 0)
                    {
                        // Parse the device response
                        var rawResponse = response.DeviceMessages[0];
                        result.RawResponse = rawResponse;

                        // Parse the response format used by legacy: deviceId!success_code!value
                        // Example: "1!0!0" or "1!0!abc123..."
                        if (rawResponse.Contains("!"))
                        {
                            // The reply is read as device!code!value, and the value is the third
                            // part. For example, "1!0!abc" gives "abc", "1!0" has fewer than three
                            // parts and is kept whole, and "1!0!a!b" gives "a", dropping the rest.
                            var parts = rawResponse.Split('!');
                            if (parts.Length >= 3)
                            {
                                result.ParsedResponse = parts[2]; // The actual value is in the third part
                            }
                            else
                            {
                                result.ParsedResponse = rawResponse;
                            }
                        }
                        else
                        {
                            result.ParsedResponse = rawResponse;
                        }

                        // Success here means a reply arrived; the success code in the second part
                        // is not checked.
                        result.Success = true;
                        _logger.LogInformation("[DataHubTest] Command completed successfully for device {DeviceId} in {Ms}ms",
                            deviceId, result.ElapsedMs);
                    }
                    else
                    {
                        result.Success = false;
                        // When the poll carries no error text, the fallback message describes a
                        // 30-second timeout.
                        result.Error = response.Error ?? "Pas de réponse du device (timeout 30s)";
                        _logger.LogWarning("[DataHubTest] No response from device {DeviceId}: {Error}",
                            deviceId, result.Error);
                    }
                }
                else
                {
                    // Don't wait for response - stop here
                    stopwatch.Stop();
                    // Without waiting, Success only means the command was accepted for sending;
                    // ParsedResponse holds a fixed notice, not device output.
                    result.Success = true;
                    result.ElapsedMs = stopwatch.ElapsedMilliseconds;
                    result.ParsedResponse = "Commande envoyée (pas d'attente de réponse)";
                    _logger.LogInformation("[DataHubTest] Command sent to device {DeviceId} without waiting for response", deviceId);
                }

                return result;
            }
            catch (Exception ex)
            {
                // An exception after login still leaves ppcSessionId set, so the finally block
                // releases that session.
                stopwatch.Stop();
                _logger.LogError(ex, "[DataHubTest] Error sending command to device {DeviceId}", deviceId);

                result.Success = false;
                result.Error = $"Exception: {ex.Message}";
                result.ElapsedMs = stopwatch.ElapsedMilliseconds;

                return result;
            }
            finally
            {
                // Always release the session
                if (ppcSessionId > 0)
                {
                    // The finally block runs after every return above. A failure to stop the
                    // session is logged and not rethrown, so it cannot replace the result already
                    // chosen.
                    try
                    {
                        await _legacyWebServiceClient.StopSessionAsync(ppcSessionId);
                        _logger.LogInformation("[DataHubTest] Session PPC {SessionPPC} released", ppcSessionId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[DataHubTest] Failed to stop session PPC {SessionPPC}", ppcSessionId);
                        // Continue anyway - session will expire on server
                    }
                }
            }
        }

        #endregion
    }
}
