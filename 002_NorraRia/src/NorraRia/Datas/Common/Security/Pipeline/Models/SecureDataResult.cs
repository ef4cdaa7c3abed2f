using System;
using System.Collections.Generic;

namespace NorraRia.Datas.Common.Security.Pipeline.Models
{
    /// <summary>
    /// Résultat du traitement sécurisé de données externes
    /// </summary>
    public class SecureDataResult
    {
        /// <summary>
        /// Indique si le traitement a réussi
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Contenu téléchargé et validé
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// Encodage détecté du contenu
        /// </summary>
        public string? DetectedEncoding { get; set; }

        /// <summary>
        /// Type de contenu détecté (MIME type)
        /// </summary>
        public string? ContentType { get; set; }

        /// <summary>
        /// Taille du contenu en bytes
        /// </summary>
        public long ContentLength { get; set; }

        /// <summary>
        /// Résultat de validation sécurité
        /// </summary>
        public SecurityValidationResult? SecurityValidation { get; set; }

        /// <summary>
        /// Indique si le contenu vient du cache
        /// </summary>
        public bool FromCache { get; set; }

        /// <summary>
        /// URL finale après redirections
        /// </summary>
        public string? FinalUrl { get; set; }

        /// <summary>
        /// Liste des erreurs rencontrées
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Liste des avertissements
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Métadonnées additionnelles
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Timestamp du traitement
        /// </summary>
        public DateTime ProcessedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Durée de traitement en millisecondes
        /// </summary>
        public long ProcessingTimeMs { get; set; }

        /// <summary>
        /// Ajoute une erreur et marque le résultat comme échec
        /// </summary>
        public void AddError(string error)
        {
            // Adding any error forces Success to false, so Success set earlier cannot survive a
            // later AddError.
            Errors.Add(error);
            Success = false;
        }

        /// <summary>
        /// Ajoute un avertissement
        /// </summary>
        public void AddWarning(string warning)
        {
            // Warnings never change Success; a result can succeed with any number of warnings.
            Warnings.Add(warning);
        }
    }
}
