using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces.RecordSet
{
    /// <summary>
    /// Conversion des éléments d'un flux au format XML TVTools
    /// </summary>
    public interface ITVToolsDataTransformer
    {
        string TransformToXml(List<RssItem> items);
    }
}
