namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// A RecordSet as the central server hands it to a client server.
    /// </summary>
    public class DataHubBundle
    {
        public int RecordSetId { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public List<BundleItem> Items { get; set; } = new();
        public Dictionary<string, object>? Metadata { get; set; }
    }

    public class BundleItem
    {
        public string? Title { get; set; }
        public string? Description { get; set; }
        public DateTime? PublishedDate { get; set; }
        public string? ImageUrl { get; set; }
        public string? LocalImagePath { get; set; }
        public Dictionary<string, object>? Fields { get; set; }
    }
}
