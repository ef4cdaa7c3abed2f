namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// A client server's request for the shared RecordSet of a source URL.
    /// </summary>
    public class RegisterSourceRequest
    {
        public string SourceUrl { get; set; } = string.Empty;
        /// <summary>RSS when null; URLs that need RSS.app become RSSAPP.</summary>
        public string? SourceType { get; set; }
        public int ClientRecordSetId { get; set; }
        /// <summary>Keys read: "title", and "ForceRefresh" (bool true).</summary>
        public Dictionary<string, object>? Metadata { get; set; }
    }

    public class RegisterSourceResponse
    {
        public int MappingId { get; set; }
        public int ServerRecordSetId { get; set; }
        public bool IsNewMapping { get; set; }
        public string SourceHash { get; set; } = string.Empty;
        public string BundleUrl { get; set; } = string.Empty;
        public long BundleSize { get; set; }
        public DateTime LastModified { get; set; }
        public string BundleHash { get; set; } = string.Empty;
    }
}
