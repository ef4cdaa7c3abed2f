/*
 * Sends translation prompts to the Claude messages API over an injected HttpClient, which the
 * constructor points at the configured base URL and gives key, version and timeout settings.
 * TranslateAsync and the batch path build a text prompt and wait on a semaphore that both share,
 * which caps concurrent calls at MaxConcurrentRequests. They then hand the prompt to
 * CallClaudeApiAsync, which posts it, returns the first text block trimmed, and reports start,
 * token counts and outcome to the optional usage tracker. Batch replies come back as numbered
 * lines, and title/description replies as TITLE:/DESCRIPTION: lines, and each is parsed back into
 * fields. Single-text failures fall back to the input text, while batch and title/description
 * failures propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Configuration;
using NorraRia.Datas.Common.Services.AI;

namespace NorraRia.Datas.Common.Services.Translation
{
    public class ClaudeTranslationProvider : ITranslationProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IOptions<AIProvidersConfiguration> _providersConfig;
        private readonly IOptions<TranslationConfiguration> _translationConfig;
        private readonly ILogger<ClaudeTranslationProvider> _logger;
        private readonly IAIUsageTrackingService? _aiTracking;
        /// <summary>
        /// Taken only by TranslateAsync and TranslateBatchInternalAsync; DetectLanguageAsync and
        /// TranslateTitleAndDescriptionAsync call the API without waiting on it.
        /// </summary>
        private readonly SemaphoreSlim _rateLimiter;
        
        public ClaudeTranslationProvider(
            HttpClient httpClient,
            IOptions<AIProvidersConfiguration> providersConfig,
            IOptions<TranslationConfiguration> translationConfig,
            ILogger<ClaudeTranslationProvider> logger,
            IAIUsageTrackingService? aiTracking = null)
        {
            _httpClient = httpClient;
            _providersConfig = providersConfig;
            _translationConfig = translationConfig;
            _logger = logger;
            _aiTracking = aiTracking;
            
            var maxConcurrent = _translationConfig.Value.MaxConcurrentRequests;
            // Initial and maximum counts are equal, so up to MaxConcurrentRequests callers pass at
            // once; SemaphoreSlim throws on a maximum below 1, so the setting must be at least 1
            // or construction fails.
            _rateLimiter = new SemaphoreSlim(maxConcurrent, maxConcurrent);
            
            // Mutates the injected client itself, and HttpClient throws if BaseAddress, headers or
            // Timeout change after it has sent a request, so the client handed in must not have
            // been used yet.
            ConfigureHttpClient();
        }

        private void ConfigureHttpClient()
        {
            var claudeConfig = _providersConfig.Value.Claude;
            string baseUrl = claudeConfig.BaseUrl;
            // The trailing slash matters: Uri resolution of the relative "messages" replaces the
            // last segment of a base without one, so a base ending in /v1 would post to
            // .../messages instead of .../v1/messages.
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }
            
            _httpClient.BaseAddress = new Uri(baseUrl);
            
            // Configuration standard
            _httpClient.DefaultRequestHeaders.Clear();
            // Headers the client already carried are cleared above, so these three are the only
            // defaults and the key travels on every request.
            _httpClient.DefaultRequestHeaders.Add("x-api-key", claudeConfig.ApiKey);
            _httpClient.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "TVTools/1.0 (compatible; .NET/8.0)");
            // Also bounds each post in CallClaudeApiAsync; when it expires HttpClient throws
            // TaskCanceledException, which is tracked there as an error.
            _httpClient.Timeout = TimeSpan.FromSeconds(claudeConfig.TimeoutSeconds);
            
            // Only whether the key is set is logged, not its value.
            _logger?.LogInformation(
                "[ClaudeTranslation] HttpClient configured - BaseUrl: {BaseUrl}, Timeout: {Timeout}s, ApiKey: {ApiKey}",
                claudeConfig.BaseUrl,
                claudeConfig.TimeoutSeconds,
                string.IsNullOrEmpty(claudeConfig.ApiKey) ? "NOT SET" : "SET"
            );
        }
        
        /// <summary>
        /// Checks only that an API key is configured and makes no request, so a wrong key or an
        /// unreachable host still reports available and fails later in CallClaudeApiAsync.
        /// </summary>
        public async Task<bool> IsAvailableAsync()
        {
            var claudeConfig = _providersConfig.Value.Claude;
            
            if (string.IsNullOrWhiteSpace(claudeConfig.ApiKey))
            {
                _logger.LogWarning("Claude API key not configured");
                return false;
            }
            
            // Claude est toujours disponible si la clé est configurée
            return true;
        }
        
        public async Task<string> TranslateAsync(
            string text, 
            string targetLanguage, 
            TranslationContext context)
        {
            // Null, empty and whitespace input come back unchanged without touching the API or the
            // semaphore.
            if (string.IsNullOrWhiteSpace(text))
                return text;
            
            var available = await IsAvailableAsync();
            if (!available)
            {
                _logger.LogWarning("Claude translation not available, returning original text");
                return text;
            }
            
            // A default context has IsDigitalSignage true, so a null context gets the signage
            // prompt with its 150-character guideline.
            if (context == null)
                context = new TranslationContext();
            
            // Rate limiting
            await _rateLimiter.WaitAsync();
            // The semaphore slot is held for the whole API round trip and released in finally,
            // even when the call throws.
            try
            {
                var prompt = BuildPrompt(text, targetLanguage, context);
                var response = await CallClaudeApiAsync(prompt, context: context);
                
                // Both strings are cut to 50 characters for the log; Math.Min keeps Substring in
                // range for shorter text.
                _logger.LogDebug("Translation: {Original} -> {Translated}", 
                    text.Substring(0, Math.Min(50, text.Length)),
                    response.Substring(0, Math.Min(50, response.Length)));
                
                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including an HTTP error status rethrown by CallClaudeApiAsync or a
                // null target code in BuildPrompt, ends here, and the original text is returned,
                // so the result alone cannot show whether translation happened.
                _logger.LogError(ex, "Claude translation failed for text: {Text}", 
                    text.Substring(0, Math.Min(100, text.Length)));
                return text;
            }
            finally
            {
                _rateLimiter.Release();
            }
        }
        
        /// <summary>
        /// Splits the list into chunks of ten, sends them one after another, and offsets each
        /// chunk's item indices by the chunk's start. For 23 texts the chunks start at 0, 10 and
        /// 20, and a model line "3." in the last chunk becomes index 22. Unlike TranslateAsync
        /// there is no catch, so an API failure in any chunk throws and the chunks already
        /// translated are discarded.
        /// </summary>
        public async Task<List<TranslatedItem>> TranslateBatchAsync(
            List<string> texts, 
            string targetLanguage,
            string sourceLanguage)
        {
            // A null or empty list yields an empty result without an API call.
            if (texts == null || !texts.Any())
                return new List<TranslatedItem>();
            
            var results = new List<TranslatedItem>();
            
            // Diviser en blocs de 10 maximum par appel
            const int batchSize = 10;
            
            for (int i = 0; i < texts.Count; i += batchSize)
            {
                var batch = texts.Skip(i).Take(batchSize).ToList();
                // Awaited in sequence, so the chunks of one call never run in parallel even when
                // the semaphore has free slots.
                var batchResults = await TranslateBatchInternalAsync(batch, targetLanguage, sourceLanguage, i);
                results.AddRange(batchResults);
            }
            
            // Indices come from the model's own numbering, so the sort restores chunk order; a
            // text the model dropped has no item.
            return results.OrderBy(r => r.Index).ToList();
        }
        
        /// <summary>
        /// Holds one semaphore slot around a single API call; errors from the call or the parser
        /// propagate after the slot is released. No context is passed, so the usage tracker records
        /// language "auto" and no metadata for batch calls.
        /// </summary>
        private async Task<List<TranslatedItem>> TranslateBatchInternalAsync(
            List<string> texts,
            string targetLanguage,
            string sourceLanguage,
            int startIndex)
        {
            // Construire un prompt pour traduire plusieurs textes à la fois
            var prompt = BuildBatchPrompt(texts, targetLanguage, sourceLanguage);
            
            await _rateLimiter.WaitAsync();
            try
            {
                var response = await CallClaudeApiAsync(prompt);
                
                // Parser la réponse pour extraire les traductions
                return ParseBatchResponse(response, startIndex);
            }
            finally
            {
                _rateLimiter.Release();
            }
        }
        
        /// <summary>
        /// Asks the model for a two-letter code, judged from at most the first 200 characters. It
        /// skips both IsAvailableAsync and the semaphore; with no key set the API error throws and
        /// the method answers "en", as it does for blank input.
        /// </summary>
        public async Task<string> DetectLanguageAsync(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "en";
            
            text = text.Substring(0, Math.Min(200, text.Length));
            
            var prompt = $@"What language is this text? Reply with ONLY the 2-letter ISO code (en/fr/es/de/it/pt/nl): {text}";
            
            try
            {
                // Ten tokens is enough for a two-letter code. The reply is passed through
                // unchecked, and a failed call throws, which gives "en" below.
                var response = await CallClaudeApiAsync(prompt, maxTokens: 10);
                return response.Trim().ToLowerInvariant();
            }
            catch
            {
                return "en"; // Fallback
            }
        }
        
        // ==================== MÉTHODES PRIVÉES ====================
        
        private string BuildPrompt(string text, string targetLang, TranslationContext context)
        {
            // The code is mapped to the English name used in the prompt; an unknown code such as
            // "ko" becomes "French", and a null code makes the dictionary lookup throw
            // ArgumentNullException.
            var languageNames = GetLanguageNames();
            var targetLangName = languageNames.GetValueOrDefault(targetLang, "French");
            
            if (context.IsDigitalSignage)
            {
                return BuildDigitalSignagePrompt(text, targetLangName, context);
            }
            
            return BuildStandardPrompt(text, targetLangName);
        }
        
        private string BuildDigitalSignagePrompt(string text, string targetLang, TranslationContext context)
        {
            // MaxLength only shapes the wording of the prompt; the reply is not truncated or
            // checked against it.
            var maxLength = context.MaxLength ?? 150;
            
            return $@"Translate this text to {targetLang} for a digital signage display.

CRITICAL RULES:
- Translate ONLY the exact content provided, nothing more
- Do NOT add hashtags, @mentions, emojis, or any extra content
- If there are hashtags or @mentions in the source, keep them unchanged
- Keep it concise and impactful (max {maxLength} characters)
- Use NATURAL, IDIOMATIC {targetLang} - not literal word-for-word translation
- Translate colloquial expressions properly (e.g., 'called dibs' → 'a réservé')
- Make it suitable for public display
- The translation should sound like a native {targetLang} speaker wrote it
- No explanations, just the translation

Text:
{text}

Translation:";
        }
        
        /// <summary>
        /// Used only when a context sets IsDigitalSignage to false; unlike the signage prompt it
        /// asks to keep URLs and formatting, and sets no length.
        /// </summary>
        private string BuildStandardPrompt(string text, string targetLang)
        {
            return $@"Translate this text to {targetLang}.

CRITICAL RULES:
- Translate ONLY the exact content provided, nothing more
- Do NOT add, remove, or modify any hashtags, @mentions, URLs, or technical terms
- Use NATURAL, IDIOMATIC {targetLang} - avoid literal/word-for-word translation
- Properly translate colloquial expressions and idioms
- The result should sound like a native {targetLang} speaker wrote it
- Preserve formatting exactly (line breaks, spacing, etc.)
- Maintain the original tone
- No explanations, just the translation

Text:
{text}

Translation:";
        }
        
        private string BuildBatchPrompt(List<string> texts, string targetLang, string sourceLang)
        {
            // Numbering starts at 1 to match the expected reply format, and ParseBatchResponse
            // subtracts 1 to get back to a zero-based index. A text with its own line breaks is
            // not escaped, so its later lines appear unnumbered in the prompt.
            var numberedTexts = texts.Select((t, i) => $"{i + 1}. {t}");
            var languageNames = GetLanguageNames();
            
            // A source code missing from GetLanguageNames (such as "auto") is named by the code
            // itself, and a missing target falls back to French, as on the single-text path.
            var prompt = $@"Translate these texts from {languageNames.GetValueOrDefault(sourceLang, sourceLang)} to {languageNames.GetValueOrDefault(targetLang, "French")}.
Return them in the same numbered format, with ONLY the translations.

{string.Join("\n", numberedTexts)}

Translations:";
            
            return prompt;
        }
        


/// <summary>
/// Traduit le title et la description d'un RSS item dans UN SEUL appel à Claude
/// Format de réponse attendu : "TITLE: [...]\nDESCRIPTION: [...]"
/// </summary>
public async Task<(string Title, string Description)> TranslateTitleAndDescriptionAsync(
    string title,
    string description,
    string targetLanguage,
    TranslationContext context)
{
    // The API is skipped only when both are blank; a single blank field is still sent, with
    // nothing after its prefix.
    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description))
        return (title, description);

    // Construire le prompt pour traduire les deux en même temps
    var prompt = BuildTitleDescriptionPrompt(title, description, targetLanguage, context);
    
    // There is no availability check, semaphore or catch here, so an API or network error throws
    // to the caller, unlike TranslateAsync.
    var response = await CallClaudeApiAsync(prompt, context: context);
    
    // Parser la réponse pour extraire title et description
    return ParseTitleDescriptionResponse(response, title, description);
}

/// <summary>
/// Unlike BuildPrompt this accepts a null context and uses the 150-character default, framed only
/// as a title guideline; unknown codes fall back to French here too.
/// </summary>
private string BuildTitleDescriptionPrompt(string title, string description, string targetLang, TranslationContext context)
{
    var languageNames = GetLanguageNames();
    var targetLangName = languageNames.GetValueOrDefault(targetLang, "French");
    
    var maxLength = context?.MaxLength ?? 150;
    
    return $@"Translate this content to {targetLangName} for a digital signage display.

TITLE: {title}
DESCRIPTION: {description}

CRITICAL RULES:
- If TITLE and DESCRIPTION are identical or nearly identical (only whitespace/formatting differs):
  * Translate ONLY the TITLE
  * Return 'DESCRIPTION: EMPTY'
- If they are different:
  * Translate BOTH
- TRANSLATE THE COMPLETE TEXT - DO NOT OMIT OR SUMMARIZE ANY PART
- Do NOT skip parts like 'We're not just creating products people love'
- Keep ALL concepts and ideas from the original text
- Use NATURAL, IDIOMATIC {targetLangName} - NOT literal word-for-word translation
- Properly translate colloquial expressions (e.g., 'called dibs' → 'a réservé', not 'en réclame')
- The translation should sound like a native {targetLangName} speaker wrote it
- Try to keep title under {maxLength} characters IF POSSIBLE but NOT at the expense of meaning
- Do NOT add hashtags, @mentions, emojis, or any extra content
- Preserve any existing hashtags/@mentions unchanged
- No explanations

OUTPUT FORMAT (exactly):
TITLE: [translated title]
DESCRIPTION: [translated description or EMPTY]";
}

/// <summary>
/// Reads the TITLE:/DESCRIPTION: reply line by line, matching the prefixes case-insensitively, and
/// keeps the originals for any field the reply omits. For "TITLE: Salut\nDESCRIPTION: EMPTY" the
/// result is ("Salut", ""), and unprefixed lines after the EMPTY marker are ignored because field
/// is reset to null.
/// </summary>
private (string Title, string Description) ParseTitleDescriptionResponse(
    string response,
    string originalTitle,
    string originalDescription)
{
    try
    {
        // Empty lines are dropped; a line without a prefix continues the field before it.
        var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        string title = originalTitle;
        string description = originalDescription;
        string? field = null;
        
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("TITLE:", StringComparison.OrdinalIgnoreCase))
            {
                // 6 and 12 are the lengths of "TITLE:" and "DESCRIPTION:", so only the text after
                // the prefix is kept; a later line with the same prefix replaces the earlier
                // value.
                title = trimmed.Substring(6).Trim();
                field = "TITLE";
            }
            else if (trimmed.StartsWith("DESCRIPTION:", StringComparison.OrdinalIgnoreCase))
            {
                var desc = trimmed.Substring(12).Trim();
                description = desc.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) ? "" : desc;
                field = desc.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) ? null : "DESCRIPTION";
            }
            else if (field == "TITLE")
            {
                // Continuation lines are joined with a newline, and TrimStart drops the leading
                // one when the prefix line was empty, so "TITLE:" followed by "Bonjour" gives
                // "Bonjour", not "\nBonjour".
                title = (title + "\n" + trimmed).TrimStart('\n');
            }
            else if (field == "DESCRIPTION")
            {
                description = (description + "\n" + trimmed).TrimStart('\n');
            }
        }
        
        return (title, description);
    }
    catch (Exception ex)
    {
        // Reached only on unexpected errors such as a null response; both originals are then
        // returned untranslated.
        _logger?.LogError(ex, "Erreur lors du parsing de la réponse title/description");
        return (originalTitle, originalDescription);
    }
}

        /// <summary>
        /// Posts one user message and returns the first text block of the reply, trimmed. maxTokens
        /// overrides the configured MaxTokens (DetectLanguageAsync passes 10), and context only
        /// feeds the tracker's language and metadata. Once tracking has started, each outcome is
        /// reported to the tracker, and tracker failures are logged and ignored so they do not
        /// change the translation result.
        /// </summary>
        private async Task<string> CallClaudeApiAsync(
            string prompt, 
            int? maxTokens = null,
            TranslationContext? context = null)
        {
            var claudeConfig = _providersConfig.Value.Claude;
            var tokens = maxTokens ?? claudeConfig.MaxTokens;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            Guid? trackingId = null;
            
            // Serialized by System.Text.Json; the property names are already lowercase snake_case
            // as the API expects, which the camelCase web defaults of PostAsJsonAsync leave
            // unchanged.
            var request = new
            {
                model = claudeConfig.Model,
                max_tokens = tokens,
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = prompt
                    }
                }
            };
            
            _logger.LogDebug("Claude API request - Model: {Model}, MaxTokens: {MaxTokens}, Prompt length: {PromptLength}", 
                claudeConfig.Model, tokens, prompt.Length);
            
            // Tracking: Demarrer le suivi
            if (_aiTracking != null)
            {
                try
                {
                    // Preparer les metadonnees du contexte
                    var contextMetadata = new Dictionary<string, string>();
                    if (context != null)
                    {
                        // A default context carries "en", so "auto" is recorded only when no
                        // context is given or SourceLanguage is set to null.
                        contextMetadata["SourceLang"] = context.SourceLanguage ?? "auto";
                        if (!string.IsNullOrEmpty(context.ContentType))
                            contextMetadata["ContentType"] = context.ContentType;
                    }
                    
                    // PromptSentTokens is a rough estimate of four characters per token, so a
                    // 1,000-character prompt is recorded as 250; on success the counts from the
                    // reply are sent afterwards.
                    var trackingRequest = new AIUsage.AIUsageStartRequest
                    {
                        Provider = "claude",
                        Model = claudeConfig.Model,
                        FunctionType = "translation",
                        Language = context?.SourceLanguage ?? "auto",
                        PromptSentTokens = prompt.Length / 4,
                        MaxTokens = tokens
                    };
                    
                    // Ajouter les metadonnees
                    foreach (var kvp in contextMetadata)
                    {
                        trackingRequest.Metadata[kvp.Key] = kvp.Value;
                    }
                    
                    // If this throws, trackingId stays null, which turns off every later tracking
                    // step for this call.
                    trackingId = await _aiTracking.StartTrackingAsync(trackingRequest);
                    _logger.LogDebug("[ClaudeTracking] Started tracking ID: {TrackingId}", trackingId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[ClaudeTracking] Failed to start tracking");
                    // Ne pas bloquer l'appel API si le tracking echoue
                }
            }
            
            try
            {
                // "messages" is relative and is resolved against the base address set in
                // ConfigureHttpClient.
                var response = await _httpClient.PostAsJsonAsync("messages", request);
                // Stopped once the response has arrived, so the deserialization below is not part
                // of the recorded duration.
                stopwatch.Stop();
                
                // An HTTP error is thrown to the caller, which falls back to the original text.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Claude API error: {StatusCode} - {Content}", 
                        response.StatusCode, errorContent);
                    
                    // Tracking: Echec
                    if (_aiTracking != null && trackingId != null)
                    {
                        try
                        {
                            await _aiTracking.CompleteTrackingAsync(trackingId.Value, new AIUsage.AIUsageCompleteRequest
                            {
                                Success = false,
                                HttpStatusCode = (int)response.StatusCode,
                                ErrorMessage = $"{response.StatusCode}: {errorContent}",
                                DurationMs = stopwatch.ElapsedMilliseconds
                            });
                            _logger.LogDebug("[ClaudeTracking] Completed tracking (failure): {TrackingId}", trackingId);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "[ClaudeTracking] Failed to complete tracking (failure)");
                        }
                    }
                    
                    // Carrying the status code makes the exception filter below skip this
                    // exception, so the failure is not tracked a second time and reaches the
                    // caller unchanged.
                    throw new HttpRequestException($"Claude API error: {response.StatusCode}", null, response.StatusCode);
                }
                
                // ReadFromJsonAsync uses the web defaults with case-insensitive names, so the
                // lowercase JSON fields bind to the PascalCase properties of ClaudeResponse.
                var claudeResponse = await response.Content.ReadFromJsonAsync<ClaudeResponse>();
                
                // Only the first block of type "text" is used; other blocks and any further text
                // blocks are ignored.
                var textContent = claudeResponse?.Content?.FirstOrDefault(c => c.Type == "text");
                
                // A reply without a text block throws here; the filter lets this plain Exception
                // into the catch below, where it is tracked as an error and rethrown.
                if (textContent?.Text == null)
                    throw new Exception("No text response from Claude");
                
                var result = textContent.Text.Trim();
                
                // Tracking: Succes
                if (_aiTracking != null && trackingId != null)
                {
                    try
                    {
                        // Utiliser les tokens retournes par Claude si disponibles
                        int? inputTokens = claudeResponse.Usage?.InputTokens;
                        int? outputTokens = claudeResponse.Usage?.OutputTokens;
                        
                        // Si le tracking a ete démarré sans tokens, les mettre à jour maintenant
                        if (inputTokens.HasValue && outputTokens.HasValue && trackingId.HasValue)
                        {
                            try
                            {
                                await _aiTracking.UpdateTokensAsync(trackingId.Value, inputTokens.Value, outputTokens.Value);
                                _logger.LogDebug("[ClaudeTracking] Updated tokens: {Input} sent, {Output} received", inputTokens, outputTokens);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "[ClaudeTracking] Failed to update tokens");
                            }
                        }
                        
                        // Completion is sent even when the token update failed or was skipped;
                        // without a usage object both token counts go out as null.
                        await _aiTracking.CompleteTrackingAsync(trackingId.Value, new AIUsage.AIUsageCompleteRequest
                        {
                            Success = true,
                            HttpStatusCode = (int)response.StatusCode,
                            PromptSentTokens = inputTokens,
                            PromptReceivedTokens = outputTokens,
                            DurationMs = stopwatch.ElapsedMilliseconds
                        });
                        _logger.LogDebug("[ClaudeTracking] Completed tracking (success): {TrackingId}", trackingId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[ClaudeTracking] Failed to complete tracking (success)");
                    }
                }

                _logger.LogDebug("Claude API success: {ResultLength} chars", result.Length);
                return result;
            }
            catch (Exception ex) when (ex is not HttpRequestException { StatusCode: not null })
            {
                // Timeouts, network errors and parse failures all end here and are thrown to the
                // caller once tracked; the API's own error answer was tracked above.
                _logger.LogError(ex, "Error calling Claude API");
                
                // Tracking: Erreur
                if (_aiTracking != null && trackingId != null)
                {
                    try
                    {
                        await _aiTracking.CompleteTrackingAsync(trackingId.Value, new AIUsage.AIUsageCompleteRequest
                        {
                            Success = false,
                            ErrorMessage = ex.Message,
                            DurationMs = stopwatch.ElapsedMilliseconds
                        });
                        _logger.LogDebug("[ClaudeTracking] Completed tracking (error): {TrackingId}", trackingId);
                    }
                    catch (Exception trackEx)
                    {
                        _logger.LogWarning(trackEx, "[ClaudeTracking] Failed to complete tracking (error)");
                    }
                }
                
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
        
        /// <summary>
        /// Indices follow the model's "N." numbering; a line without a number continues the
        /// translation before it.
        /// </summary>
        private List<TranslatedItem> ParseBatchResponse(string response, int startIndex)
        {
            // Parser une réponse format "1. traduction\n2. traduction\n..."
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var results = new List<TranslatedItem>();
            
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // Preamble text from the model, before the first "N.", is dropped.
                var match = Regex.Match(line, @"^(\d+)\.\s*(.+)$");
                
                if (match.Success)
                {
                    // The index is the chunk offset plus the model's 1-based number minus 1: with
                    // startIndex 10, "3. Hola" gives 12. A numeral too large for int makes
                    // int.Parse throw OverflowException, which escapes the batch call.
                    results.Add(new TranslatedItem
                    {
                        Index = startIndex + int.Parse(match.Groups[1].Value) - 1,
                        Text = match.Groups[2].Value
                    });
                }
                else if (results.Count > 0)
                {
                    // Si pas de numéro, la ligne continue la traduction précédente
                    results[^1].Text += "\n" + line;
                }
            }
            
            return results;
        }
        
        private Dictionary<string, string> GetLanguageNames()
        {
            // A new dictionary is built on each call. Keys ignore case, so "FR" is found.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["fr"] = "French",
                ["en"] = "English",
                ["es"] = "Spanish",
                ["de"] = "German",
                ["it"] = "Italian",
                ["pt"] = "Portuguese",
                ["nl"] = "Dutch",
                ["pl"] = "Polish",
                ["ja"] = "Japanese",
                ["zh"] = "Chinese"
            };
        }
    }
    
    // DTOs pour l'API Claude
    public class ClaudeResponse
    {
        public string? Id { get; set; }
        
        public string? Type { get; set; }
        
        public string? Role { get; set; }
        
        /// <summary>
        /// The reply's blocks; CallClaudeApiAsync reads only the first one whose Type is "text".
        /// </summary>
        public List<ClaudeContentBlock>? Content { get; set; }
        
        public string? Model { get; set; }
        
        /// <summary>
        /// Read for the tracker's token counts; the explicit name matches what the case-insensitive
        /// default would bind anyway.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("usage")]
        public ClaudeUsage? Usage { get; set; }
    }
    
    public class ClaudeContentBlock
    {
        public string? Type { get; set; }
        
        public string? Text { get; set; }
    }
    
    /// <summary>
    /// Counts missing from a usage object deserialize as 0 rather than null, since the properties
    /// are plain ints.
    /// </summary>
    public class ClaudeUsage
    {
        [System.Text.Json.Serialization.JsonPropertyName("input_tokens")]
        public int InputTokens { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("output_tokens")]
        public int OutputTokens { get; set; }
    }
}
