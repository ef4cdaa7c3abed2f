/*
 * Carries the values that change when a recordset is updated: title, transformed XML and JSON,
 * metadata, and a last-fetch flag that defaults to true.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Request para atualizar RecordSet
    /// </summary>
    public class RecordSetUpdateRequest
    {
        public string Title { get; set; }

        public string TransformedXml { get; set; }

        public string TransformedJson { get; set; }

        public RecordSetMetadata Metadata { get; set; }

        public bool UpdateLastFetch { get; set; } = true;
    }
}
