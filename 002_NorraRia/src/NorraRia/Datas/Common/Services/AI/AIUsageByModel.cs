namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Résumé d'utilisation par provider et modèle AI
    /// </summary>
    public class AIUsageByModel
    {
        /// <summary>
        /// Nom du provider AI
        /// </summary>
        public string Provider { get; set; }
        
        /// <summary>
        /// Modèle AI utilisé
        /// </summary>
        public string Model { get; set; }
        
        /// <summary>
        /// Application concernée (optionnel)
        /// </summary>
        public string Application { get; set; }
        
        /// <summary>
        /// Nombre de requêtes
        /// </summary>
        public int Calls { get; set; }
        
        /// <summary>
        /// Total des tokens d'entrée
        /// </summary>
        public int InputTokens { get; set; }
        
        /// <summary>
        /// Total des tokens de sortie
        /// </summary>
        public int OutputTokens { get; set; }
        
        /// <summary>
        /// Coût total en USD
        /// </summary>
        public decimal Cost { get; set; }
        
        /// <summary>
        /// Temps de réponse moyen en millisecondes
        /// </summary>
        public int AvgResponseTime { get; set; }
        
        /// <summary>
        /// Taux de succès (pourcentage)
        /// </summary>
        public decimal SuccessRate { get; set; }
    }
}
