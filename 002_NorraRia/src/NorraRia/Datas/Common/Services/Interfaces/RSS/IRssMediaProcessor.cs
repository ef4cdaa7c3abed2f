namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Téléchargement des médias d'un flux et réécriture de leurs URL en chemins locaux
    /// </summary>
    public interface IRssMediaProcessor
    {
        Task<string> ProcessMediaAndUpdateXmlAsync(string xml, int recordSetId, RssMediaProcessingOptions options);
    }
}
