using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NorraRia.Datas.Common.Security.Xml;

namespace NorraRia.Datas.Common.Security
{
    /// <summary>
    /// Utilitaires techniques pour le parsing XML sécurisé
    /// 
    /// Cette classe fournit une interface simple pour le parsing XML sécurisé
    /// sans exposer directement les services techniques.
    /// 
    /// Dépend de: SecureXmlParser, ILogger
    /// </summary>
    public static class XmlSecurityHelper
    {
        // Créer un verrou pour assurer la sécurité des threads
        private static readonly object _lock = new object();
        
        // Instance statique du parser pour thread-safety
        private static ISecureXmlParser _parser;
        
        /// <summary>
        /// Parse sécurisé du XML avec gestion d'erreurs intégrée (backward compatibility)
        /// </summary>
        public static XDocument ParseSecurely(string xmlContent)
        {
            // Static entry point for code that is not wired to DI. Every failure, including an
            // unsuccessful result, is wrapped again. An error raised inside the try therefore
            // reaches the caller as an InvalidOperationException whose inner exception is also an
            // InvalidOperationException.
            try
            {
                var parser = GetOrCreateParser();
                var result = parser.Parse(xmlContent);
                
                if (!result.Success)
                    throw new InvalidOperationException($"Parsing XML sécurisé échoué: {string.Join(", ", result.Errors)}");
                
                return result.Document;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur parsing XML sécurisé: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Parse sécurisé du XML de manière asynchrone
        /// </summary>
        public static async Task<XDocument> ParseSecurelyAsync(string xmlContent)
        {
            try
            {
                var parser = GetOrCreateParser();
                var result = await parser.ParseAsync(xmlContent);
                
                if (!result.Success)
                    throw new InvalidOperationException($"Parsing XML sécurisé échoué: {string.Join(", ", result.Errors)}");
                
                return result.Document;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur parsing XML sécurisé: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Parse sécurisé non-bloquant qui retourne null en cas d'erreur
        /// </summary>
        public static XDocument TryParseSecurely(string xmlContent)
        {
            // Swallows every exception, so the caller cannot tell empty input, suspicious content
            // and malformed XML apart: all of them return null.
            try
            {
                return ParseSecurely(xmlContent);
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Vérifier si XML contient du contenu suspect (backward compatibility)
        /// </summary>
        public static bool ContainsSuspiciousContent(string xmlContent)
        {
            var parser = GetOrCreateParser();
            return parser.ContainsSuspiciousContent(xmlContent);
        }

        /// <summary>
        /// Configurer le parser global (utile pour les tests)
        /// </summary>
        public static void Configure(ISecureXmlParser parser)
        {
            // Replaces the shared parser for every later caller in the process. Passing null makes
            // the next call lazily create the default parser again.
            lock (_lock)
            {
                _parser = parser;
            }
        }
        
        /// <summary>
        /// Obtenir ou créer le parser avec lazy initialization (backward compatibility)
        /// </summary>
        private static ISecureXmlParser GetOrCreateParser()
        {
            // Double-checked lazy init. The first read is done without the lock so the common case
            // is cheap. The second check inside the lock stops two threads from each creating a
            // parser.
            if (_parser != null)
                return _parser;
            
            lock (_lock)
            {
                if (_parser == null)
                {
                    // Créer des dépendances par défaut pour backward compatibility
                    var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
                    var logger = loggerFactory.CreateLogger<SecureXmlParser>();
                    _parser = new SecureXmlParser(logger);
                }
                
                return _parser;
            }
        }
    }
}
