/*
 * Defines the results returned by the steps of configuring a source: analysis of the source,
 * extraction of fields for a chosen repeated element, an HTML or data preview, and saving the
 * configuration. Each result carries a Success flag with an ErrorMessage. Only the lists start
 * non-null; the other strings and SourceInfo stay null until set.
 */
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Services.Interfaces
{
    /// <summary>
    /// Résultat de l'analyse d'une source
    /// </summary>
    public class SourceAnalysisResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public string SessionId { get; set; }

        public string SourceType { get; set; }

        public bool IsRss { get; set; }

        public string RepeatElement { get; set; }

        /// <summary>
        /// Starts empty rather than null, so a failed analysis still returns a list that can be
        /// enumerated.
        /// </summary>
        public List<FieldDefinition> AvailableFields { get; set; } = new();

        public SourceInfo SourceInfo { get; set; }

        public string XmlTreeHtml { get; set; }
    }

    /// <summary>
    /// Champs extraits pour l'élément répété choisi
    /// </summary>
    public class FieldExtractionResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public List<FieldDefinition> Fields { get; set; } = new();

        /// <summary>
        /// Tree markup after extraction, kept apart from XmlTreeHtml of the analysis result.
        /// </summary>
        public string UpdatedXmlTreeHtml { get; set; }
    }

    /// <summary>
    /// Aperçu HTML des champs choisis
    /// </summary>
    public class PreviewResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public string PreviewHtml { get; set; }

        public int ItemCount { get; set; }

        public bool HasTruncatedValues { get; set; }
    }

    /// <summary>
    /// Aperçu sous forme de données des champs choisis
    /// </summary>
    public class PreviewDataResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Each item maps a column name to its value; ColumnNames lists the columns separately from
        /// the rows.
        /// </summary>
        public List<Dictionary<string, object>> Items { get; set; } = new();

        public List<string> ColumnNames { get; set; } = new();

        public int TotalItems { get; set; }

        /// <summary>
        /// TotalItems and HasMoreItems are stored values set independently of Items, not computed
        /// from its count.
        /// </summary>
        public bool HasMoreItems { get; set; }
    }

    /// <summary>
    /// Résultat de l'enregistrement d'une configuration
    /// </summary>
    public class SaveResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public int RecordSetId { get; set; }

        public bool IsNewRecordSet { get; set; }

        public string ProcessingDetails { get; set; }

        /// <summary>
        /// Plain counter with no link to ProcessingDetails or XmlDataSample in this class.
        /// </summary>
        public int MediasDownloaded { get; set; }

        public string XmlDataSample { get; set; }
    }
}
