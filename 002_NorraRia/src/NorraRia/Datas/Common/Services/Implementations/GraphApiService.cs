using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Accès à Microsoft Graph (enregistré, appelé par aucun job)
    /// </summary>
    public class GraphApiService : IGraphApiService
    {
    }
}
