namespace NorraRia.Models.Container
{
    /// <summary>
    /// Which element of a feed item fills each field of the record set.
    /// </summary>
    public class RssMappingModel
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        public string PubDate { get; set; }

        public string Category { get; set; }

        public string Rights { get; set; }

        public string Enclosure { get; set; }

        public string FeedType { get; set; }

        /// <summary>
        /// A mapping is usable once it names the title element.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(this.Title);
    }
}
