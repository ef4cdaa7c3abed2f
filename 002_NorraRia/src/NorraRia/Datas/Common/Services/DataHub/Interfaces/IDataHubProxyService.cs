using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Common.Services.DataHub.Interfaces
{
    /// <summary>
    /// Hub side of DataHub: gives a client server the shared RecordSet of a source URL.
    /// </summary>
    public interface IDataHubProxyService
    {
        Task<DataHubResult<RegisterSourceResponse>> RegisterOrGetMappingAsync(string clientServerId, RegisterSourceRequest request);
    }

    /// <summary>
    /// A RecordSet of the hub as read from its cache folder (recordset.json, metadata.json).
    /// </summary>
    public class RecordSetDetails
    {
        public int RecordSetId { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string? Title { get; set; }
        public int ItemCount { get; set; }
        public Dictionary<string, object>? Metadata { get; set; }
        public DateTime LastModified { get; set; }
        public long TotalSize { get; set; }
    }
}
