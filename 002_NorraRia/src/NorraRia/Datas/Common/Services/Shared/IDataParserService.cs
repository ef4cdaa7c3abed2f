using TVTools.Plugins.Interfaces.Models;

namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Lecture des données d'un RecordSet en éléments d'aperçu
    /// </summary>
    public interface IDataParserService
    {
        Task<List<PreviewItem>> ParseJsonAsync(string jsonContent, string cacheDir);

        Task<List<PreviewItem>> ParseXmlAsync(string xmlContent, string cacheDir);
    }
}
