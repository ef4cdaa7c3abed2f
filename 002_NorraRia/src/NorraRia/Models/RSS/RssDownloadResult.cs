/*
 * Holds the fetched feed text with its detected encoding, length, cache flag, HTTP validators
 * (ETag and Last-Modified), headers and status code.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Resultado do download de fonte RSS
    /// </summary>
    public class RssDownloadResult
    {
        public string Content { get; set; }

        public string DetectedEncoding { get; set; }

        public long ContentLength { get; set; }

        public bool FromCache { get; set; }

        public string ETag { get; set; }

        public DateTime? LastModified { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new();

        public int StatusCode { get; set; }

        /// <summary>
        /// Defaults to the UTC time at construction; callers may overwrite it.
        /// </summary>
        public DateTime DownloadTime { get; set; } = DateTime.UtcNow;
    }
}
