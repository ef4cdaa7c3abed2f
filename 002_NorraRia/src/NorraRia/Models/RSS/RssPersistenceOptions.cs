/*
 * Options for persisting an RSS recordset. Saving the source and updating the modification time
 * default to true, and backups default to off.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Opções para persistência RSS
    /// </summary>
    public class RssPersistenceOptions
    {
        public bool SaveSource { get; set; } = true;

        public bool UpdateLastModified { get; set; } = true;

        public bool CreateBackup { get; set; }

        public int RecordSetId { get; set; }
    }
}
