using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Xml
{
    /// <summary>
    /// Parser XML sécurisé contre XXE (XML External Entity) et autres attaques
    /// </summary>
    public class SecureXmlParser : ISecureXmlParser
    {
        /// <summary>
        /// Defence in layers: text pattern checks run before parsing, a reader with DTD processing
        /// prohibited does the parsing, and depth checks run afterwards. Every failure is reported
        /// in the result instead of being thrown.
        /// </summary>
        private readonly ILogger<SecureXmlParser> _logger;
        private const int MaxDocumentSize = 10_000_000; // 10MB
        private const int MaxNestingDepth = 100;
        /// <summary>
        /// Zero, together with DtdProcessing.Prohibit, means no entity expansion can add characters
        /// to the document.
        /// </summary>
        private const int MaxCharactersFromEntities = 0; // Pas d'entités autorisées
        private const int ParsingTimeoutSeconds = 30;

        // Patterns détectant les déclarations DTD et les entités
        private static readonly Regex DtdPattern = new Regex(@"<!(?:DOCTYPE|ENTITY|ELEMENT|ATTLIST|NOTATION)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches named references such as &amp;name;. The five predefined XML entities are
        /// allowed later in DetectSuspiciousContent.
        /// </summary>
        private static readonly Regex EntityPattern = new Regex(@"&(?:[a-zA-Z_:][\w\-\.]*);", RegexOptions.Compiled);
        private static readonly Regex NumericEntityPattern = new Regex(@"&#(?:\d+|x[0-9a-fA-F]+);", RegexOptions.Compiled);
        private static readonly Regex ExternalEntityPattern = new Regex(@"SYSTEM\s+[""'][^""']*[""']|PUBLIC\s+[""'][^""']*[""']\s+[""'][^""']*[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        // Pattern pour détecter les DOCTYPE RSS légitimes
        // RSS 1.0 RDF (DOCTYPE rdf:RDF) et RSS 0.91 (DOCTYPE rss)
        private static readonly Regex LegitimateRssDoctypePattern = new Regex(
            @"<!DOCTYPE\s+rss\s+PUBLIC\s+""-//Netscape[^""]*//DTD RSS[^""]*//EN""|" +  // RSS 0.91
            @"<!DOCTYPE\s+rdf:RDF\s+\[|" +                                                // RSS 1.0 RDF avec DTD externe
            @"<!DOCTYPE\s+rss\s+\[",                                                      // RSS générique avec DTD
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A null logger is rejected because every path logs.
        /// </summary>
        public SecureXmlParser(ILogger<SecureXmlParser> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<SecureXmlResult> ParseAsync(string xmlContent)
        {
            // Runs the synchronous parse on a pool thread. This keeps the caller from blocking but
            // does not add cancellation, and ParsingTimeoutSeconds is not applied anywhere.
            return await Task.Run(() => Parse(xmlContent));
        }

        public SecureXmlResult Parse(string xmlContent)
        {
            var result = new SecureXmlResult
            {
                XmlValidation = new SecurityValidationResult { ValidationType = "XML_PARSING" }
            };

            try
            {
                // xmlContent may be null at this point, so the length is logged as 0 in that case.
                _logger.LogDebug($"[SECURE_XML] Début parsing XML sécurisé - Taille: {xmlContent?.Length ?? 0} caractères");

                // Validation préliminaire
                if (string.IsNullOrWhiteSpace(xmlContent))
                {
                    result.AddError("Contenu XML vide ou null");
                    result.XmlValidation.AddError("EMPTY_XML");
                    return result;
                }

                // Vérifier la taille
                if (xmlContent.Length > MaxDocumentSize)
                {
                    // The limit counts UTF-16 characters, not bytes. The same limit is also
                    // enforced by the reader's MaxCharactersInDocument.
                    result.AddError($"Document XML trop volumineux: {xmlContent.Length} caractères (max: {MaxDocumentSize})");
                    result.XmlValidation.Block("OVERSIZED_DOCUMENT");
                    result.XmlValidation.RiskScore = 8;
                    _logger.LogWarning($"[SECURE_XML] Document XML trop volumineux: {xmlContent.Length} caractères");
                    return result;
                }

                // Détecter les tentatives d'injection avant parsing
                var suspiciousPatterns = DetectSuspiciousContent(xmlContent);
                // Any hit from the pre-scan blocks the document before the reader runs, with risk
                // 10. A single non-predefined named entity outside CDATA is enough to reject it.
                if (suspiciousPatterns.Any())
                {
                    result.SuspiciousElements.AddRange(suspiciousPatterns);
                    result.AddError($"Contenu XML suspect détecté");
                    result.XmlValidation.Block($"SUSPICIOUS_CONTENT: {string.Join(", ", suspiciousPatterns)}");
                    result.XmlValidation.RiskScore = 10;
                    _logger.LogError($"[SECURE_XML] TENTATIVE XXE DÉTECTÉE: {string.Join(", ", suspiciousPatterns)}");
                    return result;
                }

                // PROTECTION XXE PRINCIPALE: Parser sécurisé
                var secureSettings = CreateSecureXmlReaderSettings();
                
                // The "legitimate" RSS DOCTYPE that the pre-scan lets through still reaches a
                // reader with DtdProcessing.Prohibit, so it fails here and is handled in the catch
                // clauses below.
                XDocument document;
                using (var stringReader = new StringReader(xmlContent))
                using (var xmlReader = XmlReader.Create(stringReader, secureSettings))
                {
                    document = XDocument.Load(xmlReader);
                }

                // Validation post-parsing
                var structureValidation = ValidateDocumentStructure(document);
                if (!structureValidation.IsValid)
                {
                    result.AddError("Structure XML invalide après parsing");
                    // Replaces the pre-parse XmlValidation with the post-parse result so that the
                    // blocking reason (depth, missing root) is the one reported.
                    result.XmlValidation = structureValidation;
                    return result;
                }

                // Succès
                result.Document = document;
                result.Success = true;
                // On success the original text is kept as Content along with the parsed document.
                result.Content = xmlContent;
                result.ContentLength = xmlContent.Length;
                result.XmlValidation.IsValid = true;
                result.XmlValidation.RiskScore = 0;

                _logger.LogDebug($"[SECURE_XML] Parsing XML réussi - Éléments: {document.Descendants().Count()}");

            }
            catch (XmlException xmlEx)
            {
                // A prohibited DTD normally surfaces as XmlException, so it lands here as a parse
                // error with risk 3, not in the DTD-specific handler below.
                result.AddError($"Erreur de parsing XML: {xmlEx.Message}");
                result.XmlValidation.AddError($"XML_PARSING_ERROR: {xmlEx.Message}");
                result.XmlValidation.RiskScore = 3;
                _logger.LogWarning(xmlEx, $"[SECURE_XML] Erreur parsing XML");
            }
            catch (InvalidOperationException invEx) when (invEx.Message.Contains("DTD") || invEx.Message.Contains("entity"))
            {
                // Les tentatives d'injection XXE sont bloquées par DtdProcessing.Prohibit
                // MAIS peuvent aussi bloquer des flux RSS légitimes avec DOCTYPE
                
                // Vérifier si c'est un DOCTYPE RSS légitime
                bool isLegitimateRss = xmlContent != null && LegitimateRssDoctypePattern.IsMatch(xmlContent);
                
                // Which DTD handler runs depends on matching text in the exception message, so a
                // change in the wording of framework messages changes the classification.
                if (isLegitimateRss)
                {
                    result.AddError($"DOCTYPE RSS détecté - bloqué par politique de sécurité stricte");
                    result.XmlValidation.Block("RSS_DOCTYPE_BLOCKED_BY_POLICY");
                    result.XmlValidation.RiskScore = 5; // Moins critique car c'est RSS légitime
                    _logger.LogWarning($"[SECURE_XML] DOCTYPE RSS légitime bloqué par DtdProcessing.Prohibit - " +
                        $"Considérer l'utilisation d'un parser RSS spécialisé");
                }
                else
                {
                    result.AddError($"DTD ou entités détectées - bloquées pour sécurité");
                    result.XmlValidation.Block("DTD_OR_ENTITIES_DETECTED");
                    result.XmlValidation.RiskScore = 10;
                    _logger.LogError(invEx, $"[SECURE_XML] TENTATIVE XXE VIA DTD/ENTITÉS");
                }
            }
            catch (Exception ex)
            {
                // Catch-all with risk 5. Exceptions from the depth check would be reported here.
                result.AddError($"Erreur inattendue lors du parsing: {ex.Message}");
                result.XmlValidation.AddError($"UNEXPECTED_ERROR: {ex.Message}");
                result.XmlValidation.RiskScore = 5;
                _logger.LogError(ex, $"[SECURE_XML] Erreur inattendue parsing XML");
            }

            return result;
        }

        public async Task<SecurityValidationResult> ValidateXmlStructureAsync(string xmlContent)
        {
            return await Task.Run(() => ValidateXmlStructure(xmlContent));
        }

        public bool ContainsSuspiciousContent(string xmlContent)
        {
            return DetectSuspiciousContent(xmlContent).Any();
        }

        /// <summary>
        /// Crée des settings XmlReader sécurisés contre XXE
        /// </summary>
        private XmlReaderSettings CreateSecureXmlReaderSettings()
        {
            // Prohibit together with a null resolver stops both DTD processing and resolution of
            // external resources. Comments and processing instructions are kept, so whatever
            // consumes the document sees them.
            return new XmlReaderSettings
            {
                // PROTECTION XXE PRINCIPALE
                DtdProcessing = DtdProcessing.Prohibit,  // Interdit DTD complètement
                XmlResolver = null,                      // Pas de résolution d'entités externes
                
                // Limites de sécurité
                MaxCharactersInDocument = MaxDocumentSize,
                MaxCharactersFromEntities = MaxCharactersFromEntities, // 0 = pas d'entités
                
                // Validation stricte
                ConformanceLevel = ConformanceLevel.Document,
                IgnoreWhitespace = false,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                
                // Sécurité supplémentaire
                CheckCharacters = true,
                CloseInput = true
            };
        }

        /// <summary>
        /// Détecte du contenu XML potentiellement malveillant
        /// </summary>
        private List<string> DetectSuspiciousContent(string xmlContent)
        {
            // Returns labels, not a boolean. An empty list means nothing suspicious, and each
            // entry becomes part of the blocking reason. Both Parse and ContainsSuspiciousContent
            // depend on this list.
            var suspiciousPatterns = new List<string>();

            // When set, the EXTERNAL_ENTITY and ENTITY SYSTEM/PUBLIC checks below are skipped for
            // the whole document, not only for the DOCTYPE line.
            bool hasLegitimateDoctype = false;
            
            // Vérifier DOCTYPE DTD - mais permettre les DOCTYPE RSS légitimes
            if (DtdPattern.IsMatch(xmlContent))
            {
                // Vérifier si c'est un DOCTYPE RSS légitime
                if (LegitimateRssDoctypePattern.IsMatch(xmlContent))
                {
                    // DOCTYPE RSS légitime détecté - on le tolère (RSS 0.91/1.0)
                    hasLegitimateDoctype = true;
                    _logger.LogWarning($"[SECURE_XML] DOCTYPE RSS légitime détecté (RSS 0.91/1.0) - " +
                        $"Continuera le parsing avec prudence");
                    // NE PAS ajouter à suspiciousPatterns - ce type est légitime
                }
                else
                {
                    // DOCTYPE non-RSS détecté - c'est suspect
                    suspiciousPatterns.Add("DTD_DETECTED");
                }
            }

            // Vérifier entités (peut être personnalisées = suspecté)
            // MAIS tolérer les entités numériques HTML dans les CDATA
            var entityMatches = EntityPattern.Matches(xmlContent);
            // Only the five predefined XML entities are accepted outside CDATA. Numeric references
            // are never matched by EntityPattern, so they always pass.
            var safeEntities = new HashSet<string> { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
            
            // Vérifier s'il y a des entités numériques - toujours être tolérant ici
            bool hasNumericEntities = NumericEntityPattern.IsMatch(xmlContent);
            if (hasNumericEntities)
            {
                // Les entités numériques HTML dans les flux RSS sont généralement sûres
                _logger.LogDebug($"[SECURE_XML] Entités numériques HTML détectées (sûres dans CDATA)");
            }
            
            // The CDATA test looks back for the nearest "<![CDATA[" and forward for the next "]]>"
            // after it. Example: for "<![CDATA[a &x; b]]>" the entity index lies between the two
            // markers, so it is ignored.
            foreach (var match in entityMatches.Cast<Match>())
            {
                if (!safeEntities.Contains(match.Value))
                {
                    // Vérifier si cette entité est à l'intérieur d'un CDATA section
                    // CDATA peut légitimement contenir des entités HTML comme &#8211;
                    bool isInsideCDATA = false;
                    int matchIndex = match.Index;
                    
                    // Vérifier si on est à l'intérieur d'une section CDATA
                    int cdataStart = xmlContent.LastIndexOf("<![CDATA[", matchIndex);
                    // If no "]]>" follows, cdataEnd is -1, which is less than matchIndex, so the
                    // entity is still flagged.
                    if (cdataStart >= 0)
                    {
                        int cdataEnd = xmlContent.IndexOf("]]>", cdataStart);
                        if (cdataEnd > matchIndex)
                        {
                            isInsideCDATA = true;
                            _logger.LogDebug($"[SECURE_XML] Entité {match.Value} trouvée dans CDATA - ignorée");
                        }
                    }
                    
                    // Ne logger le suspect que si pas dans CDATA
                    if (!isInsideCDATA)
                    {
                        suspiciousPatterns.Add($"CUSTOM_ENTITY: {match.Value}");
                    }
                }
            }

            // Vérifier entités externes (critique) - mais pas pour les DOCTYPE RSS légitimes
            if (ExternalEntityPattern.IsMatch(xmlContent) && !hasLegitimateDoctype)
            {
                suspiciousPatterns.Add("EXTERNAL_ENTITY_DETECTED");
            }

            // Vérifier mots-clés suspects dans tout le document
            var suspiciousKeywords = new[] { 
                "file://", "http://localhost", "http://127.", "http://192.168."
            };

            // Plain substring test on the raw text, case-insensitive. A feed that merely links to
            // one of these addresses in its content is also blocked.
            foreach (var keyword in suspiciousKeywords)
            {
                if (xmlContent.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    suspiciousPatterns.Add($"SUSPICIOUS_KEYWORD: {keyword}");
                }
            }

            // Pour les DOCTYPE RSS légitimes, ne pas vérifier SYSTEM/PUBLIC dans les DOCTYPE
            // Les RSS légitimes utilisent: <!DOCTYPE rss PUBLIC "..." "...">
            if (!hasLegitimateDoctype)
            {
                // Vérifier SYSTEM et PUBLIC comme mots-clés séparés seulement si pas RSS légitime
                var systemPattern = new Regex(@"<!ENTITY[^>]+SYSTEM", RegexOptions.IgnoreCase);
                // These patterns are created on every call, unlike the static compiled ones above.
                var publicPattern = new Regex(@"<!ENTITY[^>]+PUBLIC", RegexOptions.IgnoreCase);
                
                if (systemPattern.IsMatch(xmlContent))
                {
                    suspiciousPatterns.Add("SUSPICIOUS_KEYWORD: SYSTEM in ENTITY");
                }
                if (publicPattern.IsMatch(xmlContent))
                {
                    suspiciousPatterns.Add("SUSPICIOUS_KEYWORD: PUBLIC in ENTITY");
                }
            }

            return suspiciousPatterns;
        }

        /// <summary>
        /// Validation de la structure XML avant parsing
        /// </summary>
        private SecurityValidationResult ValidateXmlStructure(string xmlContent)
        {
            // Pre-parse sanity check, reached only through ValidateXmlStructureAsync. It never
            // blocks: an unbalanced '<'/'>' count only adds a warning.
            var result = new SecurityValidationResult
            {
                ValidationType = "XML_STRUCTURE"
            };

            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                result.AddError("XML vide");
                return result;
            }

            // Vérifier la structure de base
            if (!xmlContent.TrimStart().StartsWith("<"))
            {
                result.AddError("Le contenu ne commence pas par '<'");
                return result;
            }

            // Vérifier les balises ouvertes/fermées approximatif
            var openTags = xmlContent.Split('<').Length - 1;
            var closeTags = xmlContent.Split('>').Length - 1;
            
            // Example: 10 '<' and 4 '>' differ by 6, which is more than 5, so a warning is added.
            // A difference of 5 or less is accepted silently. IsValid is still set to true in both
            // cases.
            if (Math.Abs(openTags - closeTags) > 5) // Tolérance pour entités auto-fermées
            {
                result.AddWarning("Déséquilibre possible des balises XML");
            }

            result.IsValid = true;
            result.RiskScore = 0;
            return result;
        }

        /// <summary>
        /// Validation de la structure du document après parsing
        /// </summary>
        private SecurityValidationResult ValidateDocumentStructure(XDocument document)
        {
            var result = new SecurityValidationResult
            {
                ValidationType = "XML_POST_PARSE"
            };

            // A null document or a document without a root produces an error result.
            if (document?.Root == null)
            {
                result.AddError("Document XML sans élément racine");
                return result;
            }

            // Vérifier la profondeur d'imbrication
            var maxDepth = GetMaxDepth(document.Root);
            // The root counts as depth 1, so 100 nested levels pass and 101 are blocked.
            if (maxDepth > MaxNestingDepth)
            {
                result.Block($"Profondeur d'imbrication trop élevée: {maxDepth} (max: {MaxNestingDepth})");
                result.RiskScore = 9;
                return result;
            }

            // Vérifier le nombre total d'éléments (éviter DoS)
            var totalElements = document.Descendants().Count();
            // The element count is only recorded in Details. There is no limit on it.
            result.Details["element_count"] = totalElements;
            result.Details["max_depth"] = maxDepth;
            result.Details["root_element"] = document.Root.Name.LocalName;

            result.IsValid = true;
            result.RiskScore = 0;
            return result;
        }

        /// <summary>
        /// Calcule la profondeur maximale d'imbrication
        /// </summary>
        private int GetMaxDepth(XElement element, int currentDepth = 1)
        {
            // Iterative with an explicit stack, so the call depth does not follow the document's
            // nesting. This runs only after the reader has already parsed the whole tree.
            var maxDepth = currentDepth;
            var stack = new Stack<(XElement Element, int Depth)>();
            stack.Push((element, currentDepth));
            while (stack.Count > 0)
            {
                var (current, depth) = stack.Pop();
                if (depth > maxDepth)
                    maxDepth = depth;
                foreach (var child in current.Elements())
                    stack.Push((child, depth + 1));
            }

            return maxDepth;
        }
    }
}
