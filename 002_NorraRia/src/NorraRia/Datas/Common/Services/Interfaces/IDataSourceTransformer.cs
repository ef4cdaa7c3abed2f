namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Conversion d'une source (JSON, XML) en flux RSS
    /// </summary>
    public interface IDataSourceTransformer
    {
        Task<string> TransformToRssAsync(string sourceData, string sourceType, Dictionary<string, string> mapping, string? xmlNode = null);
    }
}
