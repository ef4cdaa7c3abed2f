using System.Threading.Tasks;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Validation
{
    /// <summary>
    /// Validation des URL externes (schéma, domaines bloqués, adresses privées)
    /// </summary>
    public interface IUrlValidator
    {
        Task<SecurityValidationResult> ValidateAsync(string url);
    }
}
