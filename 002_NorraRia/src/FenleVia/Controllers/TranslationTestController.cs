/*
 * Exposes test endpoints under api/translation/test for the translation service and its
 * per-RecordSet translation cache; they require the DataHub authentication scheme and are left out
 * of API explorer listings. Actions that take input validate it first and return 400 with an error
 * object on the first failed check. They then call ITranslationService or ITranslationCacheService
 * and wrap the result in an anonymous JSON object with success set to true. Translation calls are
 * timed by two UtcNow readings around the await. The cache test action chains both services: cache
 * lookup, translation on a miss, then a save. Any exception inside an action is logged and
 * returned as a 500 carrying the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Common.Services.Translation;

namespace FenleVia.Controllers
{
    /// <summary>
    /// Controller for testing the translation service
    /// </summary>
    [ApiController]
    [Route("api/translation/test")]
    [Authorize(AuthenticationSchemes = "DataHub")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TranslationTestController : ControllerBase
    {
        /// <summary>
        /// Used for single and batch translation, language detection and the health check.
        /// </summary>
        private readonly ITranslationService _translationService;
        /// <summary>
        /// Used by the cache statistics, cached translation and cache clearing actions.
        /// </summary>
        private readonly ITranslationCacheService _cacheService;
        private readonly ILogger<TranslationTestController> _logger;

        /// <summary>
        /// Dependencies come from dependency injection and are stored as given, without argument
        /// checks.
        /// </summary>
        public TranslationTestController(
            ITranslationService translationService,
            ITranslationCacheService cacheService,
            ILogger<TranslationTestController> logger)
        {
            _translationService = translationService;
            _cacheService = cacheService;
            _logger = logger;
        }

        /// <summary>
        /// Test single text translation
        /// </summary>
        [HttpPost("translate")]
        public async Task<IActionResult> TestTranslation([FromBody] TranslationTestRequest request)
        {
            try
            {
                // The null-conditional access makes a null body and a null, empty or blank Text
                // all produce the same 400, before request is dereferenced anywhere else.
                if (string.IsNullOrWhiteSpace(request?.Text))
                {
                    return BadRequest(new { error = "Text is required" });
                }

                if (string.IsNullOrWhiteSpace(request.TargetLanguage))
                {
                    return BadRequest(new { error = "TargetLanguage is required" });
                }

                // Only a prefix of the text is logged: Math.Min keeps Substring inside the string,
                // so a 120-character text logs 50 characters and a 30-character text logs all 30.
                _logger.LogInformation("[Translation Test] Translating text to {TargetLang}: {Text}",
                    request.TargetLanguage,
                    request.Text.Substring(0, Math.Min(50, request.Text.Length)));

                // IsDigitalSignage falls back to true when the request omits it, while MaxLength
                // is passed on as sent, null included; the response echoes this context so the
                // caller sees the values actually used.
                var context = new TranslationContext
                {
                    IsDigitalSignage = request.IsDigitalSignage ?? true,
                    MaxLength = request.MaxLength
                };

                // The elapsed time covers only the TranslateAsync await and is measured on the
                // wall clock.
                var startTime = DateTime.UtcNow;
                var translatedText = await _translationService.TranslateAsync(
                    request.Text,
                    request.TargetLanguage,
                    context);
                var endTime = DateTime.UtcNow;

                // SourceLanguage plays no part in the translation call here; the response only
                // echoes it, or "auto" when it is absent.
                return Ok(new
                {
                    success = true,
                    originalText = request.Text,
                    translatedText = translatedText,
                    sourceLanguage = request.SourceLanguage ?? "auto",
                    targetLanguage = request.TargetLanguage,
                    elapsedMs = (endTime - startTime).TotalMilliseconds,
                    isDigitalSignage = context.IsDigitalSignage,
                    maxLength = context.MaxLength
                });
            }
            catch (Exception ex)
            {
                // The exception message goes back to the caller in the body, next to a fixed error
                // label.
                _logger.LogError(ex, "[Translation Test] Error during translation");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Translation error",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Test batch translation (multiple texts)
        /// </summary>
        [HttpPost("batch")]
        public async Task<IActionResult> TestBatchTranslation([FromBody] BatchTranslationTestRequest request)
        {
            try
            {
                // One chain rejects a null body, a null list and an empty list; the individual
                // strings in the list are not checked.
                if (request?.Texts == null || !request.Texts.Any())
                {
                    return BadRequest(new { error = "Texts array is required and must not be empty" });
                }

                if (string.IsNullOrWhiteSpace(request.TargetLanguage))
                {
                    return BadRequest(new { error = "TargetLanguage is required" });
                }

                // Only the number of texts is logged, not their content.
                _logger.LogInformation("[Translation Test] Batch translating {Count} texts to {TargetLang}",
                    request.Texts.Count,
                    request.TargetLanguage);

                // Unlike the single-text action, the batch passes a source language to the
                // service, defaulting to "en" when none is sent.
                var sourceLang = request.SourceLanguage ?? "en";
                var startTime = DateTime.UtcNow;
                var translatedItems = await _translationService.TranslateBatchAsync(
                    request.Texts,
                    request.TargetLanguage,
                    sourceLang);
                var endTime = DateTime.UtcNow;

                // Items are returned exactly as the service produced them, and originalCount is
                // the input count, so a caller can compare the two.
                return Ok(new
                {
                    success = true,
                    originalCount = request.Texts.Count,
                    sourceLanguage = sourceLang,
                    targetLanguage = request.TargetLanguage,
                    items = translatedItems,
                    elapsedMs = (endTime - startTime).TotalMilliseconds
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error during batch translation");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Batch translation error",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Test language detection
        /// </summary>
        [HttpPost("detect-language")]
        public async Task<IActionResult> DetectLanguage([FromBody] LanguageDetectionRequest request)
        {
            try
            {
                // A null body and a null or blank Text are both rejected here.
                if (string.IsNullOrWhiteSpace(request?.Text))
                {
                    return BadRequest(new { error = "Text is required" });
                }

                // The text itself is kept out of the log.
                _logger.LogInformation("[Translation Test] Detecting language for text");

                var startTime = DateTime.UtcNow;
                var detectedLanguage = await _translationService.DetectLanguageAsync(request.Text);
                var endTime = DateTime.UtcNow;

                // At most 100 characters of the input are echoed: a 250-character text returns its
                // first 100, a 40-character text returns all of it.
                return Ok(new
                {
                    success = true,
                    text = request.Text.Substring(0, Math.Min(100, request.Text.Length)),
                    detectedLanguage = detectedLanguage,
                    elapsedMs = (endTime - startTime).TotalMilliseconds
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error during language detection");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Language detection error",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Get cache statistics for a specific RecordSet and language
        /// </summary>
        [HttpGet("cache/stats")]
        public async Task<IActionResult> GetCacheStats([FromQuery] int recordSetId, [FromQuery] string targetLanguage)
        {
            try
            {
                // Values of zero or below are rejected before any cache call.
                if (recordSetId <= 0)
                {
                    return BadRequest(new { error = "RecordSetId is required and must be greater than 0" });
                }

                if (string.IsNullOrWhiteSpace(targetLanguage))
                {
                    return BadRequest(new { error = "TargetLanguage is required" });
                }

                _logger.LogInformation("[Translation Test] Getting cache stats for RecordSet {RecordSetId}, language {Lang}",
                    recordSetId, targetLanguage);

                // The count is only requested when the cache exists for this RecordSet and
                // language; otherwise it is reported as 0 without a second call.
                var cacheExists = await _cacheService.CacheExistsAsync(recordSetId, targetLanguage);
                var cacheCount = cacheExists ? await _cacheService.GetCacheCountAsync(recordSetId, targetLanguage) : 0;
                // Activated languages are fetched for the whole RecordSet, whatever targetLanguage
                // was asked for.
                var activatedLanguages = await _cacheService.GetActivatedLanguagesAsync(recordSetId);

                return Ok(new
                {
                    success = true,
                    recordSetId = recordSetId,
                    targetLanguage = targetLanguage,
                    cacheExists = cacheExists,
                    cacheCount = cacheCount,
                    activatedLanguages = activatedLanguages
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error getting cache stats");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Error getting cache stats",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Test translation with cache (like ShowTranslatedShortText)
        /// </summary>
        [HttpPost("cache/test")]
        public async Task<IActionResult> TestWithCache([FromBody] CachedTranslationTestRequest request)
        {
            try
            {
                // The checks run in order RecordSetId, Text, TargetLanguage, and the first one
                // that fails decides the 400 message.
                if (request?.RecordSetId <= 0)
                {
                    return BadRequest(new { error = "RecordSetId is required and must be greater than 0" });
                }

                if (string.IsNullOrWhiteSpace(request.Text))
                {
                    return BadRequest(new { error = "Text is required" });
                }

                if (string.IsNullOrWhiteSpace(request.TargetLanguage))
                {
                    return BadRequest(new { error = "TargetLanguage is required" });
                }

                _logger.LogInformation("[Translation Test] Testing translation with cache for RecordSet {RecordSetId}",
                    request.RecordSetId);

                // 1. Check cache first
                var cachedTranslation = await _cacheService.GetCachedTranslationAsync(
                    request.RecordSetId,
                    request.Text,
                    request.TargetLanguage);

                // A cache hit returns at once with fromCache true: no translation call, no timing
                // and no save take place.
                if (cachedTranslation != null)
                {
                    return Ok(new
                    {
                        success = true,
                        fromCache = true,
                        originalText = request.Text,
                        translatedText = cachedTranslation,
                        recordSetId = request.RecordSetId,
                        targetLanguage = request.TargetLanguage,
                        message = "Translation found in cache"
                    });
                }

                // 2. Not in cache, translate via API
                var context = new TranslationContext
                {
                    IsDigitalSignage = true,
                    MaxLength = 150
                };

                // On a miss, the context built above is fixed to digital signage with MaxLength
                // 150, whatever the request holds.
                var startTime = DateTime.UtcNow;
                var translatedText = await _translationService.TranslateAsync(
                    request.Text,
                    request.TargetLanguage,
                    context);
                var endTime = DateTime.UtcNow;

                // 3. Save to cache for future use
                var sourceLang = request.SourceLanguage ?? "en";
                // Saving happens only after a successful translation; if the save throws, the
                // catch block returns a 500 and the translated text is not returned.
                await _cacheService.SaveTranslationAsync(
                    request.RecordSetId,
                    request.Text,
                    translatedText,
                    sourceLang,
                    request.TargetLanguage);

                // elapsedMs here covers the translation only, not the cache lookup or the save.
                return Ok(new
                {
                    success = true,
                    fromCache = false,
                    originalText = request.Text,
                    translatedText = translatedText,
                    recordSetId = request.RecordSetId,
                    targetLanguage = request.TargetLanguage,
                    elapsedMs = (endTime - startTime).TotalMilliseconds,
                    message = "Translation done via API and saved to cache"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error during cached translation test");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Error during translation",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Clear cache for a specific RecordSet and language
        /// </summary>
        [HttpDelete("cache/clear")]
        public async Task<IActionResult> ClearLanguageCache([FromQuery] int recordSetId, [FromQuery] string targetLanguage)
        {
            try
            {
                if (recordSetId <= 0)
                {
                    return BadRequest(new { error = "RecordSetId is required and must be greater than 0" });
                }

                if (string.IsNullOrWhiteSpace(targetLanguage))
                {
                    return BadRequest(new { error = "TargetLanguage is required" });
                }

                _logger.LogInformation("[Translation Test] Clearing cache for RecordSet {RecordSetId}, language {Lang}",
                    recordSetId, targetLanguage);

                // The confirmation message below is built from the inputs, not from anything this
                // call returns.
                await _cacheService.RemoveLanguageCacheAsync(recordSetId, targetLanguage);

                return Ok(new
                {
                    success = true,
                    message = $"Cache cleared for RecordSet {recordSetId}, language {targetLanguage}"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error clearing cache");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Error clearing cache",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Test API connection and health
        /// </summary>
        [HttpGet("health")]
        public async Task<IActionResult> CheckHealth()
        {
            try
            {
                // A service that reports itself unavailable still yields 200 with isAvailable
                // false; a 500 comes only when the check throws.
                var isAvailable = await _translationService.IsAvailableAsync();

                return Ok(new
                {
                    success = true,
                    isAvailable = isAvailable,
                    timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation Test] Error checking health");
                return StatusCode(500, new
                {
                    success = false,
                    error = "Error checking health",
                    message = ex.Message
                });
            }
        }
    }

    /// <summary>
    /// Request model for single translation test
    /// </summary>
    public class TranslationTestRequest
    {
        /// <summary>
        /// Must be non-blank or the action returns 400.
        /// </summary>
        public string Text { get; set; }
        public string TargetLanguage { get; set; }
        public string? SourceLanguage { get; set; }
        /// <summary>
        /// Null is treated as true when the translation context is built.
        /// </summary>
        public bool? IsDigitalSignage { get; set; }
        /// <summary>
        /// Null is passed through to the translation context unchanged.
        /// </summary>
        public int? MaxLength { get; set; }
    }

    /// <summary>
    /// Request model for batch translation test
    /// </summary>
    public class BatchTranslationTestRequest
    {
        /// <summary>
        /// Must hold at least one entry.
        /// </summary>
        public List<string> Texts { get; set; }
        public string TargetLanguage { get; set; }
        /// <summary>
        /// Null is replaced by "en" before the batch call.
        /// </summary>
        public string? SourceLanguage { get; set; }
    }

    /// <summary>
    /// Request model for language detection test
    /// </summary>
    public class LanguageDetectionRequest
    {
        /// <summary>
        /// Must be non-blank; at most 100 characters of it are echoed in the response.
        /// </summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// Request model for cached translation test
    /// </summary>
    public class CachedTranslationTestRequest
    {
        /// <summary>
        /// Must be greater than 0 for the cached translation test to proceed.
        /// </summary>
        public int RecordSetId { get; set; }
        public string Text { get; set; }
        public string TargetLanguage { get; set; }
        /// <summary>
        /// Null is replaced by "en" when the translation is saved to the cache.
        /// </summary>
        public string? SourceLanguage { get; set; }
    }
}
