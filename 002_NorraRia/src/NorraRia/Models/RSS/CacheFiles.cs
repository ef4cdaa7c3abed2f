/*
 * Groups a recordset's cached source XML, its XML and JSON forms, its metadata and its media files
 * for reuse.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Arquivos de cache para reutilização
    /// </summary>
    public class CacheFiles
    {
        public string SourceXml { get; set; }

        public string RecordsetXml { get; set; }

        public string RecordsetJson { get; set; }

        public RecordSetMetadata Metadata { get; set; }

        public List<MediaFile> MediaFiles { get; set; } = new();
    }
}
