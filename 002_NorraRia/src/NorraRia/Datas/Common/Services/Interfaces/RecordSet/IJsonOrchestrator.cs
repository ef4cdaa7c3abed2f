using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces.RecordSet
{
    /// <summary>
    /// Orchestration du traitement des sources JSON
    /// </summary>
    public interface IJsonOrchestrator
    {
        Task<JsonProcessingResult> ProcessJsonAsync(string jsonUrl, int recordSetId, JsonProcessingOptions options = null);
    }
}
