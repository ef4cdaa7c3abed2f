/*
 * Describes one downloaded media file: where it came from, where it was stored locally, its size,
 * its content type and its download time.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Dados de mídia
    /// </summary>
    public class MediaData
    {
        public string OriginalUrl { get; set; }

        public string LocalPath { get; set; }

        public long Size { get; set; }

        public string ContentType { get; set; }

        public DateTime DownloadDate { get; set; }
    }
}
