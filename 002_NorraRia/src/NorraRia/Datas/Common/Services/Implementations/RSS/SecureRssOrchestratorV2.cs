/*
 * Runs one RSS processing request through a fixed list of step types taken from the service
 * provider, and every step reads and writes the same RssProcessingContext, so later steps see what
 * earlier ones produced. Steps run sorted by their Order value. A step whose CanSkip returns true
 * is passed over, and an exception thrown by a step becomes a failed StepResult. A failure marks
 * the whole result unsuccessful and ends the loop unless that step asks to continue. After the
 * loop, timing, trace, errors, warnings, transformed XML and preview items are copied from the
 * context into the returned result.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline;
using NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.RSS;
using TVTools.Plugins.Interfaces.Models;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Orchestrateur RSS V2 : exécute les étapes enregistrées du pipeline, dans l'ordre, sur un contexte commun
    /// </summary>
    public class SecureRssOrchestratorV2 : IRssOrchestrator
    {
        /// <summary>
        /// Ordre du pipeline ; à Order égal, une étape garde sa place dans cette liste.
        /// </summary>
        private static readonly Type[] PipelineSteps =
        {
            typeof(SecurityValidationStepV2),
            typeof(MappingDetectionStep),
            typeof(TransformationStep),
            typeof(PluginExecutionStep),
            typeof(HtmlSanitizationStep),
            typeof(TranslationStep),
            typeof(MediaProcessingStep),
            typeof(PersistenceStep)
        };

        /// <summary>
        /// Used to look up each pipeline step type. A type with no registration, or one that does
        /// not implement IRssProcessingStep, is dropped from the run without any log entry.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IRecordsetCacheRepository _recordsetRepository;
        private readonly ILogger<SecureRssOrchestratorV2> _logger;

        public SecureRssOrchestratorV2(
            IServiceProvider serviceProvider,
            IRecordsetCacheRepository recordsetRepository,
            ILogger<SecureRssOrchestratorV2> logger)
        {
            _serviceProvider = serviceProvider;
            _recordsetRepository = recordsetRepository;
            _logger = logger;
        }

        /// <summary>
        /// Shortcut that always runs in Update mode and leaves MaxItems and the media flags at the
        /// request's defaults.
        /// </summary>
        public Task<RssProcessingResult> ProcessRssFeedAsync(string url, int recordSetId) =>
            ProcessRssFeedAsync(new RssProcessingRequest
            {
                Url = url,
                ExistingRecordSetId = recordSetId,
                Mode = ProcessingMode.Update
            });

        /// <summary>
        /// The result starts as successful and only a failing step turns it off. When no step
        /// resolves, the call succeeds with the item-count message.
        /// </summary>
        public async Task<RssProcessingResult> ProcessRssFeedAsync(RssProcessingRequest request)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var context = new RssProcessingContext(request);
            var result = new RssProcessingResult { Success = true };

            foreach (var step in ResolveSteps())
            {
                if (step.CanSkip(context))
                {
                    _logger.LogDebug("[RSS_V2] Étape {Step} ignorée", step.StepName);
                    continue;
                }

                StepResult stepResult;
                try
                {
                    // Catching here keeps one faulty step from aborting the request. The
                    // StepResult built in the catch leaves ContinuePipeline unset, so whether the
                    // loop goes on depends on that property's default.
                    stepResult = await step.ExecuteAsync(context);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_V2] Étape {Step} en erreur", step.StepName);
                    stepResult = new StepResult { Success = false, Message = ex.Message, ErrorCode = "STEP_EXCEPTION" };
                }

                if (stepResult.Success)
                {
                    continue;
                }

                _logger.LogWarning("[RSS_V2] Étape {Step} en échec ({Code}) : {Message}", step.StepName, stepResult.ErrorCode, stepResult.Message);
                result.Success = false;
                // Only the first failure's message is kept in Message; later failures only add to
                // Errors. Example: step A fails with "x", continues, then step B fails with "y"
                // gives Message "x" and Errors ["x", "y"].
                result.Message ??= stepResult.Message;
                // Errors are deduplicated by exact text, so two steps failing with the same
                // message leave a single entry.
                if (!context.Errors.Contains(stepResult.Message))
                {
                    context.Errors.Add(stepResult.Message);
                }
                if (!stepResult.ContinuePipeline)
                {
                    break;
                }
            }

            // Both statistics fields get the same elapsed time, which covers step resolution, the
            // CanSkip checks and every executed step.
            stopwatch.Stop();
            context.Statistics.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
            context.Statistics.TotalProcessingTime = stopwatch.ElapsedMilliseconds;
            // The trace is completed only when a step has put one on the context.
            if (context.Trace != null)
            {
                context.Trace.EndTime = DateTime.UtcNow;
                context.Trace.Success = result.Success;
                context.Trace.RecordSetId = context.RecordSetId;
            }

            result.RecordSetId = context.RecordSetId;
            // This fallback applies when no failure supplied a message, for example "12 items".
            result.Message ??= $"{context.Statistics.ItemsProcessed} items";
            result.Errors = context.Errors;
            result.Warnings = context.Warnings;
            result.Statistics = context.Statistics;
            result.ExecutionTrace = context.Trace;
            result.TransformedXml = context.TransformResult?.TransformedXml;
            // Items is an empty list rather than null when no transform result or item list
            // exists.
            result.Items = context.TransformResult?.Items?.Select(ToPreviewItem).ToList() ?? new List<PreviewItem>();
            return result;
        }

        /// <summary>
        /// Relance le pipeline sur l'URL enregistrée du RecordSet.
        /// </summary>
        public async Task<RssProcessingResult> RefreshRssFeedAsync(int recordSetId, RefreshOptions options)
        {
            // A missing RecordSet returns a failure without running any step, with the same text
            // in Message and Errors.
            var recordSet = await _recordsetRepository.GetRecordSetByIdAsync(recordSetId);
            if (recordSet == null)
            {
                return new RssProcessingResult
                {
                    Success = false,
                    RecordSetId = recordSetId,
                    Message = $"RecordSet {recordSetId} introuvable",
                    Errors = new List<string> { $"RecordSet {recordSetId} introuvable" }
                };
            }

            // Null options count as defaults. ForceDownload chooses Refresh mode, otherwise Update
            // mode is used.
            options ??= new RefreshOptions();
            return await ProcessRssFeedAsync(new RssProcessingRequest
            {
                Url = recordSet.SourceUrl,
                ExistingRecordSetId = recordSetId,
                Mode = options.ForceDownload ? ProcessingMode.Refresh : ProcessingMode.Update,
                MaxItems = options.MaxItems,
                DownloadMedia = options.DownloadMedia,
                ProcessMedia = options.ProcessMedia,
                PreserveRecentFiles = options.PreserveRecentFiles
            });
        }

        /// <summary>
        /// ToList materializes the steps, so each step type is resolved once per run and the
        /// foreach does not query the provider again.
        /// </summary>
        private IEnumerable<IRssProcessingStep> ResolveSteps() =>
            PipelineSteps
                .Select(type => _serviceProvider.GetService(type) as IRssProcessingStep)
                .Where(step => step != null)
                .Select(step => step!)
                .OrderBy(step => step.Order)
                .ToList();

        /// <summary>
        /// ImageUrl comes from the first media entry only. Fields receives the fixed keys first and
        /// custom fields afterwards, so a custom field named "title" replaces that Fields entry but
        /// leaves the Title property unchanged.
        /// </summary>
        private static PreviewItem ToPreviewItem(RssItem item)
        {
            var preview = new PreviewItem
            {
                Title = item.Title,
                Description = item.Description,
                PublishDate = item.PublishDate,
                ImageUrl = item.Media?.FirstOrDefault()?.Url
            };
            preview.Fields["title"] = item.Title;
            preview.Fields["description"] = item.Description;
            preview.Fields["link"] = item.Link;
            preview.Fields["pubDate"] = item.PublishDate;
            preview.Fields["category"] = item.Category;
            preview.Fields["author"] = item.Author;
            foreach (var field in item.CustomFields ?? new Dictionary<string, string>())
            {
                preview.Fields[field.Key] = field.Value;
            }
            return preview;
        }
    }
}
