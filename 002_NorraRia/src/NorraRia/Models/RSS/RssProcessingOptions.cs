/*
 * Options for processing a feed: item limit, the media download flags, whether to keep the
 * original, the encoding, and whether to include full content.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Opções para processamento de RSS
    /// </summary>
    public class RssProcessingOptions
    {
        /// <summary>
        /// Starts at -1, not at a positive count.
        /// </summary>
        public int MaxItems { get; set; } = -1;

        public bool DownloadMedia { get; set; } = true;

        public bool DownloadMedias { get; set; } = true;

        public bool PreserveOriginal { get; set; } = true;

        public string Encoding { get; set; }

        public bool IncludeFullContent { get; set; }
    }
}
