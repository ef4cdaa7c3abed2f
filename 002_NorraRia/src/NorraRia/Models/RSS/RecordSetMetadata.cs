/*
 * Carries a recordset's source description, its fetch, transform and refresh times, transform
 * errors, media list, free-form extra data, and its mapping and transform data.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Metadados do RecordSet
    /// </summary>
    public class RecordSetMetadata
    {
        public int RecordSetId { get; set; }

        public string SourceUrl { get; set; }

        public string SourceType { get; set; }

        public string Format { get; set; }

        public string Encoding { get; set; }

        /// <summary>
        /// Null until a caller sets it, like the other two nullable times.
        /// </summary>
        public DateTime? LastFetch { get; set; }

        public DateTime? LastTransform { get; set; }

        public DateTime? NextRefresh { get; set; }

        public bool HasTransformError { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned, unlike Media and ExtendedData,
        /// which start empty.
        /// </summary>
        public List<string> TransformErrors { get; set; }

        public List<MediaData> Media { get; set; } = new();

        public Dictionary<string, object> ExtendedData { get; set; } = new Dictionary<string, object>();

        public RssMappingData Mapping { get; set; }

        public TransformData Transform { get; set; }
    }
}
