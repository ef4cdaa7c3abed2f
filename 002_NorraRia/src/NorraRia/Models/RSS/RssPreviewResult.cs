/*
 * Holds a preview of a feed: success flag, error message, item counts, the preview items, and the
 * recordset's identifier, title and description.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Resultado da preview de RSS
    /// </summary>
    public class RssPreviewResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public int TotalItems { get; set; }

        public List<TVTools.Plugins.Interfaces.Models.PreviewItem> Items { get; set; } = new();

        /// <summary>
        /// Set to the UTC construction time unless overwritten.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

        public int RecordSetId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int ItemCount { get; set; }
    }
}
