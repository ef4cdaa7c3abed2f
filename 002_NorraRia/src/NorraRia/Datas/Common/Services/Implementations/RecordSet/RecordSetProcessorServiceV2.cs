/*
 * Routes RecordSet processing by source type. "json" and "xml", compared case-insensitively, go to
 * their own orchestrators, and any other type, including null, goes to the RSS pipeline in Update
 * mode. Each outcome is converted into an XmlProcessingResult. A separate entry point returns the
 * pipeline's transformed XML directly.
 */
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Models.Recordset;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Traitement V2 d'un RecordSet : JSON et XML par leurs orchestrateurs, les flux par le pipeline RSS
    /// </summary>
    public class RecordSetProcessorServiceV2 : IRecordSetProcessorService
    {
        private readonly IRssOrchestrator _rssOrchestrator;
        private readonly IJsonOrchestrator _jsonOrchestrator;
        private readonly IXmlOrchestrator _xmlOrchestrator;
        private readonly ILogger<RecordSetProcessorServiceV2> _logger;

        public RecordSetProcessorServiceV2(
            IRssOrchestrator rssOrchestrator,
            IJsonOrchestrator jsonOrchestrator,
            IXmlOrchestrator xmlOrchestrator,
            ILogger<RecordSetProcessorServiceV2> logger)
        {
            _rssOrchestrator = rssOrchestrator;
            _jsonOrchestrator = jsonOrchestrator;
            _xmlOrchestrator = xmlOrchestrator;
            _logger = logger;
        }

        public async Task<string?> ProcessRssFeedAsync(string sourceUrl, int recordSetId, bool downloadMedia)
        {
            var result = await _rssOrchestrator.ProcessRssFeedAsync(new RssProcessingRequest
            {
                Url = sourceUrl,
                ExistingRecordSetId = recordSetId,
                Mode = ProcessingMode.Update,
                DownloadMedia = downloadMedia
            });

            if (!result.Success)
            {
                _logger.LogWarning("[RecordSetProcessorV2] Échec RecordSet {Id} : {Message}", recordSetId, result.Message);
                return null;
            }
            // This can still be null after a successful run if no step produced a transform
            // result.
            return result.TransformedXml;
        }

        public async Task<XmlProcessingResult> ProcessAsync(RecordSetCacheModel recordSet, bool limitToThreeItems)
        {
            // Example: limitToThreeItems false makes maxItems null. JSON and XML then receive 0 in
            // their options, while the RSS request receives null.
            int? maxItems = limitToThreeItems ? 3 : null;
            switch (recordSet.SourceType?.ToLowerInvariant())
            {
                case "json":
                    var json = await _jsonOrchestrator.ProcessJsonAsync(recordSet.SourceUrl, recordSet.Id, new JsonProcessingOptions { MaxItems = maxItems ?? 0 });
                    // The JSON result is copied field by field, OutputPath included, so callers
                    // handle a single result type.
                    return new XmlProcessingResult { Success = json.Success, Message = json.Message, Error = json.Error, ItemsProcessed = json.ItemsProcessed, OutputPath = json.OutputPath };
                case "xml":
                    return await _xmlOrchestrator.ProcessXmlAsync(recordSet.SourceUrl, recordSet.Id, new XmlProcessingOptions { MaxItems = maxItems ?? 0 });
            }

            var result = await _rssOrchestrator.ProcessRssFeedAsync(new RssProcessingRequest
            {
                Url = recordSet.SourceUrl,
                ExistingRecordSetId = recordSet.Id,
                Mode = ProcessingMode.Update,
                MaxItems = maxItems
            });
            // No OutputPath is set for RSS. On failure, Error joins the pipeline's errors with ",
            // ".
            return new XmlProcessingResult
            {
                Success = result.Success,
                Message = result.Message,
                Error = result.Success ? null : string.Join(", ", result.Errors),
                ItemsProcessed = result.Statistics?.ItemsProcessed ?? 0
            };
        }
    }
}
