namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Résultat du traitement d'un flux par le pipeline RSS
    /// </summary>
    public class RssProcessingResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public int RecordSetId { get; set; }

        public List<TVTools.Plugins.Interfaces.Models.PreviewItem> Items { get; set; } = new();

        /// <summary>
        /// XML TVToolsDatas final (médias locaux compris).
        /// </summary>
        public string TransformedXml { get; set; }

        public List<string> Errors { get; set; } = new();

        public List<string> Warnings { get; set; } = new();

        public ProcessingStatistics Statistics { get; set; }

        public Tracing.ExecutionTrace? ExecutionTrace { get; set; }
    }
}
