using System;
using System.Collections.Generic;

namespace NorraRia.Datas.Common.Security.Pipeline.Models
{
    /// <summary>
    /// Résultat de validation de sécurité
    /// </summary>
    public class SecurityValidationResult
    {
        /// <summary>
        /// Indique si le contenu/URL est valide
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Indique si le contenu/URL est bloqué pour des raisons de sécurité
        /// </summary>
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Raison du blocage (si IsBlocked = true)
        /// </summary>
        public string? BlockedReason { get; set; }

        /// <summary>
        /// Liste des avertissements
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Liste des erreurs critiques
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Type de validation effectuée
        /// </summary>
        public string? ValidationType { get; set; }

        /// <summary>
        /// Détails techniques supplémentaires
        /// </summary>
        public Dictionary<string, object> Details { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Timestamp de la validation
        /// </summary>
        public DateTime ValidationTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Score de risque du contenu (0-10, 10 = très risqué)
        /// </summary>
        public int RiskScore { get; set; } = 0;

        /// <summary>
        /// Ajoute une erreur et marque le résultat comme invalide
        /// </summary>
        public void AddError(string error)
        {
            // Adding an error clears IsValid but leaves IsBlocked unchanged, so an invalid result
            // is not necessarily blocked.
            Errors.Add(error);
            IsValid = false;
        }

        /// <summary>
        /// Ajoute un avertissement
        /// </summary>
        public void AddWarning(string warning)
        {
            Warnings.Add(warning);
        }

        /// <summary>
        /// Marque comme bloqué avec une raison
        /// </summary>
        public void Block(string reason)
        {
            // Blocking always clears IsValid as well, so a blocked result is never valid, but no
            // error is added to Errors.
            IsBlocked = true;
            BlockedReason = reason;
            IsValid = false;
        }
    }
}
