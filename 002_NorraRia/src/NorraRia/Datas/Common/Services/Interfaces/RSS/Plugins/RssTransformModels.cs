/*
 * Data passed between the plugin manager and its plugins. A context goes into each plugin and a
 * result comes out. The manager's report holds the final document and one detail for each plugin
 * it applied. Usage statistics for each plugin are kept in their own type.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins
{
    /// <summary>
    /// Contexte passé à chaque plugin de transformation
    /// </summary>
    public class RssTransformContext
    {
        /// <summary>
        /// SourceUrl and Encoding have no initializer, so they stay null until set, even though
        /// their type is not nullable.
        /// </summary>
        public string SourceUrl { get; set; }

        public string Encoding { get; set; }

        public ILogger? Logger { get; set; }

        /// <summary>
        /// The token defaults to CancellationToken.None when it is not set.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }
    }

    /// <summary>
    /// Résultat de la transformation d'un plugin
    /// </summary>
    public class RssTransformResult
    {
        public bool Success { get; set; }

        public XDocument? TransformedDocument { get; set; }

        public string? ErrorMessage { get; set; }

        public long TransformDurationMs { get; set; }

        public List<string> Warnings { get; set; } = new();

        public Dictionary<string, object> Metadata { get; set; } = new();

        /// <summary>
        /// Sets only Success and the document; the duration stays 0, and Warnings and Metadata stay
        /// empty but not null.
        /// </summary>
        public static RssTransformResult CreateSuccess(XDocument document) =>
            new RssTransformResult { Success = true, TransformedDocument = document };

        /// <summary>
        /// Leaves TransformedDocument null, so a failed result has no document to pass on.
        /// </summary>
        public static RssTransformResult CreateFailure(string error) =>
            new RssTransformResult { Success = false, ErrorMessage = error };
    }

    /// <summary>
    /// Détail de l'application d'un plugin
    /// </summary>
    public class PluginTransformDetail
    {
        /// <summary>
        /// PluginId and PluginName have no initializer and are null until set.
        /// </summary>
        public string PluginId { get; set; }

        public string PluginName { get; set; }

        public bool Success { get; set; }

        public long DurationMs { get; set; }

        public string? ErrorMessage { get; set; }

        public List<string> Warnings { get; set; } = new();

        public Dictionary<string, object> Metadata { get; set; } = new();
    }

    /// <summary>
    /// Rapport de l'application de tous les plugins applicables
    /// </summary>
    public class RssTransformReport
    {
        /// <summary>
        /// FinalDocument has no initializer, so a report that is never filled holds null here.
        /// </summary>
        public XDocument FinalDocument { get; set; }

        /// <summary>
        /// Kept as its own number; nothing here keeps it equal to the count of TransformDetails.
        /// </summary>
        public int PluginsAppliedCount { get; set; }

        public long TotalDurationMs { get; set; }

        public List<PluginTransformDetail> TransformDetails { get; set; } = new();
    }

    /// <summary>
    /// Statistiques d'utilisation d'un plugin de transformation
    /// </summary>
    public class PluginStatistics
    {
        public int TransformCount { get; set; }

        public int SuccessCount { get; set; }

        public int FailureCount { get; set; }

        public long TotalDurationMs { get; set; }

        /// <summary>
        /// A stored value, not computed from TotalDurationMs and TransformCount; whoever updates
        /// those counts must also update it.
        /// </summary>
        public double AverageTransformDurationMs { get; set; }

        /// <summary>
        /// Null by default.
        /// </summary>
        public DateTime? LastUsed { get; set; }
    }
}
