using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces.RecordSet
{
    /// <summary>
    /// Orchestration du traitement des sources XML
    /// </summary>
    public interface IXmlOrchestrator
    {
        Task<XmlProcessingResult> ProcessXmlAsync(string xmlUrl, int recordSetId, XmlProcessingOptions? options = null);
    }
}
