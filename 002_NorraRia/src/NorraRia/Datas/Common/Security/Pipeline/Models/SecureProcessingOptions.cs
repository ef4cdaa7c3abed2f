using System.Collections.Generic;

namespace NorraRia.Datas.Common.Security.Pipeline.Models
{
    /// <summary>
    /// Options de traitement sécurisé
    /// </summary>
    public class SecureProcessingOptions
    {
        /// <summary>
        /// Mode strict de sécurité (bloque tout contenu suspect)
        /// </summary>
        public bool StrictMode { get; set; } = false;

        /// <summary>
        /// Autorise la validation d'URL
        /// </summary>
        public bool EnableUrlValidation { get; set; } = true;

        /// <summary>
        /// Autorise la protection XXE
        /// </summary>
        public bool EnableXxeProtection { get; set; } = true;

        /// <summary>
        /// Autorise la sanitisation HTML
        /// </summary>
        public bool EnableHtmlSanitization { get; set; } = true;

        /// <summary>
        /// Timeout en secondes pour les requêtes HTTP
        /// </summary>
        public int TimeoutSeconds { get; set; } = 15;

        /// <summary>
        /// Taille maximale du contenu en bytes
        /// </summary>
        public long MaxSizeBytes { get; set; } = 10_485_760; // 10 MB

        /// <summary>
        /// Limite de requêtes par minute par domaine
        /// </summary>
        public int RateLimitPerMinute { get; set; } = 10;

        /// <summary>
        /// Active la mise en cache du contenu validé
        /// </summary>
        public bool EnableCaching { get; set; } = true;

        /// <summary>
        /// Domaines supplémentaires à bloquer
        /// </summary>
        public List<string> AdditionalBlockedDomains { get; set; } = new List<string>();

        /// <summary>
        /// Headers HTTP personnalisés
        /// </summary>
        public Dictionary<string, string> CustomHeaders { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// User-Agent personnalisé
        /// </summary>
        public string UserAgent { get; set; } = "TVTools Secure Pipeline 1.0";
    }
}
