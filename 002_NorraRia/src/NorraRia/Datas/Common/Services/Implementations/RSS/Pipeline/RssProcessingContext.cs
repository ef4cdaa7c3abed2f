/*
 * Holds the per-feed state that pipeline steps read and write in turn: the request, the record set
 * id, raw and processed content, the parsed document, the mapping and the transform result, plus
 * statistics and lists of errors and warnings. Steps also pass values through a keyed store, where
 * reading a missing key or a value of another type returns the type's default. When the request
 * asks for a trace, a start time is kept per step name and each step end appends a timing entry.
 * Without a trace, ending a step and adding a plugin trace do nothing.
 */
using System.Xml.Linq;
using NorraRia.Models.Container;
using NorraRia.Models.RSS;
using NorraRia.Models.RSS.Tracing;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline
{
    /// <summary>
    /// État partagé par les étapes du pipeline RSS pour un flux
    /// </summary>
    public class RssProcessingContext
    {
        /// <summary>
        /// Keyed values shared between steps; a later SetStepData with the same key replaces the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, object?> _stepData = new();
        /// <summary>
        /// Start time per step name, read back by LogStepEnd to compute the duration; a step
        /// started twice keeps only its latest start.
        /// </summary>
        private readonly Dictionary<string, DateTime> _stepStarts = new();

        public RssProcessingContext(RssProcessingRequest request)
        {
            Request = request;
            // Zero means the feed has no record set yet; PersistenceStep replaces it with the id
            // it gets or creates when it sees zero or less.
            RecordSetId = request.ExistingRecordSetId ?? 0;
            // Request must be assigned before this check because IsTracingEnabled reads it; Trace
            // has no setter, so whether tracing happens is fixed here.
            if (IsTracingEnabled())
            {
                Trace = new ExecutionTrace { Url = request.Url, Mode = request.Mode, RecordSetId = RecordSetId };
            }
        }

        public RssProcessingRequest Request { get; }

        public int RecordSetId { get; set; }

        /// <summary>
        /// Contenu téléchargé, tel quel.
        /// </summary>
        public string RawContent { get; set; }

        /// <summary>
        /// Contenu validé et nettoyé, lu par la transformation.
        /// </summary>
        public string ProcessedContent { get; set; }

        public XDocument XmlDocument { get; set; }

        public RssDownloadResult SecureDownloadResult { get; set; }

        public RssMappingModel Mapping { get; set; }

        public TransformResult TransformResult { get; set; }

        public ProcessingStatistics Statistics { get; } = new();

        public List<string> Errors { get; } = new();

        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Renseigné seulement quand la requête demande une trace ("doc-trace" = "true").
        /// </summary>
        public ExecutionTrace? Trace { get; }

        /// <summary>
        /// True only for a "doc-trace" entry whose string form equals "true" in any letter case, so
        /// "TRUE" or the boolean true (whose ToString is "True") both work; a missing dictionary or
        /// key gives false.
        /// </summary>
        public bool IsTracingEnabled() =>
            Request.AdditionalData != null
            && Request.AdditionalData.TryGetValue("doc-trace", out var value)
            && string.Equals(value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

        public void SetStepData(string key, object? value) => _stepData[key] = value;

        public T? GetStepData<T>(string key) =>
            _stepData.TryGetValue(key, out var value) && value is T typed ? typed : default;

        public void LogStepStart(string stepName, Dictionary<string, object?>? data = null)
        {
            _stepStarts[stepName] = DateTime.UtcNow;
        }

        public void LogStepEnd(string stepName, Dictionary<string, object?>? data = null, bool success = true, string? error = null)
        {
            if (Trace == null)
            {
                return;
            }

            // Without a matching LogStepStart the start falls back to now, so the recorded
            // duration is about zero.
            var started = _stepStarts.TryGetValue(stepName, out var start) ? start : DateTime.UtcNow;
            Trace.Steps.Add(new StepTrace
            {
                Success = success,
                Skipped = data != null && data.TryGetValue("skipped", out var skipped) && skipped is true,
                Duration = (long)(DateTime.UtcNow - started).TotalMilliseconds
            });
            // A failure overwrites any earlier message, so the trace keeps the error of the last
            // failing step.
            if (!success && error != null)
            {
                Trace.ErrorMessage = error;
            }
        }

        public void AddPluginTrace(string pluginName, Dictionary<string, object?> before, Dictionary<string, object?> after, Dictionary<string, object?> details)
        {
            // TryAdd keeps the first entry for a plugin name; later calls for the same plugin
            // change nothing.
            Trace?.Plugins.TryAdd(pluginName, new PluginTrace());
        }
    }
}
