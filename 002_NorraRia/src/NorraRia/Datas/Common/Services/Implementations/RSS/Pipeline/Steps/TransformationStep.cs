/*
 * Implements one stage of the RSS processing pipeline: it reads the XML already placed in the
 * shared context, sends it to the transform service, and writes the result, statistics and preview
 * data back into that context. Before and after the transform it logs details about enclosures,
 * items and media. It is skipped in ValidateOnly mode. A missing input, a reported transform
 * failure and a thrown exception each produce a failed StepResult, but only the reported failure
 * lets the pipeline continue.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Étape de transformation RSS
    /// </summary>
    public class TransformationStep : IRssProcessingStep
    {
        /// <summary>
        /// Performs the actual conversion; this step only prepares its request and stores what it
        /// returns.
        /// </summary>
        private readonly IRssTransformService _transformService;
        /// <summary>
        /// Supplies the result messages, with English defaults used when a key has no localized
        /// text.
        /// </summary>
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<TransformationStep> _logger;
        
        /// <summary>
        /// Label reported to the pipeline, separate from the nameof value passed to LogStepStart
        /// and LogStepEnd.
        /// </summary>
        public string StepName => "RSS Transformation";
        public int Order => 4;
        
        public TransformationStep(
            IRssTransformService transformService,
            ILocalizationService localizationService,
            ILogger<TransformationStep> logger)
        {
            // Each dependency is checked here, so the rest of the class uses the fields without
            // null tests.
            _transformService = transformService ?? throw new ArgumentNullException(nameof(transformService));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        /// <summary>
        /// Vérifie si l'étape peut être sautée
        /// </summary>
        public bool CanSkip(RssProcessingContext context)
        {
            // Ne jamais skip la transformation en mode normal ou preview
            // Skip seulement en mode validation seule
            return context.Request.Mode == ProcessingMode.ValidateOnly;
        }
        
        /// <summary>
        /// Exécute la transformation
        /// </summary>
        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            // Started before any work, so the exception path also reports the time spent up to the
            // failure.
            var stopwatch = Stopwatch.StartNew();
            // Paired with LogStepEnd on the later exits, but this call is made before the content
            // check, whose early return does not call LogStepEnd.
            context.LogStepStart(nameof(TransformationStep), null);
            
            try
            {
                // Depends on an earlier step having filled ProcessedContent; when it is null or
                // empty, the step returns before the service is called.
                _logger.LogInformation("[TransformStep] Début transformation RSS");
                
                // Vérifier que nous avons le contenu traité
                if (string.IsNullOrEmpty(context.ProcessedContent))
                {
                    _logger.LogError("[TransformStep] Aucun contenu traité disponible dans le contexte");
                    // Unlike the other failures, this result sets no ErrorCode and no elapsed
                    // time.
                    return new StepResult
                    {
                        Success = false,
                        Message = "Contenu XML non disponible"
                    };
                }
                
                // Créer la requête de transformation
                var transformRequest = new TransformRequest
                {
                    SourceXml = context.ProcessedContent,
                    Mapping = context.Mapping,
                    SourceType = context.Mapping?.FeedType ?? "rss",
                    Mode = context.Request.Mode,
                    Options = new TransformOptions
                    {
                        MaxItems = context.Request.MaxItems,
                        ValidateOutput = context.Request.Mode != ProcessingMode.Preview
                    }
                };
                
                // DEBUG: Analyser enclosures dans le XML avant transformation
                try
                {
                    // Parses the XML separately from the transform service and only for logging;
                    // any parse error is caught below and logged as a warning, so it never stops
                    // the step.
                    var xdocDebug = System.Xml.Linq.XDocument.Parse(context.ProcessedContent);
                    // Matches only elements named enclosure that have no namespace, anywhere in
                    // the document.
                    var enclosuresDebug = xdocDebug.Descendants("enclosure").ToList();
                    _logger.LogInformation("[TransformStep] DEBUG: Avant transformation - {Count} enclosures trouvées dans le XML", enclosuresDebug.Count);
                    
                    if (enclosuresDebug.Any())
                    {
                        var firstEnclosure = enclosuresDebug.First();
                        var urlValue = firstEnclosure.Attribute("url")?.Value;
                        var typeValue = firstEnclosure.Attribute("type")?.Value;
                        // A URL is cut to its first 100 characters and "..." is always appended,
                        // so a 250-character URL logs 100 characters plus "...", and a
                        // 40-character one logs all 40 plus "...".
                        _logger.LogInformation("[TransformStep] DEBUG: Premier enclosure - URL: {Url}, Type: {Type}", 
                            urlValue != null ? urlValue.Substring(0, Math.Min(100, urlValue.Length)) + "..." : "NULL", typeValue);
                    }
                }
                catch (Exception debugEx)
                {
                    _logger.LogWarning(debugEx, "[TransformStep] DEBUG: Erreur analyse XML enclosures");
                }

                // Exécuter la transformation
                var transformResult = await _transformService.TransformAsync(transformRequest);
                
                // Stopped straight after the service returns, so TransformTimeMs and every later
                // ElapsedMilliseconds value cover the time up to the transform and exclude the
                // logging that follows.
                stopwatch.Stop();
                context.Statistics.TransformTimeMs = stopwatch.ElapsedMilliseconds;
                
                // DEBUG: Vérifier ce qui est retourné par le service
                if (transformResult.Success)
                {
                    // These checks only log. Any() and First() assume Items and MediaItems are not
                    // null on a successful result.
                    if (transformResult.Items.Any())
                    {
                        _logger.LogInformation("[TransformStep] DEBUG: Après transformation - {Count} items créés", transformResult.Items.Count);

                        var firstItem = transformResult.Items.First();
                        _logger.LogInformation("[TransformStep] DEBUG: Premier item - Title: {Title}",
                            firstItem.Title);

                        // DEBUG: Afficher les propriétés de l'objet RssItem
                        var itemType = firstItem.GetType();
                        // Lists the public properties of the first item's runtime type by
                        // reflection.
                        var propertyNames = string.Join(", ", itemType.GetProperties().Select(p => p.Name));
                        _logger.LogInformation("[TransformStep] DEBUG: Propriétés de RssItem: {Properties}", propertyNames);
                    }

                    if (transformResult.MediaItems.Any())
                    {
                        _logger.LogInformation("[TransformStep] DEBUG: {Count} MediaItems trouvés dans TransformResult",
                            transformResult.MediaItems.Count);
                        var firstMedia = transformResult.MediaItems.First();
                        _logger.LogInformation("[TransformStep] DEBUG: Premier MediaItem - URL: {Url}",
                            firstMedia.Url != null ? firstMedia.Url.Substring(0, Math.Min(100, firstMedia.Url.Length)) + "..." : "NULL");
                    }
                }
                
                // A failure reported by the service is handled here rather than thrown, so it does
                // not reach the catch block.
                if (!transformResult.Success)
                {
                    // Appends the service's errors to the shared list, so later steps and the
                    // caller can see them.
                    context.Errors.AddRange(transformResult.Errors);
                    _logger.LogError("[TransformStep] Échec transformation: " + 
                        string.Join(", ", transformResult.Errors));
                    
                    // Stocker quand même le résultat pour debug
                    context.TransformResult = transformResult;
                    // Records the failure together with the joined error text, for example "a, b"
                    // for two errors.
                    context.LogStepEnd(nameof(TransformationStep), null, false, string.Join(", ", transformResult.Errors));
                    
                    // ContinuePipeline is true here, so a reported transform failure does not stop
                    // later steps, whereas an exception below does.
                    return new StepResult
                    {
                        Success = false,
                        Message = _localizationService.GetStringOrDefault("RSS.Pipeline.Transform.Failed", "RSS transformation error"),
                        ErrorCode = "TRANSFORM_FAILED",
                        ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                        ContinuePipeline = true
                    };
                }
                
                // Stocker le résultat de transformation directement dans le contexte
                context.TransformResult = transformResult;

                // Mettre à jour les statistiques
                context.Statistics.ItemsProcessed = transformResult.Items.Count;
                // MediaDownloaded is set to the count of media items returned by the transform.
                context.Statistics.MediaDownloaded = transformResult.MediaItems.Count;

                _logger.LogWarning($"[DEBUG TransformStep] Stats définies - ItemsProcessed: {context.Statistics.ItemsProcessed}, " +
                    $"Items.Count: {transformResult.Items.Count}");
                
                // Si en mode aperçu, conserver les éléments d'aperçu
                if (context.Request.Mode == ProcessingMode.Preview)
                {
                    // Preview mode stores the transformed items under the key "PreviewItems" for
                    // later use through the context.
                    context.SetStepData("PreviewItems", transformResult.Items);
                }
                
                _logger.LogInformation($"[TransformStep] Transformation réussie - {transformResult.Items.Count} items, " +
                    $"{transformResult.MediaItems.Count} médias");

                // Marks the step as succeeded with no error text.
                context.LogStepEnd(nameof(TransformationStep), null, true, null);

                // The item count fills {0}, so with the default text 12 items give "Transformation
                // successful - 12 items".
                return new StepResult
                {
                    Success = true,
                    Message = string.Format(
                        _localizationService.GetStringOrDefault("RSS.Pipeline.Transform.Success", "Transformation successful - {0} items"),
                        transformResult.Items.Count),
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Catches anything thrown by the context, the service or the logging, including
                // the null input check on the service result.
                _logger.LogError(ex, "[TransformStep] Erreur lors de la transformation");
                // Records the exception message as the step's error.
                context.LogStepEnd(nameof(TransformationStep), null, false, ex.Message);
                
                // ContinuePipeline is false, so an exception ends the pipeline; the message embeds
                // ex.Message through {0}.
                return new StepResult
                {
                    Success = false,
                    Message = string.Format(
                        _localizationService.GetStringOrDefault("RSS.Pipeline.Transform.Error", "Transformation error: {0}"),
                        ex.Message),
                    ErrorCode = "TRANSFORM_ERROR",
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                    ContinuePipeline = false
                };
            }
        }
    }
}
