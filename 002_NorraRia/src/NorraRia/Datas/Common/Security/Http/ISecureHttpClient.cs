using System.Threading;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Http
{
    /// <summary>
    /// Client HTTP sécurisé (validation d'URL, limites de taille et de débit)
    /// </summary>
    public interface ISecureHttpClient
    {
        Task<SecureDataResult> GetAsync(string url, SecureProcessingOptions options = null, CancellationToken cancellationToken = default);
    }
}
