namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Options of the media download of a feed.
    /// </summary>
    public class RssMediaProcessingOptions
    {
        public string MediasDir { get; set; }

        public bool ForceRefreshMedia { get; set; }

        /// <summary>
        /// 0 means every item.
        /// </summary>
        public int MaxItems { get; set; }

        public bool PreserveRecentFiles { get; set; }
    }
}
