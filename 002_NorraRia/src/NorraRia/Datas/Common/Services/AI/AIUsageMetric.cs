using System;

namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Métriques d'utilisation et coûts des providers AI
    /// </summary>
    public class AIUsageMetric
    {
        /// <summary>
        /// Usage record for a single AI provider call. TotalTokens and TotalCostCents are stored
        /// values that this class never computes from their parts, so the caller has to keep them
        /// consistent with the input and output figures. The "Cents" suffix and the "USD" summaries
        /// disagree, so check the writer before you change either one. CreatedDate and CreatedMonth
        /// duplicate CreatedAt to make grouping easier, and they must be filled from the same
        /// instant.
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// Nom du provider AI (OpenAI, Claude, GoogleAI, Perplexity, MistralAI)
        /// </summary>
        public string Provider { get; set; }
        
        /// <summary>
        /// Application utilisant l'AI (CS, TVA, etc.)
        /// </summary>
        public string Application { get; set; }
        
        /// <summary>
        /// Modèle AI utilisé (gpt-3.5-turbo, claude-3-haiku, gemini-1.5-flash, etc.)
        /// </summary>
        public string Model { get; set; }
        
        /// <summary>
        /// ID du RecordSet/Article concerné
        /// </summary>
        public int? RecordSetId { get; set; }
        
        /// <summary>
        /// ID de l'utilisateur qui a lancé l'opération
        /// </summary>
        public int? UserId { get; set; }
        
        /// <summary>
        /// ID unique de la requête AI
        /// </summary>
        public Guid RequestId { get; set; }
        
        /// <summary>
        /// Nombre de tokens d'entrée (prompt)
        /// </summary>
        public int InputTokens { get; set; }
        
        /// <summary>
        /// Nombre de tokens de sortie (réponse)
        /// </summary>
        public int OutputTokens { get; set; }
        
        /// <summary>
        /// Nombre total de tokens (input + output)
        /// </summary>
        public int TotalTokens { get; set; }
        
        /// <summary>
        /// Coût des tokens d'entrée en USD
        /// </summary>
        public decimal InputCostCents { get; set; }
        
        /// <summary>
        /// Coût des tokens de sortie en USD
        /// </summary>
        public decimal OutputCostCents { get; set; }
        
        /// <summary>
        /// Coût total en USD
        /// </summary>
        public decimal TotalCostCents { get; set; }
        
        /// <summary>
        /// Temps de réponse en millisecondes
        /// </summary>
        public int ResponseTimeMs { get; set; }
        
        /// <summary>
        /// Indique si la requête a réussi
        /// </summary>
        public bool IsSuccess { get; set; }
        
        /// <summary>
        /// Message d'erreur en cas d'échec
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Type de requête (title, description, tags, language_detection, etc.)
        /// </summary>
        public string RequestType { get; set; }
        
        /// <summary>
        /// Langue source (si applicable)
        /// </summary>
        public string SourceLanguage { get; set; }
        
        /// <summary>
        /// Langue cible (si applicable)
        /// </summary>
        public string TargetLanguage { get; set; }
        
        /// <summary>
        /// Longueur du contenu traité
        /// </summary>
        public int? ContentLength { get; set; }
        
        /// <summary>
        /// Date et heure de création
        /// </summary>
        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// Date du jour (pour agrégation quotidienne)
        /// </summary>
        public DateTime CreatedDate { get; set; }
        
        /// <summary>
        /// Mois et année (pour agrégation mensuelle)
        /// </summary>
        public int CreatedMonth { get; set; }
    }
}
