/*
 * Starts the pipeline by turning a request URL into a parsed feed document. The URL is checked
 * first. Enabled pre-processing plugins, highest priority first, may then supply the feed text
 * themselves; the URL is downloaded only when none does. The content is rejected if it looks like
 * an HTML page or if the secure parser fails; otherwise the raw and processed content, the parsed
 * document and the download details are stored on the context for later steps. Every failure goes
 * through one helper that formats a localized message, records it as a context error and ends the
 * step trace as failed.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Xml;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Plugins;
using NorraRia.Models.RSS;
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Étape 1 : validation de l'URL, téléchargement sécurisé et analyse XML sûre du flux
    /// </summary>
    public class SecurityValidationStepV2 : IRssProcessingStep
    {
        private readonly ISecurityValidator _securityValidator;
        private readonly ISecureDownloadService _downloadService;
        private readonly ISecureXmlParser _xmlParser;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<SecurityValidationStepV2> _logger;
        /// <summary>
        /// Plugins from dependency injection come first, then those of the plugin manager; the
        /// combined sequence is enumerated again on each run.
        /// </summary>
        private readonly IEnumerable<IRssUniversalPlugin> _plugins;

        public string StepName => "Security Validation";
        public int Order => 1;

        public SecurityValidationStepV2(
            ISecurityValidator securityValidator,
            ISecureDownloadService downloadService,
            ISecureXmlParser xmlParser,
            ILocalizationService localizationService,
            ILogger<SecurityValidationStepV2> logger,
            IEnumerable<IRssUniversalPlugin> plugins,
            IUnifiedPluginManager? pluginManager = null)
        {
            // The DI plugins and those the UnifiedPluginManager loaded, as PluginExecutionStep runs them
            _plugins = plugins.Concat(pluginManager?.GetAllInternalPlugins() ?? Enumerable.Empty<IRssUniversalPlugin>());
            _securityValidator = securityValidator;
            _downloadService = downloadService;
            _xmlParser = xmlParser;
            _localizationService = localizationService;
            _logger = logger;
        }

        /// <summary>
        /// Never skipped in any mode, since this step fills the content and document that the
        /// mapping and persistence steps read.
        /// </summary>
        public bool CanSkip(RssProcessingContext context) => false;

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(SecurityValidationStepV2));

            // Validation comes before any plugin or network call, so an invalid URL reaches
            // neither.
            var validation = _securityValidator.ValidateRssUrl(context.Request.Url);
            if (!validation.IsValid)
            {
                return Fail(context, stopwatch, "SECURITY_VALIDATION_FAILED",
                    _localizationService.GetStringOrDefault("RSS.Pipeline.Security.InvalidUrl", "SECURITY: invalid URL: {0}"), validation.ErrorMessage);
            }

            // Un plugin PreProcessing (RSS.app) peut fournir lui-même le flux d'une page sociale
            var provided = await RunPreProcessingPluginsAsync(context);
            // Plugin-supplied text is wrapped as a successful download with status 200 and its
            // character count as length, so the rest of the step handles both sources alike.
            var download = provided != null
                ? new DownloadResult { Success = true, Content = provided, ContentLength = provided.Length, Url = context.Request.Url, StatusCode = 200 }
                : await _downloadService.DownloadRssAsync(context.Request.Url);
            // Both statistics get the same value, which also includes URL validation and any
            // plugin work, not only the download.
            context.Statistics.DownloadTimeMs = stopwatch.ElapsedMilliseconds;
            context.Statistics.DownloadTime = stopwatch.ElapsedMilliseconds;
            if (!download.Success)
            {
                return Fail(context, stopwatch, "DOWNLOAD_FAILED",
                    _localizationService.GetStringOrDefault("RSS.Pipeline.Security.DownloadFailed", "Download failed: {0}"), download.ErrorMessage);
            }

            // A successful download with null content continues as empty text and reaches the XML
            // parser that way.
            var content = download.Content ?? string.Empty;
            context.RawContent = content;
            context.Statistics.SourceSizeBytes = download.ContentLength;
            context.SecureDownloadResult = new RssDownloadResult
            {
                Content = content,
                DetectedEncoding = download.Encoding,
                ContentLength = download.ContentLength,
                StatusCode = download.StatusCode
            };

            var trimmed = content.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            // Only the start of the text is checked, ignoring case; an HTML page that begins with
            // an XML declaration goes on to the parser.
            if (trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(context, stopwatch, "HTML_INSTEAD_OF_RSS",
                    _localizationService.GetStringOrDefault("RSS.Pipeline.Security.Html", "HTML page received instead of an RSS/XML feed: {0}"), context.Request.Url);
            }

            var parsed = await _xmlParser.ParseAsync(content);
            if (!parsed.Success || parsed.Document == null)
            {
                return Fail(context, stopwatch, "INVALID_XML",
                    _localizationService.GetStringOrDefault("RSS.Pipeline.Security.InvalidXml", "Invalid or unsafe XML: {0}"), string.Join(", ", parsed.Errors));
            }

            context.XmlDocument = parsed.Document;
            // At this point ProcessedContent is the same text as RawContent; later steps read it
            // as the validated content.
            context.ProcessedContent = content;
            context.LogStepEnd(nameof(SecurityValidationStepV2));
            _logger.LogInformation("[SecurityStep] Flux validé ({Length} caractères)", content.Length);
            return new StepResult { Success = true, Message = "Feed validated", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }

        /// <summary>
        /// Returns the ProcessedXml of the first plugin that accepts the context, reports success
        /// and leaves non-empty text, or null so the caller downloads the feed. Plugins get a null
        /// document because nothing has been downloaded yet, and all of them share one context
        /// object.
        /// </summary>
        private async Task<string?> RunPreProcessingPluginsAsync(RssProcessingContext context)
        {
            var pluginContext = new UniversalPluginContext
            {
                FeedUrl = context.Request.Url,
                RecordSetId = context.RecordSetId,
                CurrentStage = ProcessingStage.PreProcessing
            };
            // A plugin qualifies when enabled and declaring PreDownload or PreProcessing among its
            // stage flags; plugins with equal priority keep their sequence order.
            foreach (var plugin in _plugins
                .Where(p => p.IsEnabled && (p.SupportedStages & (ProcessingStage.PreDownload | ProcessingStage.PreProcessing)) != 0)
                .OrderByDescending(p => p.Priority))
            {
                try
                {
                    if (plugin.CanProcess(null!, pluginContext)
                        && (await plugin.ProcessAsync(null!, pluginContext)).Success
                        && !string.IsNullOrEmpty(pluginContext.ProcessedXml))
                    {
                        _logger.LogInformation("[SecurityStep] Flux fourni par le plugin {Plugin}", plugin.Name);
                        return pluginContext.ProcessedXml;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one plugin is logged as a warning and the next plugin is
                    // tried.
                    _logger.LogWarning(ex, "[SecurityStep] Plugin {Plugin} en erreur", plugin.Name);
                }
            }
            return null;
        }

        private static StepResult Fail(RssProcessingContext context, Stopwatch stopwatch, string code, string format, string? detail)
        {
            // The format has one placeholder, so "Download failed: {0}" with detail "timeout"
            // gives "Download failed: timeout"; a null detail fills it with nothing.
            var message = string.Format(format, detail);
            context.Errors.Add(message);
            context.LogStepEnd(nameof(SecurityValidationStepV2), null, false, message);
            return new StepResult { Success = false, Message = message, ErrorCode = code, ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
    }
}
