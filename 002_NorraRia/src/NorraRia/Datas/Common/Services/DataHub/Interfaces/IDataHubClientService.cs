using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Common.Services.DataHub.Interfaces
{
    /// <summary>
    /// Client side of DataHub: gets a RecordSet from the central server (DataHub:CentralServerUrl)
    /// into the local cache.
    /// </summary>
    public interface IDataHubClientService
    {
        Task<DataHubResult<DataHubBundle>> PullRecordSetAsync(int recordSetId);
        /// <summary>Has the central server build the RecordSet of sourceUrl, then unpacks its cache bundle under localRecordSetId.</summary>
        Task<DataHubResult<DataHubBundle>> CreateRecordSetOnCentralAsync(string sourceUrl, int localRecordSetId);
    }
}
