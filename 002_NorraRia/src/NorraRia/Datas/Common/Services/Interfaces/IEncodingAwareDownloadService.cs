namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Téléchargement tenant compte de l'encodage
    /// </summary>
    public interface IEncodingAwareDownloadService
    {
    }
}
