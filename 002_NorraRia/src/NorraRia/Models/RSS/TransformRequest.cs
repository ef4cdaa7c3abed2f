/*
 * Carries the source XML, its mapping, source type and mode for a transform, together with output
 * options that start at their defaults.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Request para transformação de RSS
    /// </summary>
    public class TransformRequest
    {
        public string SourceXml { get; set; }

        public NorraRia.Models.Container.RssMappingModel Mapping { get; set; }

        public string SourceType { get; set; }

        public ProcessingMode Mode { get; set; }

        public TransformOptions Options { get; set; } = new();
    }

    /// <summary>
    /// Opções de transformação
    /// </summary>
    public class TransformOptions
    {
        public bool StripHtml { get; set; } = true;

        /// <summary>
        /// A .NET custom date format with a 24-hour clock and seconds.
        /// </summary>
        public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

        public bool PreserveOriginalFields { get; set; }

        /// <summary>
        /// MaxDescriptionLength and MaxItems are nullable and null by default.
        /// </summary>
        public int? MaxDescriptionLength { get; set; }

        public bool ValidateOutput { get; set; } = true;

        public bool IncludeJson { get; set; } = true;

        public bool IncludeNamespaces { get; set; }

        public int? MaxItems { get; set; }
    }
}
