/*
 * Hands the transformed XML to the media processor, which downloads media into the record set's
 * cache and returns the XML with paths rewritten, then stores that XML back in the transform
 * result. The step runs only when the request asks both to download and to process media, a record
 * set exists, the mode is neither preview nor validate-only, and transformed XML is present. It
 * then counts the Enclosure elements pointing to local media as the processed-media statistic.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Téléchargement des médias dans le cache du RecordSet et réécriture de leurs chemins
    /// </summary>
    public class MediaProcessingStep : IRssProcessingStep
    {
        private readonly IRssMediaProcessor _mediaProcessor;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<MediaProcessingStep> _logger;

        public string StepName => "Media Processing";
        public int Order => 6;

        public MediaProcessingStep(IRssMediaProcessor mediaProcessor, ITVToolsConfiguration configuration, ILogger<MediaProcessingStep> logger)
        {
            _mediaProcessor = mediaProcessor;
            _configuration = configuration;
            _logger = logger;
        }

        public bool CanSkip(RssProcessingContext context) =>
            !context.Request.DownloadMedia
            || !context.Request.ProcessMedia
            || context.RecordSetId <= 0
            || context.Request.Mode is ProcessingMode.Preview or ProcessingMode.ValidateOnly
            || string.IsNullOrEmpty(context.TransformResult?.TransformedXml);

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(MediaProcessingStep));

            // Options from the request are used whole when given; otherwise they are built here,
            // with MaxItems falling back to the number of transformed items (20 items and no
            // MaxItems gives 20), and a refresh run forcing media to be fetched again.
            var options = context.Request.MediaOptions ?? new RssMediaProcessingOptions
            {
                MediasDir = _configuration.MediasDir,
                MaxItems = context.Request.MaxItems ?? context.TransformResult.Items.Count,
                PreserveRecentFiles = context.Request.PreserveRecentFiles,
                ForceRefreshMedia = context.Request.Mode == ProcessingMode.Refresh
            };

            var xml = await _mediaProcessor.ProcessMediaAndUpdateXmlAsync(context.TransformResult.TransformedXml, context.RecordSetId, options);
            context.TransformResult.TransformedXml = xml;
            // Counted from the returned XML: only Enclosure values starting with "TVTCloud:",
            // compared without regard to case, count, so 5 enclosures of which 3 carry the prefix
            // gives 3.
            context.Statistics.MediasProcessed = XDocument.Parse(xml).Descendants("Enclosure")
                .Count(e => e.Value.StartsWith("TVTCloud:", StringComparison.OrdinalIgnoreCase));

            _logger.LogInformation("[MediaStep] {Count} médias locaux pour RecordSet {Id}", context.Statistics.MediasProcessed, context.RecordSetId);
            context.LogStepEnd(nameof(MediaProcessingStep));
            return new StepResult { Success = true, Message = "Media processed", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
    }
}
