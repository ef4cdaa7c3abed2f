namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Configuration for AI translation service
    /// </summary>
    public class TranslationConfiguration
    {
        /// <summary>
        /// Enable/disable translation feature
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Default AI provider (Claude or OpenAI)
        /// </summary>
        public string Provider { get; set; } = "Claude";

        /// <summary>
        /// Model tier
        /// </summary>
        public string ModelTier { get; set; } = "Fast";

        /// <summary>
        /// Enable caching of translations
        /// </summary>
        public bool CacheEnabled { get; set; } = true;

        /// <summary>
        /// Cache duration in days
        /// </summary>
        public int CacheDurationDays { get; set; } = 30;

        /// <summary>
        /// Maximum concurrent translation requests
        /// </summary>
        public int MaxConcurrentRequests { get; set; } = 5;

        /// <summary>
        /// Default source language
        /// </summary>
        public string DefaultSourceLanguage { get; set; } = "en";

        /// <summary>
        /// Default target language
        /// </summary>
        public string DefaultTargetLanguage { get; set; } = "fr";
    }
}
