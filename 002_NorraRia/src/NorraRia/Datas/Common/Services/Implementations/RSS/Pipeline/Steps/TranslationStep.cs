/*
 * Pipeline step, ordered fifth, that translates the title and description of each transformed RSS
 * item in place and then writes the new texts back into the transformed XML. It takes a record set
 * id from the context or the request, reads that record set's translation switch and languages
 * from a metadata.json file under the media cache folder, and does nothing unless the switch reads
 * true. For each item it first tries the translation cache for that record set and target
 * language; otherwise it makes one combined call to the translation service and saves both results
 * back to the cache. Failures inside the step are logged and returned as a successful result, so
 * the pipeline goes on with translated or original content.
 */
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Translation;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;
using System.Text.Json;
using System.Diagnostics;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Step 5: Translate RSS content if needed using the existing translation service
    /// </summary>
    public class TranslationStep : IRssProcessingStep
    {
        private readonly ITranslationService _translationService;
        private readonly ITranslationCacheService _cacheService;
        private readonly ILocalizationService _localizationService;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<TranslationStep> _logger;

        public string StepName => "Translation";
        /// <summary>
        /// Order places the step after the one that fills TransformResult. This step may also set
        /// RecordSetId, which later steps read.
        /// </summary>
        public int Order => 5;

        public TranslationStep(
            ITranslationService translationService,
            ITranslationCacheService cacheService,
            ILocalizationService localizationService,
            ITVToolsConfiguration configuration,
            ILogger<TranslationStep> logger)
        {
            _translationService = translationService ?? throw new ArgumentNullException(nameof(translationService));
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
            _configuration = configuration;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Only ValidateOnly mode skips the step; every other mode runs ExecuteAsync, which has its
        /// own early exits for missing items, a missing record set id or disabled translation.
        /// </summary>
        public bool CanSkip(RssProcessingContext context)
        {
            // Can skip if only validating
            return context.Request.Mode == ProcessingMode.ValidateOnly;
        }

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            _logger.LogWarning("🔥🔥🔥 [TranslationStep] ===== DEBUT EXECUTION ===== Order={Order}", this.Order);

            // The stopwatch covers the whole step, and each early return reports the time elapsed
            // up to that point.
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(TranslationStep));

            try
            {
                // Check if we have items to translate
                if (context.TransformResult?.Items == null || !context.TransformResult.Items.Any())
                {
                    _logger.LogWarning("[TranslationStep] ❌ SKIP: Aucun item RSS à traduire (TransformResult={HasTransform}, Items={ItemCount})",
                        context.TransformResult != null, context.TransformResult?.Items?.Count ?? 0);
                    context.LogStepEnd(nameof(TranslationStep), new Dictionary<string, object> { { "skipped", true }, { "reason", "No items" } });
                    return new StepResult
                    {
                        Success = true,
                        Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Translation.NoItems", "No items to translate"),
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }

                // Get RecordSetId from context OR from request (for OnlyTransform mode)
                int recordSetIdForTranslation;
                // The context id wins when it is positive; otherwise the request's
                // ExistingRecordSetId is used, with null becoming 0. For example, context 0 with
                // request 42 gives 42, while context 0 with request null gives 0 and the step ends
                // just below.
                if (context.RecordSetId > 0)
                {
                    recordSetIdForTranslation = context.RecordSetId;
                }
                else
                {
                    recordSetIdForTranslation = context.Request.ExistingRecordSetId ?? 0;
                }

                if (recordSetIdForTranslation == 0)
                {
                    _logger.LogWarning("[Translation] Aucun RecordSetId disponible");
                    context.LogStepEnd(nameof(TranslationStep), new Dictionary<string, object> { { "skipped", true }, { "reason", "No RecordSetId" } });
                    return new StepResult
                    {
                        Success = true,
                        Message = "No RecordSetId, skipping translation",
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }

                // S'assurer que context.RecordSetId est aussi rempli pour les steps suivants
                if (context.RecordSetId == 0)
                {
                    context.RecordSetId = recordSetIdForTranslation;
                }

                // Read translation settings DIRECTLY from metadata.json
                bool enableTranslation = false;
                // Translation stays off unless EnableTranslation is read as true, so a missing
                // file, a missing Translation section or any read error leaves the content
                // untranslated. The two language defaults apply only when a language key is
                // absent.
                string sourceLanguageFromJson = "en";
                string targetLanguageFromJson = "fr";

                try
                {
                    // The cache folder is keyed by record set id, e.g. id 42 reads
                    // <MediasDir>/misc/cache/rss/42/metadata.json.
                    var cacheDir = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", recordSetIdForTranslation.ToString());
                    var metadataPath = Path.Combine(cacheDir, "metadata.json");

                    _logger.LogInformation("[TranslationStep] 📂 Lecture metadata.json: {Path}", metadataPath);

                    if (File.Exists(metadataPath))
                    {
                        var jsonContent = await File.ReadAllTextAsync(metadataPath);
                        // System.Text.Json gives the values of a Dictionary<string, object> as
                        // JsonElement. That is why the Translation entry is cast to JsonElement
                        // and its raw text parsed again into a second dictionary.
                        var metadata = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent);

                        if (metadata != null && metadata.ContainsKey("Translation"))
                        {
                            var translationElement = (JsonElement)metadata["Translation"];
                            var translationData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(translationElement.GetRawText());

                            if (translationData != null)
                            {
                                // Lire EnableTranslation depuis JSON
                                if (translationData.ContainsKey("EnableTranslation"))
                                {
                                    var value = translationData["EnableTranslation"];
                                    if (value is JsonElement jsonElement)
                                    {
                                        // GetBoolean throws for any value that is not a JSON true
                                        // or false, such as the string "true", and the catch below
                                        // then keeps translation off. A value that is not a
                                        // JsonElement leaves the flag false.
                                        enableTranslation = jsonElement.GetBoolean();
                                    }
                                }

                                // Lire SourceLanguage depuis JSON
                                if (translationData.ContainsKey("SourceLanguage"))
                                {
                                    // JsonElement.ToString returns the plain text of a JSON
                                    // string, so a value of "de" yields de without quotes.
                                    sourceLanguageFromJson = translationData["SourceLanguage"]?.ToString() ?? "en";
                                }

                                // Lire TargetLanguage depuis JSON
                                if (translationData.ContainsKey("TargetLanguage"))
                                {
                                    targetLanguageFromJson = translationData["TargetLanguage"]?.ToString() ?? "fr";
                                }

                                _logger.LogWarning("[TranslationStep] ✅ Settings lus: EnableTranslation={Enable}, {Source} -> {Target}",
                                    enableTranslation, sourceLanguageFromJson, targetLanguageFromJson);
                            }
                            else
                            {
                                _logger.LogWarning("[TranslationStep] ⚠️ Section Translation trouvée mais translationData est null");
                            }
                        }
                        else
                        {
                            var keys = metadata?.Keys != null ? string.Join(", ", metadata.Keys) : "null";
                            _logger.LogWarning("[TranslationStep] ⚠️ Pas de section 'Translation' dans metadata.json (Keys: {Keys})", keys);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("[TranslationStep] ⚠️ Fichier metadata.json introuvable: {Path}", metadataPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[TranslationStep] ❌ ERREUR lors de la lecture de metadata.json");
                    // Resets the flag so that a failure at any point during the read leaves
                    // translation disabled for this run.
                    enableTranslation = false;
                }

                if (!enableTranslation)
                {
                    _logger.LogWarning("[TranslationStep] ❌ SKIP: Traduction DÉSACTIVÉE pour RecordSet {RecordSetId}", recordSetIdForTranslation);
                    context.LogStepEnd(nameof(TranslationStep), new Dictionary<string, object>
                    {
                        { "skipped", true },
                        { "reason", "Translation disabled - content will remain in original language" }
                    });

                    return new StepResult
                    {
                        Success = true,
                        Message = "Translation disabled for this RecordSet - using original content",
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                    };
                }

                // Les langues sont maintenant lues depuis metadata.json dans le bloc ci-dessus
                var sourceLanguage = sourceLanguageFromJson;
                // The source language is only stored with each cache entry and in the stats; the
                // translation call below receives only the target language.
                var targetLanguage = targetLanguageFromJson;

                _logger.LogWarning("[TranslationStep] 🚀 DEBUT TRADUCTION pour RecordSet={RecordSetId}: {SourceLang} -> {TargetLang} ({Count} items)",
                    recordSetIdForTranslation, sourceLanguage, targetLanguage, context.TransformResult.Items.Count);

                // DIAGNOSTIC: Check first item has content
                var firstItem = context.TransformResult.Items.FirstOrDefault();
                if (firstItem != null)
                {
                    _logger.LogInformation("[TranslationStep] 📋 Premier item - Title: {HasTitle} ({TitleLength} chars), Description: {HasDesc} ({DescLength} chars)",
                        !string.IsNullOrWhiteSpace(firstItem.Title), firstItem.Title?.Length ?? 0,
                        !string.IsNullOrWhiteSpace(firstItem.Description), firstItem.Description?.Length ?? 0);
                }

                // Process each item in the transformed result
                int translatedCount = 0;
                int cacheHits = 0;
                int apiCalls = 0;
                int duplicatesAvoided = 0;
                int apiErrors = 0;

                // Items are changed in place, so TransformResult.Items holds the new text
                // afterwards. The XML update below reads the items back by index.
                foreach (var item in context.TransformResult.Items)
                {
                    bool itemChanged = false;

                    // Convert line breaks to RTF paragraph markers
                    if (!string.IsNullOrWhiteSpace(item.Title))
                    {
                        // This runs before the cache lookup, so the cache keys are the converted
                        // text: a title with a line break between A and B becomes "A\par B", and
                        // that string is looked up and saved. Items left untranslated after an API
                        // error keep the conversion too.
                        item.Title = item.Title.Replace("\n", "\\par ");
                    }
                    if (!string.IsNullOrWhiteSpace(item.Description))
                    {
                        item.Description = item.Description.Replace("\n", "\\par ");
                    }

                    // Try to load from cache first for both Title and Description
                    var cachedTitle = !string.IsNullOrWhiteSpace(item.Title)
                        ? await _cacheService.GetCachedTranslationAsync(recordSetIdForTranslation, item.Title, targetLanguage)
                        : null;

                    var cachedDesc = !string.IsNullOrWhiteSpace(item.Description)
                        ? await _cacheService.GetCachedTranslationAsync(recordSetIdForTranslation, item.Description, targetLanguage)
                        : null;

                    // If we have adequate cached translations, use them
                    if (cachedTitle != null && (string.IsNullOrWhiteSpace(item.Description) || cachedDesc != null))
                    {
                        if (cachedTitle != null)
                        {
                            item.Title = cachedTitle;
                            cacheHits++;
                            itemChanged = true;
                        }
                        if (cachedDesc != null)
                        {
                            item.Description = cachedDesc;
                            cacheHits++;
                            itemChanged = true;
                        }
                        _logger.LogInformation("[TranslationStep] ✅ Cache complet pour cet item");
                        // Items served fully from cache are counted here, since they skip the
                        // itemChanged count at the end of the loop.
                        if (itemChanged) translatedCount++;
                        continue;
                    }

                    // Skip translation if both title and description are empty
                    if (string.IsNullOrWhiteSpace(item.Title) && string.IsNullOrWhiteSpace(item.Description))
                    {
                        // Items with no text at all are left untouched and are not counted.
                        continue;
                    }

                    try
                    {
                        // ============================================================
                        // Use combined translation for Title + Description
                        // ============================================================
                        {
                            // Translation needed - Use COMBINED translation for Title + Description
                            _logger.LogInformation("[TranslationStep] 🌐 Appel API COMBINÉ title+description");

                            var combinedContext = new TranslationContext
                            {
                                IsDigitalSignage = true,
                                MaxLength = 150 // For Title truncation detection
                            };

                            // *** SINGLE API CALL FOR BOTH TITLE AND DESCRIPTION ***
                            var (translatedTitle, translatedDesc) = await _translationService.TranslateTitleAndDescriptionAsync(
                                item.Title ?? "",
                                item.Description ?? "",
                                targetLanguage,
                                combinedContext
                            );

                            // Save Title to cache (always)
                            if (!string.IsNullOrWhiteSpace(item.Title))
                            {
                                // Each non-blank original is saved with its translation under the
                                // record set and target language, so the same text takes the cache
                                // path above on a later run.
                                await _cacheService.SaveTranslationAsync(
                                    recordSetIdForTranslation,
                                    item.Title,
                                    translatedTitle,
                                    sourceLanguage,
                                    targetLanguage
                                );
                                item.Title = translatedTitle;
                                itemChanged = true;
                            }

                            // Save Description to cache (can be empty if Claude detected title==description)
                            if (!string.IsNullOrWhiteSpace(item.Description))
                            {
                                await _cacheService.SaveTranslationAsync(
                                    recordSetIdForTranslation,
                                    item.Description,
                                    translatedDesc,
                                    sourceLanguage,
                                    targetLanguage
                                );
                                // An empty result still replaces the description and so clears it;
                                // the XML update below then writes an empty Description element
                                // for that item.
                                item.Description = translatedDesc;
                                itemChanged = true;

                                // Log if Description was cleared because Claude detected title==description
                                if (string.IsNullOrWhiteSpace(translatedDesc))
                                {
                                    duplicatesAvoided++;
                                    _logger.LogInformation("[TranslationStep] 🎯 Claude a détecté title==description, description vidée");
                                }
                            }

                            // This counter grows only after both saves have finished. An exception
                            // from the call or from a save jumps to the catch instead, and a field
                            // already replaced keeps its translation and still makes the item
                            // count as translated.
                            apiCalls++;
                            _logger.LogInformation("[TranslationStep] ✅ Title+Description traduits en 1 appel API");
                        }
                    }
                    catch (Exception ex)
                    {
                        apiErrors++;
                        _logger.LogError(ex, "[TranslationStep] ❌ ERREUR API lors de la traduction combinée - Type: {ExType}, Message: {ExMsg}",
                            ex.GetType().Name, ex.Message);
                        // Continue processing other items even if one fails
                    }

                    // Counts items changed on the API path; cache-hit items are counted before
                    // they exit the loop early.
                    if (itemChanged) translatedCount++;
                }

                // Update the TransformedXml with translated content
                if (translatedCount > 0 && !string.IsNullOrEmpty(context.TransformResult?.TransformedXml))
                {
                    try
                    {
                        _logger.LogInformation("[TranslationStep] 🔄 Mise à jour du XML avec les {Count} items traduits", translatedCount);

                        // Parse the existing XML
                        var xmlDoc = System.Xml.Linq.XDocument.Parse(context.TransformResult.TransformedXml);
                        var itemElements = xmlDoc.Root?.Element("Items")?.Elements("Item")?.ToList();

                        // Items are matched to the Items/Item elements by position, and only when
                        // the two counts agree. For example, 10 elements against 9 items leaves
                        // the whole XML unchanged and logs a warning.
                        if (itemElements != null && itemElements.Count == context.TransformResult.Items.Count)
                        {
                            // Update each Item element with translated content
                            for (int i = 0; i < itemElements.Count; i++)
                            {
                                var xmlItem = itemElements[i];
                                var translatedItem = context.TransformResult.Items[i];

                                // Update Title element
                                var titleElement = xmlItem.Element("Title");
                                // An empty title never overwrites the element. The description is
                                // always written, with null becoming an empty string, so cleared
                                // descriptions show up empty in the XML.
                                if (titleElement != null && !string.IsNullOrEmpty(translatedItem.Title))
                                {
                                    titleElement.Value = translatedItem.Title;
                                }

                                // Update Description element
                                var descElement = xmlItem.Element("Description");
                                if (descElement != null)
                                {
                                    descElement.Value = translatedItem.Description ?? "";
                                }
                            }

                            // Save the updated XML back to TransformResult
                            var updatedXml = xmlDoc.ToString();
                            // XDocument.ToString serializes without the XML declaration, so the
                            // stored string no longer has one even if the input did.
                            context.TransformResult.TransformedXml = updatedXml;

                            _logger.LogInformation("[TranslationStep] ✅ XML mis à jour avec succès ({Length} caractères)", updatedXml.Length);

                            // Log the specific translated content for debugging
                            var frenchIndicator = targetLanguage == "fr" ? "sommes" : "are";
                            if (updatedXml.Contains(frenchIndicator))
                            {
                                _logger.LogInformation("[TranslationStep] 🎯 Confirmation: XML contient du texte traduit");
                            }
                        }
                        else
                        {
                            _logger.LogWarning("[TranslationStep] ⚠️ Nombre d'items XML ({XmlCount}) != Items traduits ({ItemsCount})",
                                itemElements?.Count ?? 0, context.TransformResult.Items.Count);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[TranslationStep] ❌ Erreur lors de la mise à jour du XML - le XML original sera conservé");
                        // Don't fail the step, just log the error and continue with original XML
                    }
                }

                // Store translation stats in context
                context.SetStepData("TranslationStats", new
                {
                    TotalItems = context.TransformResult.Items.Count,
                    TranslatedItems = translatedCount,
                    CacheHits = cacheHits,
                    ApiCalls = apiCalls,
                    DuplicatesAvoided = duplicatesAvoided,
                    SourceLanguage = sourceLanguage,
                    TargetLanguage = targetLanguage
                });

                stopwatch.Stop();

                _logger.LogWarning("[TranslationStep] 🏁 TRADUCTION TERMINÉE - {Translated}/{Total} items traduits, {CacheHits} cache hits, {ApiCalls} appels API, {Duplicates} duplications évitées, {ApiErrors} erreurs API",
                    translatedCount, context.TransformResult.Items.Count, cacheHits, apiCalls, duplicatesAvoided, apiErrors);

                context.LogStepEnd(nameof(TranslationStep), new Dictionary<string, object>
                {
                    { "itemsProcessed", context.TransformResult.Items.Count },
                    { "itemsTranslated", translatedCount },
                    { "cacheHits", cacheHits },
                    { "apiCalls", apiCalls },
                    { "duplicatesAvoided", duplicatesAvoided },
                    { "sourceLanguage", sourceLanguage },
                    { "targetLanguage", targetLanguage }
                });

                // The placeholders are filled in the order translated, total, cache hits and API
                // calls, so a localized text has to use only indices 0 to 3. A higher index throws
                // and ends in the catch below.
                return new StepResult
                {
                    Success = true,
                    Message = string.Format(
                        _localizationService.GetStringOrDefault("RSS.Pipeline.Translation.Success",
                            "Translation successful - {0}/{1} items translated ({2} cache hits, {3} API calls)"),
                        translatedCount,
                        context.TransformResult.Items.Count,
                        cacheHits,
                        apiCalls),
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Translation] Erreur lors de la traduction");
                // An unexpected error adds a warning to the context and still returns Success
                // true. Item texts already changed before the error keep their new values.
                context.Warnings.Add(string.Format(
                    _localizationService.GetStringOrDefault("RSS.Pipeline.Translation.Error", "Translation error: {0}"),
                    ex.Message));

                context.LogStepEnd(nameof(TranslationStep), success: false, error: $"Translation error but continuing: {ex.Message}");

                // Non bloquant - continue même si erreur
                return new StepResult
                {
                    Success = true,
                    Message = string.Format(
                        _localizationService.GetStringOrDefault("RSS.Pipeline.Translation.PartialError",
                            "Translation error - Using original content: {0}"),
                        ex.Message),
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
        }
    }
}
