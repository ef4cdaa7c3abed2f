/*
 * Holds counters and timings filled in during RSS processing. Every value starts at zero and
 * changes only when a caller assigns it.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Estatísticas de processamento
    /// </summary>
    public class ProcessingStatistics
    {
        public int ItemsProcessed { get; set; }

        public int MediaDownloaded { get; set; }

        public long ProcessingTimeMs { get; set; }

        public long DownloadTimeMs { get; set; }

        public long TransformTimeMs { get; set; }

        public long PersistenceTimeMs { get; set; }

        public long PluginTransformTimeMs { get; set; }

        public long DownloadTime { get; set; }

        public long SourceSizeBytes { get; set; }

        public int ItemCount { get; set; }

        public int MediasProcessed { get; set; }

        public int MediasCached { get; set; }

        public int MediasErrors { get; set; }

        /// <summary>
        /// Set directly like the other properties; nothing here sums it from the separate step
        /// timings.
        /// </summary>
        public long TotalProcessingTime { get; set; }
    }
}
