/*
 * Holds the result of turning a feed into XML and JSON: the items found, their media, metadata and
 * errors. Each RssItem keeps its own media list and a dictionary of extra fields.
 * TransformMetadata records when the transform ran, the source format and encoding, and how many
 * items and media it handled.
 */
namespace NorraRia.Models.RSS
{
    public class TransformResult
    {
        public string TransformedXml { get; set; }

        public string TransformedJson { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned, while the lists start empty.
        /// </summary>
        public TransformMetadata Metadata { get; set; }

        public List<MediaItem> MediaItems { get; set; } = new();

        public bool Success { get; set; }

        public List<string> Errors { get; set; } = new();

        public List<RssItem> Items { get; set; } = new();
    }

    /// <summary>
    /// RSS Item para transformação
    /// </summary>
    public class RssItem
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        /// <summary>
        /// Nullable, so an item without a date can be represented.
        /// </summary>
        public DateTime? PublishDate { get; set; }

        public string Category { get; set; }

        public List<MediaItem> Media { get; set; } = new List<MediaItem>();

        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();

        public string Author { get; set; }

        public string Rights { get; set; }
    }

    /// <summary>
    /// Media Item para transformação
    /// </summary>
    public class MediaItem
    {
        public string Url { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Size, Width and Height are nullable and stay null unless set.
        /// </summary>
        public long? Size { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public string LocalPath { get; set; }

        public bool IsChannelImage { get; set; }
    }

    /// <summary>
    /// Metadados da transformação
    /// </summary>
    public class TransformMetadata
    {
        /// <summary>
        /// Defaults to the UTC time at construction, and TransformVersion defaults to 2.0.
        /// </summary>
        public DateTime TransformDate { get; set; } = DateTime.UtcNow;

        public string SourceFormat { get; set; }

        public string SourceEncoding { get; set; }

        public int ItemCount { get; set; }

        public int MediaCount { get; set; }

        public string TransformVersion { get; set; } = "2.0";

        public Dictionary<string, object> ExtendedData { get; set; } = new();
    }
}
