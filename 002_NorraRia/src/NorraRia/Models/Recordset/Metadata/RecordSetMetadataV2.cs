namespace NorraRia.Models.Recordset.Metadata
{
    /// <summary>
    /// Métadonnées v2.0 écrites dans metadata.json
    /// </summary>
    public class RecordSetMetadataV2
    {
        public string Version { get; set; } = "2.0";

        public RecordSetSection RecordSet { get; set; } = new();

        public SourceSection Source { get; set; } = new();

        /// <summary>
        /// Champ du RecordSet vers le chemin du champ source.
        /// </summary>
        public Dictionary<string, string> FieldMapping { get; set; } = new();
    }

    public class RecordSetSection
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public int ItemCount { get; set; }

        public DateTime UpdatedAt { get; set; }
    }

    public class SourceSection
    {
        public string Url { get; set; }

        public string Type { get; set; }

        public bool IsStandardRss { get; set; }
    }
}
