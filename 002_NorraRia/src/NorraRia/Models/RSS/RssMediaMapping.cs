/*
 * Records, per recordset, which media files are stored locally, with their content and URL hashes,
 * size, type, download and last-use dates, and reference count.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Mapeamento de mídias de um RSS
    /// </summary>
    public class RssMediaMapping
    {
        public int RecordSetId { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so two keys that differ only in letter case refer
        /// to the same entry.
        /// </summary>
        public Dictionary<string, RssMediaInfo> Mappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Informações de mapeamento de uma mídia
    /// </summary>
    public class RssMediaInfo
    {
        public string OriginalUrl { get; set; }

        public string LocalFileName { get; set; }

        public string ContentHash { get; set; }

        public string UrlHash { get; set; }

        public long FileSize { get; set; }

        public string ContentType { get; set; }

        public DateTime DownloadDate { get; set; }

        public DateTime LastUsedDate { get; set; }

        public int ReferenceCount { get; set; }
    }
}
