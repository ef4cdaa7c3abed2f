using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using NorraRia.Datas.Common.Security.Xml;

namespace NorraRia.Datas.Common.Security
{
    /// <summary>
    /// Service XML sécurisé avec IOC/DI (remplace le singleton XmlSecurityHelper)
    /// </summary>
    public class XmlSecurityHelperService : IXmlSecurityHelper
    {
        /// <summary>
        /// The DI counterpart of XmlSecurityHelper. It throws the same messages but does not add an
        /// outer wrapping exception. Exceptions from the parser itself pass through unwrapped.
        /// </summary>
        private readonly ISecureXmlParser _parser;

        public XmlSecurityHelperService(ISecureXmlParser parser)
        {
            // A null parser is rejected here so that the methods below never have to check for it.
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        }

        /// <summary>
        /// Parse XML de manière sécurisée
        /// </summary>
        public XDocument ParseSecurely(string xmlContent)
        {
            var result = _parser.Parse(xmlContent);
            
            if (!result.Success)
            {
                throw new InvalidOperationException($"Parsing XML sécurisé échoué: {string.Join(", ", result.Errors)}");
            }

            return result.Document;
        }

        /// <summary>
        /// Parse XML de manière sécurisée - version asynchrone
        /// </summary>
        public async Task<XDocument> ParseSecurelyAsync(string xmlContent)
        {
            var result = await _parser.ParseAsync(xmlContent);
            
            if (!result.Success)
            {
                throw new InvalidOperationException($"Parsing XML sécurisé échoué: {string.Join(", ", result.Errors)}");
            }

            return result.Document;
        }

        /// <summary>
        /// Parse XML de manière sécurisée - retourne null en cas d'erreur
        /// </summary>
        public XDocument TryParseSecurely(string xmlContent)
        {
            try
            {
                // Returns null for every failure, so a null result tells you nothing about why
                // parsing failed.
                return ParseSecurely(xmlContent);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Détecte du contenu potentiellement malveillant dans XML
        /// </summary>
        public bool ContainsSuspiciousContent(string xmlContent)
        {
            return _parser.ContainsSuspiciousContent(xmlContent);
        }
    }
}
