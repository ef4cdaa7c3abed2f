/*
 * Bundles what is needed to store a recordset: title, source, raw and transformed content,
 * metadata, media files and an optional user.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Request para salvar RecordSet
    /// </summary>
    public class RecordSetSaveRequest
    {
        public string Title { get; set; }

        public string Url { get; set; }

        public string Type { get; set; }

        public string SourceXml { get; set; }

        public string TransformedXml { get; set; }

        public string TransformedJson { get; set; }

        public RecordSetMetadata Metadata { get; set; }

        public List<MediaFile> MediaFiles { get; set; } = new();

        /// <summary>
        /// Defaults to true, so a save is temporary unless the caller sets it to false.
        /// </summary>
        public bool IsTemporary { get; set; } = true;

        public int? UserId { get; set; }
    }
}
