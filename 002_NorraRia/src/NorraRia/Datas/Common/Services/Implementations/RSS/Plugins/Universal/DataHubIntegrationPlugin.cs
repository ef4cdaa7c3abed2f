using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using TVTools.Plugins.Interfaces.Models;
using NorraRia.Models.DataHub;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Common.Services.Utilities;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal
{
    /// <summary>
    /// Integration plugin that routes RSS.app feeds through DataHub central server
    /// When client app encounters try.rss.app URL, it pulls from DataHub or requests creation
    /// </summary>
    public class DataHubIntegrationPlugin : IRssUniversalPlugin
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<DataHubIntegrationPlugin> _logger;
        private readonly IDataHubClientService _dataHubClient;
        private readonly IRssAppClient _rssAppClient;
        /// <summary>
        /// Cleared only by Dispose; once set, CanProcess declines every later feed until then.
        /// </summary>
        private bool _isDataHubClient;
        /// <summary>
        /// Volatile so a failure seen by one concurrent ProcessAsync call is seen by CanProcess on
        /// other threads without locking.
        /// </summary>
        private volatile bool _dataHubUnavailable = false; // Session-scoped flag to avoid repeated connection attempts

        // IPlugin implementation
        public string PluginId => "DataHubIntegration";
        public string Name => "DataHubIntegration";
        public string Version => "1.0.0";
        public string Author => "TVTools Team";
        public int Priority => 110; // Highest priority - should run before any processing
        public string Description => "Integrates with DataHub central server for RSS.app feeds";
        public ProcessingStage SupportedStages => ProcessingStage.PreDownload; // This plugin works during download phase
        public string[] Tags => new[] { "datahub", "rss.app", "integration" };
        public string? ConfigurationSchema => null; // No config UI for now
        public bool IsEnabled { get; set; } = true;

        public DataHubIntegrationPlugin(
            IConfiguration configuration,
            ILogger<DataHubIntegrationPlugin> logger,
            IDataHubClientService? dataHubClient = null,
            IRssAppClient? rssAppClient = null)
        {
            _configuration = configuration;
            _logger = logger;
            // Both services are optional; the null-forgiving assignment leaves the fields null
            // when DI supplies nothing, so every use must check first.
            _dataHubClient = dataHubClient!;
            _rssAppClient = rssAppClient!;
            // Client mode is the default: a missing or false DataHub:IsDataHubServer makes this
            // instance a client, even when no central server URL is configured.
            _isDataHubClient = !_configuration.GetValue<bool>("DataHub:IsDataHubServer", false);

            var centralServerUrl = _configuration["DataHub:CentralServerUrl"];
            if (_isDataHubClient && !string.IsNullOrEmpty(centralServerUrl))
            {
                _logger.LogInformation("[{Plugin}] DataHub client mode enabled. Central server: {Server}", Name, centralServerUrl);
            }
        }

        // IPlugin lifecycle
        public async Task InitializeAsync(Dictionary<string, object>? configuration = null)
        {
            _logger.LogDebug("[{Plugin}] Initialized", Name);
            await Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await Task.CompletedTask;
        }

        // IPlugin Tier 1 methods
        public PluginCapabilities GetCapabilities()
        {
            return new PluginCapabilities
            {
                SupportedFormats = new HashSet<string> { "RSS", "SOCIAL" },
                SupportedContentTypes = new HashSet<string> { "text/html" },
                SupportedUrlPatterns = new List<string>
                {
                    @"instagram\.com",
                    @"linkedin\.com",
                    @"facebook\.com",
                    @"twitter\.com",
                    @"x\.com",
                    @"tiktok\.com"
                },
                SupportedFileExtensions = new HashSet<string>(),
                CanProcessRawData = false,
                AlwaysProcess = false,
                ProcessingPriority = Priority,
                Description = Description
            };
        }

        public bool CanProcess(object? input, UniversalPluginContext context)
        {
            // Check if this is a test scenario (test environment only)
            var isTestScenario = context.Metadata?.ContainsKey("test-with-datahub") == true;

            // This plugin only runs if we're a DataHub client (not the central server)
            // EXCEPT in test scenarios where we can test from the client perspective
            if (!isTestScenario)
            {
                // Outside test scenarios a central server instance never routes through itself,
                // and a client without an injected DataHub service has nothing to call.
                if (!_isDataHubClient || _dataHubClient == null)
                {
                    return false;
                }
            }

            // In test mode, ensure we have a DataHub client available
            if (isTestScenario && _dataHubClient == null)
            {
                _logger.LogWarning("[{Plugin}] Test mode enabled but DataHub client is null", Name);
                return false;
            }

            // Check if DataHub has already been marked as unavailable this session
            if (_dataHubUnavailable)
            {
                _logger.LogDebug("[{Plugin}] DataHub marked as unavailable for this session", Name);
                return false;
            }

            // Check if URL source requires RSS.app
            // Standard:  Use IRssAppClient service if available (from DI)
            // Fallback: Use static SocialMediaDetector if IRssAppClient not injected
            //          (acceptable for plugin since it has direct SocialMediaDetector access)
            bool needsRssApp = false;
            // Without the injected client the static detector decides instead, so the answer can
            // differ from the configured service's rule.
            if (_rssAppClient != null)
            {
                needsRssApp = _rssAppClient.RequiresRssApp(context.FeedUrl);
            }
            else
            {
                _logger?.LogWarning(
                    "[{Plugin}] _rssAppClient is null, using SocialMediaDetector fallback for URL: {Url}",
                    Name,
                    context.FeedUrl);
                // Reached only after the DataHub client check passed, so a missing RSS.app client
                // alone never disables the plugin.
                needsRssApp = SocialMediaDetector.RequiresRssApp(context.FeedUrl);
            }

            if (!needsRssApp)
            {
                _logger.LogDebug("[{Plugin}] URL {Url} does not require RSS.app, skipping DataHub", Name, context.FeedUrl);
                return false;
            }

            if (isTestScenario)
            {
                _logger.LogInformation("[{Plugin}] TEST MODE: URL {Url} requires RSS.app, will use DataHub central server", Name, context.FeedUrl);
            }
            else
            {
                _logger.LogInformation("[{Plugin}] URL {Url} requires RSS.app, will use DataHub central server", Name, context.FeedUrl);
            }
            return true;
        }
        public async Task<PluginResult> ProcessAsync(object? input, UniversalPluginContext context)
        {
            try
            {
                _logger.LogInformation("[{Plugin}] Processing RSS.app feed via DataHub for RecordSet {RecordSetId}", Name, context.RecordSetId);

                // Try to get from DataHub first, or request creation
                var dataHubBundle = await GetOrCreateFromDataHub(context.FeedUrl, context.RecordSetId);

                // A null bundle means neither the pull nor the creation produced data; HTTP and
                // other exceptions go to the catch blocks instead.
                if (dataHubBundle != null)
                {
                    // Convert bundle to preview items
                    var previewItems = ConvertBundleToPreviewItems(dataHubBundle);

                    _logger.LogInformation(
                        "[{Plugin}] Successfully retrieved {Count} items from DataHub for RecordSet {RecordSetId}",
                        Name, previewItems.Count, context.RecordSetId);

                    // Set the items in context
                    context.Items = previewItems;

                    // Add metadata
                    if (dataHubBundle.Metadata != null)
                    {
                        foreach (var metadata in dataHubBundle.Metadata)
                        {
                            // Bundle metadata overwrites any context metadata with the same key.
                            context.Metadata[metadata.Key] = metadata.Value;
                        }
                    }

                    // IMPORTANT: Skip all remaining plugins in pipeline since DataHub already provided complete data
                    context.SetPluginData("SkipRemainingPlugins", true);
                    // Set only on success; failure paths set just SkipRemainingPlugins, letting
                    // later steps tell a bypass with data apart from an aborted run.
                    context.SetPluginData("PipelineCompleted", true);

                    return new PluginResult
                    {
                        Success = true,
                        Message = $"Successfully retrieved {previewItems.Count} items from DataHub - Pipeline bypass",
                        ProcessedData = previewItems
                    };
                }
                else
                {
                    _logger.LogWarning(
                        "[{Plugin}] Failed to retrieve data from DataHub for RecordSet {RecordSetId}",
                        Name, context.RecordSetId);

                    // Even in failure case, skip remaining plugins to avoid errors
                    context.SetPluginData("SkipRemainingPlugins", true);

                    return new PluginResult
                    {
                        Success = false,
                        Message = "Failed to retrieve data from DataHub"
                    };
                }
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "[{Plugin}] Connection to DataHub central server failed", Name);
                // Only connection-level failures disable the plugin for the session; other
                // exceptions leave later feeds free to retry.
                _dataHubUnavailable = true; // Mark as unavailable to skip this plugin for subsequent items in this session
                context.SetPluginData("SkipRemainingPlugins", true);
                return new PluginResult
                {
                    Success = false,
                    Message = "Connection to DataHub central server failed",
                    Error = httpEx.ToString()
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Plugin}] Error processing via DataHub", Name);

                // Skip remaining plugins on error to prevent cascade failures
                context.SetPluginData("SkipRemainingPlugins", true);

                return new PluginResult
                {
                    Success = false,
                    Message = $"Error processing via DataHub: {ex.Message}",
                    Error = ex.ToString()
                };
            }
        }

        private async Task<DataHubBundle?> GetOrCreateFromDataHub(string feedUrl, int localRecordSetId)
        {
            try
            {
                _logger.LogDebug("[{Plugin}] Attempting to pull RecordSet {Id} from DataHub", Name, localRecordSetId);

                // First, try to pull from DataHub
                var pullResult = await _dataHubClient!.PullRecordSetAsync(localRecordSetId);

                // Any unsuccessful pull leads to a creation request, not only a not-found result.
                if (pullResult.Success)
                {
                    _logger.LogDebug("[{Plugin}] RecordSet {Id} found on DataHub", Name, localRecordSetId);
                    return pullResult.Value;
                }

                // If not found, create it on DataHub (magical CreateRecordSet for RSS.App)
                _logger.LogInformation(
                    "[{Plugin}] RecordSet {Id} not found on DataHub, requesting creation for URL: {Url}",
                    Name, localRecordSetId, feedUrl);

                var createResult = await _dataHubClient.CreateRecordSetOnCentralAsync(
                    feedUrl,
                    localRecordSetId);

                // A successful creation without a bundle counts as failure and returns null.
                if (createResult.Success && createResult.Value != null)
                {
                    _logger.LogInformation(
                        "[{Plugin}] Successfully created RecordSet on DataHub for URL: {Url}",
                        Name, feedUrl);
                    return createResult.Value;
                }

                _logger.LogWarning(
                    "[{Plugin}] Failed to create RecordSet on DataHub: {ErrorCode} - {ErrorMessage}",
                    Name, createResult.ErrorCode, createResult.ErrorMessage);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Plugin}] Error getting/creating RecordSet from DataHub", Name);
                // Rethrowing keeps the exception type, so ProcessAsync can still tell
                // HttpRequestException apart and set the session flag.
                throw; // Re-throw so the outer ProcessAsync can handle it with specific HttpRequestException catch
            }
        }

        /// <summary>
        /// Null text fields become empty strings and null Fields an empty dictionary, so later
        /// steps can index without null checks.
        /// </summary>
        private List<PreviewItem> ConvertBundleToPreviewItems(DataHubBundle bundle)
        {
            if (bundle?.Items == null)
                return new List<PreviewItem>();

            // Item order follows the bundle, and PublishDate is copied as is with no default.
            return bundle.Items.Select(item => new PreviewItem
            {
                Title = item.Title ?? "",
                Description = item.Description ?? "",
                PublishDate = item.PublishedDate,
                ImageUrl = item.ImageUrl ?? "",
                LocalImagePath = item.LocalImagePath ?? "",
                Fields = item.Fields ?? new Dictionary<string, object>()
            }).ToList();
        }

        /// <summary>
        /// Reset session-level state
        /// </summary>
        public void Dispose()
        {
            // Reset session-level flag so the plugin can retry connecting on next run
            _dataHubUnavailable = false;
        }
    }
}
