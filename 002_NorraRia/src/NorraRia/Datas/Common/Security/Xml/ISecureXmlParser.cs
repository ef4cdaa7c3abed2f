using System.Threading.Tasks;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Xml
{
    /// <summary>
    /// Analyseur XML sécurisé (sans DTD ni entités externes)
    /// </summary>
    public interface ISecureXmlParser
    {
        Task<SecureXmlResult> ParseAsync(string xmlContent);

        SecureXmlResult Parse(string xmlContent);

        Task<SecurityValidationResult> ValidateXmlStructureAsync(string xmlContent);

        bool ContainsSuspiciousContent(string xmlContent);
    }
}
