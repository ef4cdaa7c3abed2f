using NorraRia.Datas.Common.Services.Interfaces.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Validation des flux (enregistrée, appelée par aucun job)
    /// </summary>
    public class RssValidationService : IRssValidationService
    {
    }
}
