/*
 * Declares the translation contracts: a provider that talks to one backend, the service that
 * callers use, and a per-record-set cache, plus the context and item types passed between them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorraRia.Datas.Common.Services.Translation
{
    public interface ITranslationProvider
    {
        Task<string> TranslateAsync(string text, string targetLanguage, TranslationContext context);
        Task<List<TranslatedItem>> TranslateBatchAsync(List<string> texts, string targetLanguage, string sourceLanguage);
        Task<bool> IsAvailableAsync();
        Task<string> DetectLanguageAsync(string text);
    }
    
    public class TranslationContext
    {
        /// <summary>
        /// When a provider builds its own default context, true selects the signage prompt.
        /// </summary>
        public bool IsDigitalSignage { get; set; } = true;
        /// <summary>
        /// Null lets each prompt use its own 150-character default; the value is only written into
        /// the prompt text.
        /// </summary>
        public int? MaxLength { get; set; }
        public string? ContentType { get; set; }
        /// <summary>
        /// The usage tracker records this, so the default gives "en" unless it is set to null.
        /// </summary>
        public string SourceLanguage { get; set; } = "en";
    }
    
    public class TranslatedItem
    {
        /// <summary>
        /// Zero-based position of the text in the list passed to TranslateBatchAsync, rebuilt from
        /// the model's numbering.
        /// </summary>
        public int Index { get; set; }
        public string? Text { get; set; }
    }
}

namespace NorraRia.Datas.Common.Services.Translation
{
    /// <summary>
    /// Translation through the configured provider; on failure or when disabled the input comes back.
    /// </summary>
    public interface ITranslationService
    {
        Task<string> TranslateAsync(string text, string targetLanguage, TranslationContext? context = null);
        Task<(string TranslatedTitle, string TranslatedDescription)> TranslateTitleAndDescriptionAsync(
            string title, string description, string targetLanguage, TranslationContext? context = null);
        /// <summary>
        /// sourceLanguage defaults to "en" here, while the provider's method has no default.
        /// </summary>
        Task<List<TranslatedItem>> TranslateBatchAsync(List<string> texts, string targetLanguage, string sourceLanguage = "en");
        Task<string> DetectLanguageAsync(string text);
        Task<bool> IsAvailableAsync();
    }

    /// <summary>
    /// Per record set and target language store of translations already made.
    /// </summary>
    public interface ITranslationCacheService
    {
        /// <summary>
        /// Null means a miss, whatever its cause.
        /// </summary>
        Task<string?> GetCachedTranslationAsync(int recordSetId, string text, string targetLang);
        Task SaveTranslationAsync(int recordSetId, string sourceText, string translatedText, string sourceLang, string targetLang);
        Task<bool> CacheExistsAsync(int recordSetId, string targetLang);
        Task<List<string>> GetActivatedLanguagesAsync(int recordSetId);
        Task RemoveLanguageCacheAsync(int recordSetId, string targetLang);
        Task<int> GetCacheCountAsync(int recordSetId, string targetLang);
    }
}
