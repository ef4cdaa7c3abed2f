/*
 * Writes the finished record set when the transform succeeded and the mode is neither preview nor
 * validate-only. If the context has no record set yet, one is fetched or created from the feed URL
 * with type "RSS", and its id is stored back in the context. The persistence service then writes
 * the source, the transformed XML and the derived files. A failure there becomes a failed step
 * with code PERSISTENCE_FAILED, and its message goes to the trace.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Dernière étape : écriture du RecordSet (source, recordset.xml/json, metadata.json) et de sa ligne RecordSetCache
    /// </summary>
    public class PersistenceStep : IRssProcessingStep
    {
        private readonly IRssPersistenceService _persistenceService;
        private readonly IRecordSetCacheService _cacheService;
        private readonly ILogger<PersistenceStep> _logger;

        public string StepName => "Persistence";
        public int Order => 7;

        public PersistenceStep(IRssPersistenceService persistenceService, IRecordSetCacheService cacheService, ILogger<PersistenceStep> logger)
        {
            _persistenceService = persistenceService;
            _cacheService = cacheService;
            _logger = logger;
        }

        public bool CanSkip(RssProcessingContext context) =>
            context.Request.Mode is ProcessingMode.Preview or ProcessingMode.ValidateOnly
            || context.TransformResult == null
            || !context.TransformResult.Success;

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(PersistenceStep));

            // If the cache service returns null the id stays 0, and RssPersistenceService then
            // refuses the save as an unknown record set.
            if (context.RecordSetId <= 0)
            {
                var recordSet = await _cacheService.GetOrCreateRecordSetAsync(context.Request.Url, "RSS");
                context.RecordSetId = recordSet?.Id ?? 0;
            }

            // The validated content is saved as source; RawContent is used only if
            // ProcessedContent was never set.
            var result = await _persistenceService.SaveAsync(
                context.Request.Url,
                context.ProcessedContent ?? context.RawContent,
                context.TransformResult.TransformedXml,
                new RssPersistenceOptions { RecordSetId = context.RecordSetId, SaveSource = context.Request.SaveSource });

            // Recorded before the success check, so a failed write still reports its time.
            context.Statistics.PersistenceTimeMs = stopwatch.ElapsedMilliseconds;
            if (!result.Success)
            {
                context.LogStepEnd(nameof(PersistenceStep), null, false, result.ErrorMessage);
                return new StepResult { Success = false, Message = result.ErrorMessage, ErrorCode = "PERSISTENCE_FAILED", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
            }

            // Set only on success, from the transform result's items rather than from the rows
            // written to disk.
            context.Statistics.ItemCount = context.TransformResult.Items.Count;
            _logger.LogInformation("[PersistenceStep] RecordSet {Id} écrit : {Path}", result.RecordSetId, result.FilePath);
            context.LogStepEnd(nameof(PersistenceStep));
            return new StepResult { Success = true, Message = "RecordSet saved", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
    }
}
