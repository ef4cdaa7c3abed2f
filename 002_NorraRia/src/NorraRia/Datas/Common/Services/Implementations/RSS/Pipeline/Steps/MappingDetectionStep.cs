/*
 * Settles the field mapping used by the transformation: a mapping passed in the request wins, else
 * the one stored for the record set, else one detected from the processed content. The chosen
 * mapping is merged with the default mapping for its feed type. A detected mapping is saved for
 * the record set unless the run is a preview. ProcessedContent must already be set by the security
 * step.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Étape 2 : choix du mapping des champs (demandé, enregistré pour le RecordSet, ou détecté)
    /// </summary>
    public class MappingDetectionStep : IRssProcessingStep
    {
        private readonly IRssMappingService _mappingService;
        private readonly ILogger<MappingDetectionStep> _logger;

        public string StepName => "Mapping Detection";
        public int Order => 2;

        public MappingDetectionStep(IRssMappingService mappingService, ILogger<MappingDetectionStep> logger)
        {
            _mappingService = mappingService;
            _logger = logger;
        }

        public bool CanSkip(RssProcessingContext context) => context.Request.Mode == ProcessingMode.ValidateOnly;

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(MappingDetectionStep));

            var mapping = context.Request.Mapping;
            // A stored mapping is looked up only for an existing record set; with id zero the step
            // goes straight to detection.
            if (mapping == null && context.RecordSetId > 0)
            {
                mapping = await _mappingService.LoadMappingAsync(context.RecordSetId);
            }

            // Taken before detection fills the variable, so it records whether the mapping came
            // from the request or storage, or had to be detected.
            var detected = mapping == null;
            mapping ??= await _mappingService.DetectOptimalMappingAsync(context.ProcessedContent);
            // The feed type falls back to "rss" when detection returns no mapping.
            var defaults = _mappingService.CreateDefaultMapping(mapping?.FeedType ?? "rss");
            context.Mapping = _mappingService.MergeWithDefaults(mapping, defaults);

            // Un mapping détecté est gardé pour les rafraîchissements suivants
            if (detected && context.RecordSetId > 0 && context.Request.Mode != ProcessingMode.Preview)
            {
                await _mappingService.SaveMappingAsync(context.RecordSetId, context.Mapping);
            }

            _logger.LogInformation("[MappingStep] Mapping {Source} - FeedType {FeedType}", detected ? "détecté" : "existant", context.Mapping.FeedType);
            context.LogStepEnd(nameof(MappingDetectionStep));
            return new StepResult { Success = true, Message = "Mapping ready", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
    }
}
