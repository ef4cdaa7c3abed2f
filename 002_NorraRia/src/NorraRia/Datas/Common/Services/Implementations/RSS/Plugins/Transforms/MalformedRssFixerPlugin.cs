using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Transforms
{
    /// <summary>
    /// Plugin intelligent pour corriger automatiquement les flux RSS mal formés
    /// </summary>
    public class MalformedRssFixerPlugin : IRssTransformPlugin
    {
        public string PluginId => "malformed-rss-fixer";
        public string Name => "Malformed RSS Fixer";
        public string Description => "Corrige les problèmes courants dans les flux RSS mal formés (double encodage, dates invalides, champs manquants)";
        public string Version => "1.0.0";
        public int Priority => 200;
        public bool IsEnabled => true;

        // Patterns pour détecter les problèmes courants (compilés une fois pour les performances)
        private static readonly Regex RFC822_PATTERN = new Regex(
            @"^(Mon|Tue|Wed|Thu|Fri|Sat|Sun),\s\d{1,2}\s(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\s\d{4}\s\d{2}:\d{2}:\d{2}\s(GMT|UT|[ECMP][SD]T|[A-IK-Z]|[+-]\d{4})$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        private static readonly string[] COMMON_DATE_FORMATS = new[]
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss",
            "dd-MM-yyyy HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss.fffzzz"
        };

        public bool CanTransform(XDocument document, string sourceUrl)
        {
            if (document?.Root == null)
                return false;

            try
            {
                // Détecter si le document a des problèmes de formatage
                var problemsFound = 0;

                // 1. Vérifier le double encodage HTML
                var allText = document.ToString();
                // This searches the serialized text. A value that already holds "&lt;" is written
                // out as "&amp;lt;", so these hits mean entities survived one round of decoding.
                if (allText.Contains("&amp;lt;") || allText.Contains("&amp;gt;") || 
                    allText.Contains("&amp;quot;") || allText.Contains("&amp;amp;"))
                {
                    problemsFound++;
                }

                // 2. Vérifier les dates mal formatées
                var dateElements = document.Descendants()
                    .Where(e => e.Name.LocalName == "pubDate" || 
                               e.Name.LocalName == "lastBuildDate" || 
                               e.Name.LocalName == "date")
                    .Take(5); // Échantillonner pour les performances

                foreach (var dateElem in dateElements)
                {
                    if (!string.IsNullOrWhiteSpace(dateElem.Value) && 
                        !IsValidRfc822Date(dateElem.Value))
                    {
                        problemsFound++;
                        break; // Un seul problème suffit pour déclencher la correction
                    }
                }

                // 3. Vérifier les éléments manquants critiques
                var channel = document.Root.Element("channel");
                // The channel is looked up only as a direct child of the root. Documents without
                // that layout skip the channel checks.
                if (channel != null)
                {
                    // Channel title manquant
                    if (string.IsNullOrWhiteSpace(channel.Element("title")?.Value))
                        problemsFound++;
                    
                    // Channel link manquant
                    if (string.IsNullOrWhiteSpace(channel.Element("link")?.Value))
                        problemsFound++;

                    // Channel description manquante
                    if (string.IsNullOrWhiteSpace(channel.Element("description")?.Value))
                        problemsFound++;
                }

                // 4. Vérifier les items incomplets
                var items = document.Descendants("item")
                    .Where(item => string.IsNullOrWhiteSpace(item.Element("title")?.Value) ||
                                   string.IsNullOrWhiteSpace(item.Element("description")?.Value))
                    .Take(1); // Un seul item incomplet suffit
                if (items.Any())
                {
                    problemsFound++;
                }

                // Appliquer la transformation si des problèmes sont détectés
                return problemsFound > 0;
            }
            catch
            {
                // En cas d'erreur dans la détection, tenter la transformation
                return true;
            }
        }

        public async Task<RssTransformResult> TransformAsync(XDocument document, RssTransformContext context)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var fixesApplied = 0;
            var warnings = new List<string>();

            try
            {
                // Cancellation is only checked here, before any work. It is rethrown below rather
                // than turned into a failure result.
                context.CancellationToken.ThrowIfCancellationRequested();

                // The steps run on a copy, so on failure the caller's document is left as it was.
                // Their order matters. Channel fields are filled first. Decoding runs before item
                // repair, so titles taken from descriptions are already decoded. Whitespace
                // cleanup runs last, so it also trims text added by the earlier steps.
                var fixedDocument = new XDocument(document); // Travailler sur une copie

                // 1. Corriger les éléments channel manquants
                fixesApplied += FixChannelRequiredFields(fixedDocument, warnings);

                // 2. Corriger le double encodage HTML
                fixesApplied += FixDoubleEncodedHtml(fixedDocument, warnings);

                // 3. Corriger les dates invalides
                fixesApplied += FixInvalidDates(fixedDocument, warnings);

                // 4. Corriger les items incomplets
                fixesApplied += FixIncompleteItems(fixedDocument, warnings);

                // 5. Corriger les URLs relatives
                fixesApplied += FixRelativeUrls(fixedDocument, context.SourceUrl, warnings);

                // 6. Nettoyer les espaces superflus
                fixesApplied += CleanWhitespace(fixedDocument, warnings);

                var result = RssTransformResult.CreateSuccess(fixedDocument);
                result.TransformDurationMs = stopwatch.ElapsedMilliseconds;
                result.Metadata["fixesApplied"] = fixesApplied;
                // This counts warning lines, not problems. Each step adds one summary line, and
                // invalid dates add one line each.
                result.Metadata["problemsDetected"] = warnings.Count;
                result.Warnings = warnings;

                context.Logger?.LogInformation(
                    "RSS mal formé corrigé: {Fixes} corrections appliquées en {Duration}ms pour {Url}",
                    fixesApplied, stopwatch.ElapsedMilliseconds, context.SourceUrl);

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                context.Logger?.LogError(ex, "Erreur lors de la correction du RSS mal formé");
                return RssTransformResult.CreateFailure($"Erreur de correction: {ex.Message}");
            }
        }

        private int FixChannelRequiredFields(XDocument document, List<string> warnings)
        {
            int fixes = 0;
            // Only a direct child "channel" of the root is handled. Otherwise nothing is added and
            // zero is returned.
            var channel = document.Root?.Element("channel");
            
            if (channel == null)
                return fixes;

            // Ajouter le titre du channel manquant
            if (string.IsNullOrWhiteSpace(channel.Element("title")?.Value))
            {
                SetOrAddChild(channel, "title", "Sans titre");
                warnings.Add("Titre du channel manquant - ajouté 'Sans titre'");
                fixes++;
            }

            // Ajouter le lien du channel manquant
            if (string.IsNullOrWhiteSpace(channel.Element("link")?.Value))
            {
                // Essayer de récupérer depuis atom:link ou autre élément
                var altLink = channel.Elements()
                    .Where(e => e.Name.LocalName == "link" && e.Attribute("href") != null)
                    .Select(e => e.Attribute("href")?.Value)
                    .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));

                if (!string.IsNullOrWhiteSpace(altLink))
                {
                    SetOrAddChild(channel, "link", altLink);
                }
                else
                {
                    SetOrAddChild(channel, "link", "http://example.com"); // Valeur par défaut
                }
                warnings.Add("Lien du channel manquant - ajouté valeur par défaut");
                fixes++;
            }

            // Ajouter une description si manquante
            if (string.IsNullOrWhiteSpace(channel.Element("description")?.Value))
            {
                // This reads the title after the earlier step, so a title added there is used.
                // With none, the result is "Flux RSS: Sans titre".
                var title = channel.Element("title")?.Value ?? "Sans titre";
                SetOrAddChild(channel, "description", $"Flux RSS: {title}");
                warnings.Add("Description du channel manquante - générée depuis le titre");
                fixes++;
            }

            return fixes;
        }

        private int FixDoubleEncodedHtml(XDocument document, List<string> warnings)
        {
            int fixes = 0;
            // Only leaf elements are decoded. Text inside elements that have children is left
            // alone.
            var elementsWithText = document.Descendants()
                .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value));

            foreach (var element in elementsWithText)
            {
                var originalValue = element.Value;
                
                // Détecter et corriger le double encodage HTML
                var decodedValue = originalValue;
                // Decoding repeats until the text stops changing, at most three times. A Value of
                // "&amp;amp;lt;b&amp;amp;gt;" becomes "&amp;lt;b&amp;gt;", then "&lt;b&gt;", then
                // "<b>".
                var maxIterations = 3; // Éviter les boucles infinies
                var iteration = 0;
                string previousValue;

                do
                {
                    previousValue = decodedValue;
                    decodedValue = WebUtility.HtmlDecode(decodedValue);
                    iteration++;
                } while (decodedValue != previousValue && iteration < maxIterations);

                if (decodedValue != originalValue)
                {
                    // Si le contenu ressemble à du HTML après décodage, le marquer comme CDATA
                    if (decodedValue.Contains("<") && decodedValue.Contains(">"))
                    {
                        // Decoded markup is stored as CDATA, so it serializes as "<b>" and not as
                        // re-escaped "&lt;b&gt;".
                        element.ReplaceNodes(new XCData(decodedValue));
                    }
                    else
                    {
                        element.Value = decodedValue;
                    }
                    fixes++;
                }
            }

            if (fixes > 0)
                warnings.Add($"Corrigé {fixes} éléments avec double encodage HTML");

            return fixes;
        }

        /// <summary>
        /// Every pubDate or lastBuildDate element in any namespace is checked, not only the five
        /// sampled during detection. Date elements keep their own ISO form and are left as is.
        /// </summary>
        private int FixInvalidDates(XDocument document, List<string> warnings)
        {
            int fixes = 0;
            var dateElements = document.Descendants()
                .Where(e => e.Name.LocalName == "pubDate" || 
                           e.Name.LocalName == "lastBuildDate" || 
                           e.Name.LocalName == "date");

            foreach (var dateElement in dateElements)
            {
                var dateStr = dateElement.Value;
                if (string.IsNullOrWhiteSpace(dateStr) || dateElement.Name.LocalName == "date" || IsValidRfc822Date(dateStr))
                    continue;

                // Tenter de corriger la date
                var fixedDate = TryParseAndConvertToRfc822(dateStr);
                if (!string.IsNullOrEmpty(fixedDate))
                {
                    dateElement.Value = fixedDate;
                    fixes++;
                }
                else
                {
                    // Date complètement invalide - utiliser maintenant
                    dateElement.Value = DateTime.UtcNow.ToString("r"); // RFC822 format
                    warnings.Add($"Date invalide '{dateStr}' remplacée par la date actuelle");
                    fixes++;
                }
            }

            if (fixes > 0)
                warnings.Add($"Corrigé {fixes} dates mal formatées");

            return fixes;
        }

        private int FixIncompleteItems(XDocument document, List<string> warnings)
        {
            int fixes = 0;
            // The list is taken up front because title, description and guid children are added to
            // items while looping.
            var items = document.Descendants("item").ToList();

            foreach (var item in items)
            {
                // Corriger les titres manquants
                var titleElem = item.Element("title");
                // A missing title is taken first from the description's text, and the fixed text
                // is used otherwise. An existing empty element is reused, so no second title is
                // added.
                if (titleElem == null || string.IsNullOrWhiteSpace(titleElem.Value))
                {
                    // Essayer de récupérer depuis description ou générer
                    var description = item.Element("description")?.Value;
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        var title = ExtractTitleFromDescription(description);
                        if (titleElem == null)
                        {
                            item.Add(new XElement("title", title));
                        }
                        else
                        {
                            titleElem.Value = title;
                        }
                        fixes++;
                    }
                    else
                    {
                        if (titleElem == null)
                        {
                            item.Add(new XElement("title", "Article sans titre"));
                        }
                        else
                        {
                            titleElem.Value = "Article sans titre";
                        }
                        fixes++;
                    }
                }

                // Corriger les descriptions manquantes
                var descElem = item.Element("description");
                if (descElem == null || string.IsNullOrWhiteSpace(descElem.Value))
                {
                    // This reads the title again, so a title generated just above also becomes the
                    // description. When both fields were empty, the description therefore holds
                    // the fixed text.
                    var title = item.Element("title")?.Value;
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        if (descElem == null)
                        {
                            item.Add(new XElement("description", new XCData(title)));
                        }
                        else
                        {
                            descElem.ReplaceNodes(new XCData(title));
                        }
                        fixes++;
                    }
                }

                // S'assurer qu'il y a un GUID
                if (item.Element("guid") == null && item.Element("link") != null)
                {
                    var link = item.Element("link")?.Value;
                    if (!string.IsNullOrWhiteSpace(link))
                    {
                        item.Add(new XElement("guid", link));
                        fixes++;
                    }
                }
            }

            if (fixes > 0)
                warnings.Add($"Complété {fixes} champs manquants dans les items");

            return fixes;
        }

        private int FixRelativeUrls(XDocument document, string sourceUrl, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl))
                return 0;

            int fixes = 0;
            try
            {
                // An unparsable or relative source URL throws here. The outer catch then returns
                // zero and no links are changed.
                var baseUri = new Uri(sourceUrl);
                var urlElements = document.Descendants()
                    .Where(e => e.Name.LocalName == "link" || e.Name.LocalName == "url" || 
                               (e.Name.LocalName == "enclosure" && e.Attribute("url") != null));

                foreach (var urlElement in urlElements)
                {
                    string url = null;
                    bool isAttribute = false;

                    if (urlElement.Name.LocalName == "enclosure")
                    {
                        url = urlElement.Attribute("url")?.Value;
                        isAttribute = true;
                    }
                    else
                    {
                        url = urlElement.Value;
                    }

                    if (!string.IsNullOrWhiteSpace(url) && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    {
                        try
                        {
                            var absoluteUri = new Uri(baseUri, url);
                            
                            if (isAttribute)
                            {
                                urlElement.SetAttributeValue("url", absoluteUri.ToString());
                            }
                            else
                            {
                                urlElement.Value = absoluteUri.ToString();
                            }
                            fixes++;
                        }
                        catch
                        {
                            // Ignorer les URLs qui ne peuvent pas être résolues
                        }
                    }
                }

                if (fixes > 0)
                    warnings.Add($"Converti {fixes} URLs relatives en URLs absolues");
            }
            catch
            {
                // Ignorer les erreurs du base URI
            }

            return fixes;
        }

        private int CleanWhitespace(XDocument document, List<string> warnings)
        {
            int fixes = 0;
            var elementsWithText = document.Descendants()
                .Where(e => !e.HasElements && !string.IsNullOrEmpty(e.Value));

            foreach (var element in elementsWithText)
            {
                var originalValue = element.Value;
                
                // Nettoyer les espaces multiples et les caractères de contrôle
                var cleaned = originalValue.Trim();
                // \s also matches line breaks, so multi-line text, including HTML placed in CDATA
                // earlier, becomes one line.
                cleaned = Regex.Replace(cleaned, @"\s+", " "); // Espaces multiples -> 1 espace
                // Tab, line feed and carriage return are left out of this class because the
                // collapse above has already turned them into spaces.
                cleaned = Regex.Replace(cleaned, @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", ""); // Caractères de contrôle
                
                if (cleaned != originalValue)
                {
                    // Setting Value replaces the element's nodes with a single text node.
                    element.Value = cleaned;
                    fixes++;
                }
            }

            if (fixes > 0)
                warnings.Add($"Nettoyé les espaces dans {fixes} éléments");

            return fixes;
        }

        #region Helper Methods

        private static void SetOrAddChild(XElement parent, string name, string value)
        {
            var existing = parent.Element(name);
            if (existing == null)
                parent.Add(new XElement(name, value));
            else
                existing.Value = value;
        }

        /// <summary>
        /// A date counts as valid if it fits the pattern or the exact "r" form. The pattern needs
        /// an English day and month, a four-digit year, a two-digit time and an RFC 822 zone
        /// name such as "GMT" or "EST", or a numeric offset.
        /// </summary>
        private bool IsValidRfc822Date(string dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
                return false;

            // Vérifier le format RFC822
            if (RFC822_PATTERN.IsMatch(dateStr))
                return true;

            // Vérifier avec DateTime.TryParseExact pour le format RSS standard
            if (DateTime.TryParseExact(dateStr, "r", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return true;

            return false;
        }

        private string TryParseAndConvertToRfc822(string dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
                return null;

            // Tenter de parser avec les formats communs
            if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedDate))
            {
                return parsedDate.ToUniversalTime().ToString("r");
            }

            // Essayer avec les formats spécifiques
            foreach (var format in COMMON_DATE_FORMATS)
            {
                if (DateTime.TryParseExact(dateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsedDate))
                {
                    return parsedDate.ToUniversalTime().ToString("r");
                }
            }

            return null;
        }

        private string ExtractTitleFromDescription(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return "Article sans titre";

            // Supprimer les balises HTML et décoder les entités
            var cleanText = Regex.Replace(description, @"<.*?>", string.Empty);
            cleanText = WebUtility.HtmlDecode(cleanText);
            
            // Prendre les premiers mots (jusqu'à 10 mots) ou 60 caractères maximum
            var words = cleanText.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // At most ten words are kept. Splitting on these separators drops empty entries, so
            // runs of spaces do not count as words.
            var titleWords = words.Take(10).ToArray();
            var title = string.Join(" ", titleWords);
            
            if (title.Length > 60)
            {
                // 57 characters plus "..." keeps the title at 60 characters.
                title = title.Substring(0, 57) + "...";
            }
            else if (titleWords.Length == 10 && words.Length > 10)
            {
                // An ellipsis is added when exactly ten words fit within 60 characters but more
                // words followed.
                title += "...";
            }
            
            // Text that was only tags or spaces falls back to the fixed title.
            return string.IsNullOrWhiteSpace(title) ? "Article sans titre" : title;
        }

        #endregion
    }
}
