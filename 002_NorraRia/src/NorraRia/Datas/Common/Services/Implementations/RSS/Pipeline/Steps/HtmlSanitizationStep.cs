/*
 * Runs the content sanitizer over item titles and descriptions in a transformed feed, both in the
 * transformed XML text and in the item objects that carry the same data. The XML is parsed, each
 * Title or Description child of an Item is replaced when sanitizing changes it, and the document
 * is written back as text with its declaration. Only changed XML fields are counted in the result
 * message.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Content;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps
{
    /// <summary>
    /// Nettoyage du HTML des titres et descriptions transformés
    /// </summary>
    public class HtmlSanitizationStep : IRssProcessingStep
    {
        private readonly IContentSanitizer _sanitizer;
        private readonly ILogger<HtmlSanitizationStep> _logger;

        public string StepName => "HTML Sanitization";

        /// <summary>
        /// Même rang que la traduction : l'orchestrateur la place juste avant.
        /// </summary>
        public int Order => 5;

        public HtmlSanitizationStep(IContentSanitizer sanitizer, ILogger<HtmlSanitizationStep> logger)
        {
            _sanitizer = sanitizer;
            _logger = logger;
        }

        /// <summary>
        /// Skipped in validation-only mode and when there is no transformed XML; the
        /// null-conditional also covers a missing TransformResult.
        /// </summary>
        public bool CanSkip(RssProcessingContext context) =>
            context.Request.Mode == ProcessingMode.ValidateOnly || string.IsNullOrEmpty(context.TransformResult?.TransformedXml);

        public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            context.LogStepStart(nameof(HtmlSanitizationStep));

            var doc = XDocument.Parse(context.TransformResult.TransformedXml);
            var cleaned = 0;
            // Only direct children of Item elements named Title or Description are visited; for
            // example three items where one title changes gives "1 fields sanitized".
            foreach (var element in doc.Descendants("Item").Elements().Where(e => e.Name.LocalName is "Title" or "Description"))
            {
                var sanitized = await _sanitizer.SanitizeHtmlAsync(element.Value);
                if (sanitized != element.Value)
                {
                    element.Value = sanitized;
                    cleaned++;
                }
            }

            // The item objects are sanitized apart from the XML so both forms end up alike;
            // changes made here are not added to the count.
            foreach (var item in context.TransformResult.Items)
            {
                item.Title = await _sanitizer.SanitizeHtmlAsync(item.Title);
                item.Description = await _sanitizer.SanitizeHtmlAsync(item.Description);
            }

            // The declaration is prefixed by hand because XDocument.ToString leaves it out; if the
            // document has none, the text begins with a line break.
            context.TransformResult.TransformedXml = doc.Declaration + Environment.NewLine + doc;
            _logger.LogInformation("[SanitizationStep] {Count} champs nettoyés", cleaned);
            context.LogStepEnd(nameof(HtmlSanitizationStep));
            return new StepResult { Success = true, Message = $"{cleaned} fields sanitized", ElapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
    }
}
