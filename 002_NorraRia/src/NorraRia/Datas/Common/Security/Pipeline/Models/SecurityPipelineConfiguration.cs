using System.Collections.Generic;

namespace NorraRia.Datas.Common.Security.Pipeline.Models
{
    /// <summary>
    /// Configuration du pipeline sécurisé
    /// </summary>
    public class SecurityPipelineConfiguration
    {
        /// <summary>
        /// Active la validation d'URL
        /// </summary>
        public bool EnableUrlValidation { get; set; } = true;

        /// <summary>
        /// Active la protection XXE
        /// </summary>
        public bool EnableXxeProtection { get; set; } = true;

        /// <summary>
        /// Active la sanitisation HTML
        /// </summary>
        public bool EnableHtmlSanitization { get; set; } = true;

        /// <summary>
        /// Limite de téléchargement en bytes (10MB par défaut)
        /// </summary>
        public long MaxDownloadSizeBytes { get; set; } = 10_485_760;

        /// <summary>
        /// Timeout des requêtes en secondes
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 15;

        /// <summary>
        /// Limite de requêtes par minute par domaine
        /// </summary>
        public int RateLimitPerMinute { get; set; } = 10;

        /// <summary>
        /// Domaines explicitement bloqués
        /// </summary>
        public List<string> BlockedDomains { get; set; } = new List<string>();

        /// <summary>
        /// Ports autorisés (vide = tous autorisés sauf ceux bloqués)
        /// </summary>
        public List<int> AllowedPorts { get; set; } = new List<int> { 80, 443, 8080, 8443 };

        /// <summary>
        /// Configuration de sécurité XML
        /// </summary>
        public XmlSecuritySettings Xml { get; set; } = new XmlSecuritySettings();

        /// <summary>
        /// Configuration de sécurité HTML
        /// </summary>
        public HtmlSecuritySettings Html { get; set; } = new HtmlSecuritySettings();

        /// <summary>
        /// Configuration HTTP sécurisé
        /// </summary>
        public HttpSecuritySettings Http { get; set; } = new HttpSecuritySettings();

        /// <summary>
        /// Configuration du logging de sécurité
        /// </summary>
        public LoggingSettings Logging { get; set; } = new LoggingSettings();
    }

    /// <summary>
    /// Paramètres de sécurité XML
    /// </summary>
    public class XmlSecuritySettings
    {
        /// <summary>
        /// Interdit les DTD (recommandé: true)
        /// </summary>
        public bool ProhibitDtd { get; set; } = true;

        /// <summary>
        /// Taille maximale du document XML (10MB par défaut)
        /// </summary>
        public long MaxDocumentSize { get; set; } = 10_000_000;

        /// <summary>
        /// Profondeur maximale d'imbrication
        /// </summary>
        public int MaxNestingDepth { get; set; } = 100;

        /// <summary>
        /// Caractères maximum dans les entités
        /// </summary>
        public long MaxCharactersFromEntities { get; set; } = 0;
    }

    /// <summary>
    /// Paramètres de sécurité HTML
    /// </summary>
    public class HtmlSecuritySettings
    {
        /// <summary>
        /// Balises HTML autorisées (whitelist)
        /// </summary>
        public List<string> AllowedTags { get; set; } = new List<string> 
        { 
            "b", "i", "u", "br", "p", "strong", "em", "span", "div" 
        };

        /// <summary>
        /// Attributs HTML autorisés
        /// </summary>
        public List<string> AllowedAttributes { get; set; } = new List<string> 
        { 
            "class" 
        };

        /// <summary>
        /// Supprime le JavaScript
        /// </summary>
        public bool StripJavaScript { get; set; } = true;

        /// <summary>
        /// Supprime les commentaires HTML
        /// </summary>
        public bool StripComments { get; set; } = true;

        /// <summary>
        /// Supprime les styles inline
        /// </summary>
        public bool StripStyles { get; set; } = true;
    }

    /// <summary>
    /// Paramètres de sécurité HTTP
    /// </summary>
    public class HttpSecuritySettings
    {
        /// <summary>
        /// User-Agent personnalisé
        /// </summary>
        public string UserAgent { get; set; } = "TVTools Secure Pipeline 1.0";

        /// <summary>
        /// Désactive les cookies
        /// </summary>
        public bool EnableCookies { get; set; } = false;

        /// <summary>
        /// Désactive les redirections automatiques (pour contrôle)
        /// </summary>
        public bool EnableAutoRedirect { get; set; } = false;

        /// <summary>
        /// Limite de redirections manuelles
        /// </summary>
        public int MaxRedirections { get; set; } = 3;
    }

    /// <summary>
    /// Paramètres de logging de sécurité
    /// </summary>
    public class LoggingSettings
    {
        /// <summary>
        /// Active le logging des événements de sécurité
        /// </summary>
        public bool LogSecurityEvents { get; set; } = true;

        /// <summary>
        /// Log les tentatives bloquées
        /// </summary>
        public bool LogBlockedRequests { get; set; } = true;

        /// <summary>
        /// Niveau de log d'audit (Attention: contient des détails sensibles)
        /// </summary>
        public string AuditLevel { get; set; } = "Warning";
    }
}
