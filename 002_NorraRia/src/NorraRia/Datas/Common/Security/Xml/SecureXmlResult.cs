using System.Collections.Generic;
using System.Xml.Linq;

namespace NorraRia.Datas.Common.Security.Xml
{
    /// <summary>
    /// Résultat du parsing XML sécurisé
    /// </summary>
    public class SecureXmlResult : Pipeline.Models.SecureDataResult
    {
        /// <summary>
        /// Document XML parsé de manière sécurisée
        /// </summary>
        public XDocument Document { get; set; }

        /// <summary>
        /// Résultat de validation XML
        /// </summary>
        public Pipeline.Models.SecurityValidationResult XmlValidation { get; set; }

        /// <summary>
        /// Éléments XML suspects détectés
        /// </summary>
        public List<string> SuspiciousElements { get; set; } = new List<string>();
    }
}
