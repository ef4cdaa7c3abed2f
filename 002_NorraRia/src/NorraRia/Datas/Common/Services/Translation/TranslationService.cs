/*
 * Routes translation calls to a provider chosen by name from configuration and shields callers
 * from its failures. The translate methods and IsAvailableAsync first check the Enabled flag and
 * return their input unchanged (or false) when it is off. Otherwise they delegate to the provider,
 * and on any exception they log it and return the original text, "en" or false instead of
 * rethrowing. The provider is resolved lazily, so an unknown name only surfaces at the first call,
 * inside those try blocks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Configuration;

namespace NorraRia.Datas.Common.Services.Translation;

public class TranslationService : ITranslationService
{
    private readonly IOptions<TranslationConfiguration> _translationConfig;
    private readonly ILogger<TranslationService> _logger;

    // Provider sélectionné dynamiquement
    private readonly Lazy<ITranslationProvider> _provider;

    public TranslationService(
        IOptions<TranslationConfiguration> translationConfig,
        ILogger<TranslationService> logger,
        ClaudeTranslationProvider claudeProvider)
    {
        _translationConfig = translationConfig;
        _logger = logger;
        
        // Sélection du provider à la première utilisation
        _provider = new Lazy<ITranslationProvider>(() =>
        {
            // Runs at most once; with the default Lazy mode a thrown exception is cached too, so
            // an unsupported name makes every later access to _provider.Value throw the same
            // NotSupportedException.
            string providerName = _translationConfig.Value.Provider;
            _logger.LogDebug("Translation provider: {Provider}", providerName);
            
            // Matching is exact and case-sensitive: only "Claude" selects a provider, while
            // "claude" or an empty name throws.
            return providerName switch
            {
                "Claude" => claudeProvider,
                _ => throw new NotSupportedException($"Provider {providerName} not supported")
            };
        });
    }

    public async Task<string> TranslateAsync(
        string text, 
        string targetLanguage,
        TranslationContext? context = null)
    {
        // Checked before the whitespace test, so with translation disabled even null text is
        // returned as is.
        if (!_translationConfig.Value.Enabled)
        {
            _logger.LogDebug("Translation disabled in configuration");
            return text;
        }

        // Null, empty or whitespace-only text skips the provider entirely.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // Guarantees the provider never receives a null context.
        context ??= new TranslationContext();

        try
        {
            // This may be the first access to the lazy provider, so an unsupported provider name
            // is caught below and the original text comes back.
            var translated = await _provider.Value.TranslateAsync(text, targetLanguage, context);
            return translated;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Translation failed, returning original text");
            return text; // Fallback gracieux
        }
    }

    /// <summary>
    /// Traduit titre et description de manière cohérente.
    /// </summary>
    /// <param name="title">Titre de la tâche</param>
    /// <param name="description">Description de la tâche</param>
    /// <param name="targetLanguage">Langue cible (fr, ko, de...)</param>
    /// <param name="context">Contexte additionnel optionnel</param>
    /// <returns>Tuple (titre traduit, description traduite)</returns>
    public async Task<(string TranslatedTitle, string TranslatedDescription)> TranslateTitleAndDescriptionAsync(
        string title,
        string description,
        string targetLanguage,
        TranslationContext? context = null)
    {
        if (!_translationConfig.Value.Enabled)
        {
            _logger.LogDebug("Translation disabled in configuration");
            return (title, description);
        }

        // Only skips when both are blank; a blank title with a real description still reaches the
        // provider.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description))
        {
            return (title, description);
        }

        context ??= new TranslationContext();

        try
        {
            // Utilise la méthode optimisée du provider Claude
            if (_provider.Value is ClaudeTranslationProvider claudeProvider)
            {
                // The Claude provider translates both fields in one call, which keeps wording
                // consistent between them.
                return await claudeProvider.TranslateTitleAndDescriptionAsync(
                    title, 
                    description, 
                    targetLanguage, 
                    context);
            }

            // Fallback: traduit les 2 séparément (moins cohérent)
            var translatedTitle = await _provider.Value.TranslateAsync(title, targetLanguage, context);
            // Awaited one after the other; if the description fails after the title succeeded, the
            // catch returns both originals.
            var translatedDescription = await _provider.Value.TranslateAsync(description, targetLanguage, context);
            return (translatedTitle, translatedDescription);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Title/Description translation failed, returning original texts");
            return (title, description); // Fallback gracieux
        }
    }

    /// <summary>
    /// Traduit un lot de textes
    /// </summary>
    public async Task<List<TranslatedItem>> TranslateBatchAsync(
        List<string> texts,
        string targetLanguage,
        string sourceLanguage = "en")
    {
        if (!_translationConfig.Value.Enabled)
        {
            _logger.LogDebug("Translation disabled in configuration");
            // Index is the item's position in the input, e.g. ["a","b"] gives (0,"a") and (1,"b"),
            // matching the shape of a provider result.
            return texts.Select((t, i) => new TranslatedItem { Index = i, Text = t }).ToList();
        }

        try
        {
            var results = await _provider.Value.TranslateBatchAsync(texts, targetLanguage, sourceLanguage);
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Batch translation failed, returning original texts");
            return texts.Select((t, i) => new TranslatedItem { Index = i, Text = t }).ToList();
        }
    }

    public async Task<string> DetectLanguageAsync(string text)
    {
        // Blank text returns "en" without calling the provider; Enabled is not consulted here, so
        // detection still runs when translation is disabled.
        if (string.IsNullOrWhiteSpace(text))
            return "en"; // Langue par défaut

        try
        {
            var language = await _provider.Value.DetectLanguageAsync(text);
            return language;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Language detection failed, defaulting to 'en'");
            return "en"; // Fallback
        }
    }

    public async Task<bool> IsAvailableAsync()
    {
        if (!_translationConfig.Value.Enabled)
            return false;

        try
        {
            return await _provider.Value.IsAvailableAsync();
        }
        catch
        {
            // Any failure, including an unsupported provider name, reports the service as
            // unavailable.
            return false;
        }
    }
}
