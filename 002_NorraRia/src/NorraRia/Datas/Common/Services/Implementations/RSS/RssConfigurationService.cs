using NorraRia.Datas.Common.Services.Interfaces.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Configuration des flux (enregistrée, appelée par aucun job)
    /// </summary>
    public class RssConfigurationService : IRssConfigurationService
    {
    }
}
