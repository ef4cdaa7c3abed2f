/*
 * Runs the RSS plugin transforms as one step of a processing pipeline. It reuses the context's
 * parsed XML document or parses ProcessedContent, asks the plugin manager which plugins match that
 * document and the request URL, and applies their transforms. The resulting document and its text
 * are written back into the shared context. Each return in ExecuteAsync reports Success = true, so
 * an unparsable feed, an empty plugin match or a thrown exception only changes the message or adds
 * a warning. The step also records the elapsed time in the context statistics.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;
using NorraRia.Datas.Common.Services.Interfaces;
#pragma warning disable CS0618

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Étape du pipeline - Application des plugins RSS
    /// Identifie les plugins applicables et applique leurs transformations
    /// </summary>
    public class PluginApplicationStep : IRssProcessingStep
    {
        private readonly IRssPluginManager _pluginManager;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<PluginApplicationStep> _logger;

        public string StepName => "Plugin Application";
        public int Order => 3;

        public PluginApplicationStep(
            IRssPluginManager pluginManager,
            ILocalizationService localizationService,
            ILogger<PluginApplicationStep> logger)
        {
            _pluginManager = pluginManager ?? throw new ArgumentNullException(nameof(pluginManager));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns true only for Preview and ValidateOnly requests; every other mode returns false.
        /// </summary>
        public bool CanSkip(RssProcessingContext context)
        {
            return context.Request.Mode == Models.RSS.ProcessingMode.Preview ||
                   context.Request.Mode == Models.RSS.ProcessingMode.ValidateOnly;
        }

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            // The stopwatch starts before any parsing, so every ElapsedMilliseconds below includes
            // parse and plugin lookup time.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                _logger.LogInformation("[PluginStep] Début application des plugins RSS");

                XDocument doc;
                // A document already held by the context is reused; otherwise ProcessedContent is
                // parsed once and cached on the context, so later readers of XmlDocument get the
                // same instance.
                if (context.XmlDocument != null)
                {
                    doc = context.XmlDocument;
                }
                else
                {
                    try
                    {
                        doc = XDocument.Parse(context.ProcessedContent);
                        context.XmlDocument = doc;
                    }
                    catch (Exception ex)
                    {
                        // An unparsable feed adds no warning and leaves ProcessedContent
                        // untouched; the step still returns success with an explanatory message.
                        _logger.LogWarning(ex, "[PluginStep] Impossible de parser le XML - skip plugins");
                        return new StepResult
                        {
                            Success = true,
                            Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.XmlNotParsable", "XML not parsable - plugins ignored"),
                            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                        };
                    }
                }

                // The encoding detected during download wins; when there is no download result or
                // nothing was detected, the requested encoding is used.
                var transformCtx = new RssTransformContext
                {
                    SourceUrl = context.Request.Url,
                    Encoding = context.SecureDownloadResult?.DetectedEncoding ?? context.Request.Encoding
                };

                var applicable = _pluginManager.FindApplicablePlugins(doc, context.Request.Url);

                // With no matching plugin the step ends here and ApplyTransformsWithReportAsync is
                // never called.
                if (!applicable.Any())
                {
                    _logger.LogInformation("[PluginStep] Aucun plugin applicable trouvé");
                    return new StepResult
                    {
                        Success = true,
                        Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.NoApplicablePlugins", "No applicable plugins"),
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }

                _logger.LogInformation("[PluginStep] {Count} plugin(s) applicables", applicable.Count);

                // Only the document and transform context are passed, so which plugins run is
                // decided inside the manager.
                var report = await _pluginManager.ApplyTransformsWithReportAsync(doc, transformCtx);

                // The stored time is measured from the start of the step, not from the transform
                // call alone.
                context.Statistics.PluginTransformTimeMs = stopwatch.ElapsedMilliseconds;

                // A null FinalDocument leaves both ProcessedContent and XmlDocument as they were
                // before the transforms.
                if (report.FinalDocument != null)
                {
                    // Text and document are replaced together so that steps reading either one see
                    // the same transformed feed.
                    context.ProcessedContent = report.FinalDocument.ToString();
                    context.XmlDocument = report.FinalDocument;

                    // A failed plugin becomes a warning and does not fail the step; for example,
                    // two successes and one failure give one warning and the message "2 plugin(s)
                    // applied successfully".
                    foreach (var detail in report.TransformDetails)
                    {
                        if (!detail.Success)
                        {
                            context.Warnings.Add(string.Format(_localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.PluginError", "[Plugin {0}] {1}"), detail.PluginName, detail.ErrorMessage));
                        }
                    }

                    var appliedPlugins = report.TransformDetails
                        .Where(d => d.Success)
                        .Select(d => d.PluginName)
                        .ToList();

                    _logger.LogInformation("[PluginStep] {Count} plugins appliqués: {Plugins}",
                        appliedPlugins.Count, string.Join(", ", appliedPlugins));

                    return new StepResult
                    {
                        Success = true,
                        Message = string.Format(_localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.Success", "{0} plugin(s) applied successfully"), appliedPlugins.Count),
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }
                else
                {
                    return new StepResult
                    {
                        Success = true,
                        Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.NoTransformationApplied", "No transformation applied"),
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception from lookup, transform or reporting lands here; changes already
                // made to the context, such as a cached XmlDocument or replaced content, are kept.
                _logger.LogError(ex, "[PluginStep] Erreur lors de l'application des plugins");

                // The exception message is exposed as a warning so callers can see why the content
                // was not transformed.
                context.Warnings.Add(string.Format(_localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.Error", "Plugin error: {0}"), ex.Message));

                return new StepResult
                {
                    Success = true, // On continue même si les plugins échouent
                    Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Plugin.ErrorContinueWithoutTransform", "Plugin error - continuing without transformation"),
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
        }
    }
}
