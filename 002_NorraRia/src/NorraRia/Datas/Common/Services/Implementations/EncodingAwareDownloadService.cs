using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Téléchargement tenant compte de l'encodage (enregistré, appelé par aucun job)
    /// </summary>
    public class EncodingAwareDownloadService : IEncodingAwareDownloadService
    {
    }
}
