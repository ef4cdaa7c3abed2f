/*
 * Describes one request to process a feed: source URL and encoding, the mapping and mode, media
 * handling, an optional existing recordset, an item limit and extra data.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Request para processamento de RSS
    /// </summary>
    public class RssProcessingRequest
    {
        public string Url { get; set; }

        public string Encoding { get; set; }

        public NorraRia.Models.Container.RssMappingModel Mapping { get; set; }

        public ProcessingMode Mode { get; set; }

        public bool DownloadMedia { get; set; } = true;

        public bool PreserveRecentFiles { get; set; } = false;

        public bool IncludeContent { get; set; } = false;

        public Dictionary<string, object> AdditionalData { get; set; } = new();

        /// <summary>
        /// Null unless set. The same holds for ExistingRecordSetId, MaxItems and MediaOptions,
        /// while AdditionalData starts as an empty dictionary.
        /// </summary>
        public RssFieldMapping CustomMapping { get; set; }

        public int? ExistingRecordSetId { get; set; }

        public int? MaxItems { get; set; }

        public bool ProcessMedia { get; set; } = true;

        public NorraRia.Datas.Common.Services.Interfaces.RSS.RssMediaProcessingOptions MediaOptions { get; set; }

        public bool SaveSource { get; set; } = true;
    }
}
