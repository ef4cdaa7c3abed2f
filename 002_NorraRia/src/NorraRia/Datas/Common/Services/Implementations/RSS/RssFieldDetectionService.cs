using NorraRia.Datas.Common.Services.Interfaces.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Détection des champs (enregistrée, appelée par aucun job)
    /// </summary>
    public class RssFieldDetectionService : IRssFieldDetectionService
    {
    }
}
