/*
 * The changes to one mapping's RecordSet within a time window, split into added, updated and
 * deleted items.
 */
namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Changes of a mapping's RecordSet between Since and Until.
    /// </summary>
    public class DeltaResponse
    {
        public int MappingId { get; set; }
        public DateTime Since { get; set; }
        public DateTime Until { get; set; }
        public List<DeltaItem> AddedItems { get; set; } = new();
        public List<DeltaItem> UpdatedItems { get; set; } = new();
        /// <summary>
        /// Deleted items are named by id only, with no item body.
        /// </summary>
        public List<string> DeletedItemIds { get; set; } = new();
        public Dictionary<string, string> UpdatedMetadata { get; set; } = new();
        public long DeltaSize { get; set; }
    }

    public class DeltaItem
    {
    }
}
