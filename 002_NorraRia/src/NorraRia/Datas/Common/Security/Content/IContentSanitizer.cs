using System.Threading.Tasks;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Content
{
    /// <summary>
    /// Nettoyage du contenu HTML et texte venu de l'extérieur
    /// </summary>
    public interface IContentSanitizer
    {
        Task<string> SanitizeHtmlAsync(string htmlContent);

        string SanitizeText(string textContent);

        Task<SecurityValidationResult> ValidateHtmlAsync(string htmlContent);
    }
}
