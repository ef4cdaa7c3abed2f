/*
 * Turns a source document given as a string of RSS, generic XML or JSON into one fixed XML layout
 * of items. TransformToRssAsync picks a parser by source type, and each parser flattens every
 * record into a dictionary that maps string keys (local names, prefixed names or dotted paths) to
 * text. BuildRssXml then reads seven output fields from each dictionary through GetMappedValue,
 * which resolves a caller-supplied key path, and FormatDate normalises the publication date. The
 * RSS and generic XML parsers hand a document to each other by root element name, and neither
 * hands it back. The class keeps no state between calls, and parse failures surface as
 * InvalidOperationException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services

{
    /// <summary>
    /// Stateless: every method works only on its arguments, so one instance can serve any number of
    /// calls.
    /// </summary>
    public class DataSourceTransformer : IDataSourceTransformer
    {
        /// <summary>
        /// Runs all parsing and building synchronously and wraps the finished string in a completed
        /// task. The sourceType match ignores case, so "JSON" and "json" both pick ParseJson.
        /// mapping maps output field names (Title, Link, PubDate and so on) to key paths inside the
        /// flattened items, and xmlNode only affects the two XML parsers.
        /// </summary>
        public async Task<string> TransformToRssAsync(string sourceData, string sourceType, Dictionary<string, string> mapping, string? xmlNode = null)
        {
            var items = new List<Dictionary<string, object>>();
            
            switch (sourceType.ToLower())
            {
                case "rss":
                    items = ParseRssWithNamespaces(sourceData, xmlNode);
                    break;
                
                case "xml":
                    items = ParseXml(sourceData, xmlNode);
                    break;
                
                case "json":
                    items = ParseJson(sourceData);
                    break;
                
                default:
                    // Any type other than rss, xml or json fails here, before any parsing is
                    // attempted.
                    throw new NotSupportedException($"Type de source non supporté : {sourceType}");
            }

            // An empty item list still produces a document, with an empty Items element.
            var rssXml = BuildRssXml(items, mapping);
            return await Task.FromResult(rssXml);
        }

        /// <summary>
        /// Reads RSS 2.0 (rss root with a channel) and RSS 1.0 (RDF root) items, keeping only each
        /// item's direct children, each under several key forms. Unlike ParseXml, it does not
        /// flatten deeper levels: a child's value is the whole text of that child.
        /// </summary>
        private List<Dictionary<string, object>> ParseRssWithNamespaces(string xmlData, string? xmlNode)
        {
            var items = new List<Dictionary<string, object>>();
            
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xmlData);
                IEnumerable<System.Xml.Linq.XElement>? itemElements = null;
                
                // Pour RSS standard, chercher les items dans channel
                if (doc.Root?.Name.LocalName == "rss")
                {
                    // Element("channel") matches only a channel in no namespace, so a namespaced
                    // channel leaves itemElements null.
                    var channel = doc.Root.Element("channel");
                    if (channel != null)
                    {
                        itemElements = channel.Elements("item");
                    }
                }
                // Pour RSS 1.0 (RDF), chercher les items au niveau racine
                else if (doc.Root?.Name.LocalName.Equals("RDF", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // For RDF, items sit directly under the root, and both the root name and the
                    // item name are matched without regard to case or namespace.
                    itemElements = doc.Root.Elements()
                        .Where(e => e.Name.LocalName.Equals("item", StringComparison.OrdinalIgnoreCase));
                }
                
                // An rss root, or an RDF root that has no items, yields an empty list. Only a root
                // that is neither rss nor RDF falls through to generic XML parsing, and ParseXml
                // sends only rss or RDF roots back here, so the two methods never loop.
                if (itemElements == null || !itemElements.Any())
                {
                    // Un flux RSS sans item donne une liste vide
                    if (itemElements != null || doc.Root?.Name.LocalName == "rss")
                    {
                        return items;
                    }
                    
                    Console.WriteLine("ParseRssWithNamespaces - Aucun item RSS trouvé, tentative de parsing XML générique");
                    // This call sits inside the try block, so an InvalidOperationException from
                    // ParseXml is caught below and wrapped again as an RSS error.
                    return ParseXml(xmlData, xmlNode);
                }
                
                // Parser les items RSS
                foreach (var element in itemElements)
                {
                    // Key collisions resolve by document order: a later child with the same local
                    // name overwrites the earlier value.
                    var item = new Dictionary<string, object>();
                    
                    // Extraire tous les éléments enfants
                    foreach (var child in element.Elements())
                    {
                        // Nom simple (sans namespace)
                        var localName = child.Name.LocalName;
                        
                        // Namespace URI
                        var namespaceUri = child.Name.NamespaceName;
                        
                        // Préfixe du namespace si disponible
                        var prefix = child.GetPrefixOfNamespace(child.Name.Namespace);
                        
                        // Valeur
                        var value = child.Value.Trim();
                        // Empty or whitespace-only children add no value keys, but their
                        // attributes are still recorded below. For example, an empty enclosure
                        // with a url attribute gives only "enclosure/@url" (and the prefixed form
                        // if the element has a prefix).
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Ajouter avec le nom simple
                            item[localName] = value;
                            
                            // Si on a un préfixe, l'ajouter aussi comme clé
                            if (!string.IsNullOrEmpty(prefix))
                            {
                                // With a dc prefix, a creator child holding X is stored under
                                // "creator", "dc:creator" and "item.dc:creator". The "item." form
                                // lets a mapping written as "item.dc:creator" match exactly in
                                // GetMappedValue.
                                item[$"{prefix}:{localName}"] = value;
                            }
                            
                            // Ajouter aussi sous forme de chemin
                            var namespacePath = !string.IsNullOrEmpty(prefix) 
                                ? $"item.{prefix}:{localName}" 
                                : $"item.{localName}";
                            item[namespacePath] = value;
                        }
                        
                        // Extraire aussi les attributs
                        foreach (var attr in child.Attributes())
                        {
                            // Attribute keys use "/@" here, while ExtractXmlData joins the path
                            // and attribute name with "@" alone, so mappings for attributes differ
                            // between the two parsers.
                            var attrPath = $"{localName}/@{attr.Name.LocalName}";
                            item[attrPath] = attr.Value;
                            
                            if (!string.IsNullOrEmpty(prefix))
                            {
                                item[$"{prefix}:{localName}/@{attr.Name.LocalName}"] = attr.Value;
                            }
                        }
                    }
                    
                    // Items that produced no keys at all are dropped rather than emitted as blank
                    // entries.
                    if (item.Count > 0)
                    {
                        items.Add(item);
                        
                        // Debug : afficher les champs du premier item
                        if (items.Count == 1)
                        {
                            Console.WriteLine($"Premier item extrait avec {item.Count} champs:");
                            // Logs at most the first ten keys of the first item, with values cut
                            // to 50 characters plus an ellipsis.
                            foreach (var kvp in item.Take(10))
                            {
                                var val = kvp.Value?.ToString() ?? "";
                                if (val.Length > 50) val = val.Substring(0, 50) + "...";
                                Console.WriteLine($"  - {kvp.Key}: {val}");
                            }
                        }
                    }
                }
                
                Console.WriteLine($"ParseRssWithNamespaces - Total items extraits: {items.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur lors du parsing RSS avec namespaces: {ex.Message}");
                // Every failure, including malformed XML, is logged and rethrown as
                // InvalidOperationException with the original as inner exception.
                throw new InvalidOperationException($"Erreur lors du parsing RSS : {ex.Message}", ex);
            }
            
            return items;
        }

        /// <summary>
        /// Flattens generic XML into one dictionary per selected element. xmlNode chooses the
        /// elements: a slash path walks down from the root, a plain name matches at any depth, and
        /// no value takes the root's direct children.
        /// </summary>
        private List<Dictionary<string, object>> ParseXml(string xmlData, string? xmlNode)
        {
            var items = new List<Dictionary<string, object>>();
            
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xmlData);
                
                Console.WriteLine($"ParseXml - xmlNode: '{xmlNode}'");
                Console.WriteLine($"ParseXml - Root element: {doc.Root?.Name}");
                
                // Détecter si c'est un fichier RSS et utiliser le parser spécialisé
                if (doc.Root?.Name.LocalName == "rss" || doc.Root?.Name.LocalName.Equals("RDF", StringComparison.OrdinalIgnoreCase) == true)
                {
                    Console.WriteLine("ParseXml - Détection de flux RSS, utilisation de ParseRssWithNamespaces");
                    // Documents whose root is rss or RDF go to the RSS parser whatever xmlNode
                    // says.
                    return ParseRssWithNamespaces(xmlData, xmlNode);
                }
                
                IEnumerable<System.Xml.Linq.XElement> elements;
                
                if (!string.IsNullOrEmpty(xmlNode))
                {
                    // Si le nœud contient un chemin complexe (ex: "channel/item")
                    if (xmlNode.Contains('/'))
                    {
                        // A path is matched one segment at a time against local names, ignoring
                        // namespaces.
                        var pathParts = xmlNode.Split('/');
                        
                        // Cas spécial pour RSS 1.0 (RDF) avec namespace, le root étant déjà RDF
                        if (pathParts[0].Equals("RDF", StringComparison.OrdinalIgnoreCase)
                            && doc.Root?.Name.LocalName.Equals("RDF", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // Chercher directement les items dans RDF
                            if (pathParts.Length > 1)
                            {
                                var itemName = pathParts[1];
                                elements = doc.Root.Elements()
                                    .Where(e => e.Name.LocalName.Equals(itemName, StringComparison.OrdinalIgnoreCase));
                                Console.WriteLine($"ParseXml - RDF mode: Found {elements.Count()} '{itemName}' elements");
                            }
                            else
                            {
                                // Prendre tous les éléments du RDF
                                elements = doc.Root.Elements();
                            }
                        }
                        // Gérer le namespace RSS
                        else if (pathParts[0] == "channel" && doc.Root?.Name.LocalName == "rss")
                        {
                            var channel = doc.Root.Element(doc.Root.GetDefaultNamespace() + "channel") ?? 
                                         doc.Root.Element("channel");
                            if (channel != null && pathParts.Length > 1)
                            {
                                var itemName = pathParts[1];
                                elements = channel.Elements()
                                    .Where(e => e.Name.LocalName == itemName);
                                Console.WriteLine($"ParseXml - Found {elements.Count()} '{itemName}' elements in channel");
                            }
                            else
                            {
                                elements = Enumerable.Empty<System.Xml.Linq.XElement>();
                                Console.WriteLine($"ParseXml - No channel found or invalid path");
                            }
                        }
                        else
                        {
                            // Chemin sans channel RSS
                            elements = new List<System.Xml.Linq.XElement> { doc.Root };
                            // The walk starts at the root's children, so the first segment names a
                            // child of the root, not the root itself. For example, under a catalog
                            // root, "books/book" picks catalog/books, then every book inside each
                            // of them. Empty segments are skipped, so "books//book" and
                            // "/books/book" select the same elements.
                            foreach (var part in pathParts)
                            {
                                if (!string.IsNullOrEmpty(part))
                                {
                                    // The queries are deferred, so each Count, Any and the final
                                    // foreach re-run the whole selection chain.
                                    elements = elements.SelectMany(e => e.Elements()
                                        .Where(el => el.Name.LocalName == part));
                                    Console.WriteLine($"ParseXml - Searching for '{part}', found {elements.Count()} elements");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Nœud simple, chercher n'importe où dans le document
                        elements = doc.Descendants()
                            .Where(e => e.Name.LocalName == xmlNode);
                        // A plain name also matches the root and nested elements of the same name,
                        // so both an outer element and an inner one can each become an item.
                        Console.WriteLine($"ParseXml - Searching for single element '{xmlNode}', found {elements.Count()} elements");
                    }
                }
                else
                {
                    // Par défaut, prendre tous les éléments enfants directs
                    elements = doc.Root.Elements();
                    Console.WriteLine($"ParseXml - No xmlNode specified, using root elements: {elements.Count()}");
                }
                
                // An empty selection only logs a warning here, and the result is then an empty
                // list rather than an error.
                if (!elements.Any())
                {
                    Console.WriteLine("ParseXml - WARNING: No elements found!");
                    
                    // Essayer un fallback pour RSS
                    if (doc.Root?.Name.LocalName == "rss")
                    {
                        var channel = doc.Root.Element("channel");
                        if (channel != null)
                        {
                            elements = channel.Elements("item");
                            Console.WriteLine($"ParseXml - Auto-detected RSS items: {elements.Count()}");
                        }
                    }
                    // Fallback pour RSS 1.0 (RDF)
                    else if (doc.Root?.Name.LocalName.Equals("RDF", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        elements = doc.Root.Elements()
                            .Where(e => e.Name.LocalName.Equals("item", StringComparison.OrdinalIgnoreCase));
                        Console.WriteLine($"ParseXml - Auto-detected RDF/RSS 1.0 items: {elements.Count()}");
                    }
                }
                
                foreach (var element in elements)
                {
                    var item = new Dictionary<string, object>();
                    // The empty prefix makes every key start with the selected element's own name.
                    // For example, a book element with a title child gives "book.title".
                    ExtractXmlData(element, item, "");
                    
                    // Selected elements that contribute no text and no leaf attributes are
                    // dropped.
                    if (item.Count > 0)
                    {
                        items.Add(item);
                    }
                }
                
                Console.WriteLine($"ParseXml - Total items extracted: {items.Count}");
            }
            catch (Exception ex)
            {
                // Wraps every failure, including one already wrapped by ParseRssWithNamespaces, in
                // an InvalidOperationException.
                throw new InvalidOperationException($"Erreur lors du parsing XML : {ex.Message}", ex);
            }
            
            return items;
        }

        /// <summary>
        /// Recursively flattens an element into item, building dotted paths from element names.
        /// Only leaf elements (those without child elements) contribute their full text and
        /// attributes.
        /// </summary>
        private void ExtractXmlData(System.Xml.Linq.XElement element, Dictionary<string, object> item, string prefix)
        {
            var localName = element.Name.LocalName;
            var namespaceUri = element.Name.NamespaceName;
            string? prefixFromNs = null;
            
            // Construire le chemin complet avec préfixe de namespace
            string fullName = localName;
            if (!string.IsNullOrEmpty(namespaceUri))
            {
                // Elements in a namespace use "prefix:name" in the path when the prefix is
                // declared in scope, and the plain local name otherwise.
                prefixFromNs = element.GetPrefixOfNamespace(element.Name.Namespace);
                
                // Si le namespace a un préfixe, l'utiliser
                if (!string.IsNullOrEmpty(prefixFromNs))
                {
                    fullName = $"{prefixFromNs}:{localName}";
                }
            }
            
            // Example: a dc:date leaf inside book under path "book" gets the path "book.dc:date".
            var currentPath = string.IsNullOrEmpty(prefix) ? fullName : $"{prefix}.{fullName}";
            
            // Debug pour voir les éléments
            if (fullName.Contains(":") || localName == "title" || localName == "link" || localName == "description" || localName == "date" || localName == "creator")
            {
                Console.WriteLine($"ExtractXmlData - Element: {fullName}, Path: {currentPath}, Value: {element.Value?.Substring(0, Math.Min(50, element.Value.Length))}");
            }
            
            // The leaf case stores the trimmed text under the full path, the bare local name and,
            // if the element is namespaced, the prefixed name. The bare local name is shared
            // across the whole item, so a later leaf with the same local name anywhere overwrites
            // it.
            if (!element.HasElements)
            {
                var value = element.Value.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    // Ajouter la valeur avec différentes clés pour faciliter la recherche
                    item[currentPath] = value;
                    item[localName] = value; // Aussi sans le namespace
                    
                    // Si on a un namespace, le garder tel quel aussi pour RSS content:encoded
                    if (!string.IsNullOrEmpty(namespaceUri) && !string.IsNullOrEmpty(prefixFromNs))
                    {
                        item[$"{prefixFromNs}:{localName}"] = value;
                    }
                }
                
                // Extraire les attributs de l'élément
                foreach (var attr in element.Attributes())
                {
                    // Attributes are recorded only on leaf elements, keyed as path@name, for
                    // example "book.cover@url". Attributes on elements that have children are not
                    // recorded.
                    var attrPath = $"{currentPath}@{attr.Name.LocalName}";
                    item[attrPath] = attr.Value;
                }
            }
            else
            {
                // Si l'élément a un texte direct (comme RSS avec CDATA), l'extraire
                var directText = element.Nodes()
                    .OfType<System.Xml.Linq.XText>()
                    .FirstOrDefault()?.Value?.Trim();
                    
                if (!string.IsNullOrEmpty(directText))
                {
                    item[currentPath] = directText;
                    item[localName] = directText;
                }
                
                // Continuer le parsing des enfants
                foreach (var child in element.Elements())
                {
                    // Children extend the path with the current one, so depth appears as extra
                    // dotted segments.
                    ExtractXmlData(child, item, currentPath);
                }
            }
        }

        /// <summary>
        /// Chooses the records in the JSON. A top-level array gives one item per element. An object
        /// gives one item per element of its first array-valued property, in property order, or
        /// else becomes a single item itself. A top-level scalar matches neither case and yields an
        /// empty list.
        /// </summary>
        private List<Dictionary<string, object>> ParseJson(string jsonData)
        {
            var items = new List<Dictionary<string, object>>();
            
            try
            {
                var token = JToken.Parse(jsonData);
                
                if (token is JArray array)
                {
                    foreach (var arrayItem in array)
                    {
                        var dict = new Dictionary<string, object>();
                        ExtractJsonData(arrayItem, dict, "");
                        // Array elements that flatten to no keys, such as bare numbers or strings
                        // (a scalar with an empty prefix is never stored), are dropped.
                        if (dict.Count > 0)
                        {
                            items.Add(dict);
                        }
                    }
                }
                else if (token is JObject obj)
                {
                    // Chercher un tableau dans l'objet
                    var arrayProperty = obj.Properties()
                        .Where(p => p.Value is JArray)
                        .Select(p => p.Value as JArray)
                        .FirstOrDefault();
                    
                    if (arrayProperty != null)
                    {
                        foreach (var arrayItem in arrayProperty)
                        {
                            var dict = new Dictionary<string, object>();
                            ExtractJsonData(arrayItem, dict, "");
                            if (dict.Count > 0)
                            {
                                items.Add(dict);
                            }
                        }
                    }
                    else
                    {
                        // Traiter l'objet comme un seul item
                        var dict = new Dictionary<string, object>();
                        ExtractJsonData(token, dict, "");
                        if (dict.Count > 0)
                        {
                            items.Add(dict);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON and any other failure surface as InvalidOperationException
                // wrapping the original.
                throw new InvalidOperationException($"Erreur lors du parsing JSON : {ex.Message}", ex);
            }
            
            return items;
        }

        /// <summary>
        /// Flattens objects into dotted paths with scalar leaves stored as strings. For example,
        /// {"a":{"b":1},"c":[1,2]} gives only "a.b" = "1", because arrays at any depth below the
        /// top are skipped entirely.
        /// </summary>
        private void ExtractJsonData(JToken token, Dictionary<string, object> item, string prefix)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    foreach (var property in token.Children<JProperty>())
                    {
                        var currentPath = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
                        ExtractJsonData(property.Value, item, currentPath);
                    }
                    break;
                
                case JTokenType.Array:
                    // Pour les tableaux, on skip car on les traite au niveau supérieur
                    break;
                
                default:
                    // Valeur simple (string, number, boolean)
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        var value = token.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Keys never carry an "item." prefix, which is why GetMappedValue
                            // strips that prefix before retrying.
                            item[prefix] = value;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a document rooted at TVToolsDatas/Items with one Item per parsed record. Each
        /// Item always has the same seven children, in the same order. A field missing from
        /// mapping, or whose key path is not found, becomes an empty element. XDocument.ToString
        /// writes the tree without an XML declaration, and XElement escapes any markup characters
        /// in the values.
        /// </summary>
        private string BuildRssXml(List<Dictionary<string, object>> items, Dictionary<string, string> mapping)
        {
            var doc = new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement("TVToolsDatas",
                    new System.Xml.Linq.XElement("Items",
                        items.Select(item => 
                            new System.Xml.Linq.XElement("Item",
                                new System.Xml.Linq.XElement("Title", GetMappedValue(item, mapping.GetValueOrDefault("Title")) ?? ""),
                                new System.Xml.Linq.XElement("Description", GetMappedValue(item, mapping.GetValueOrDefault("Description")) ?? ""),
                                new System.Xml.Linq.XElement("Category", GetMappedValue(item, mapping.GetValueOrDefault("Category")) ?? ""),
                                new System.Xml.Linq.XElement("Link", GetMappedValue(item, mapping.GetValueOrDefault("Link")) ?? ""),
                                new System.Xml.Linq.XElement("Enclosure", GetMappedValue(item, mapping.GetValueOrDefault("Enclosure")) ?? ""),
                                new System.Xml.Linq.XElement("PubDate", FormatDate(GetMappedValue(item, mapping.GetValueOrDefault("PubDate")))),
                                new System.Xml.Linq.XElement("Rights", GetMappedValue(item, mapping.GetValueOrDefault("Rights")) ?? "")
                            )
                        )
                    )
                )
            );
            
            return doc.ToString();
        }

        /// <summary>
        /// Resolves a key path in three passes. The first is an exact key. The second, for paths
        /// starting with "item.", drops those five characters and tries an exact key again, so
        /// "item.price" finds "price". The third is a suffix or case-insensitive match. A null or
        /// empty path returns null at once.
        /// </summary>
        private string? GetMappedValue(Dictionary<string, object> item, string? fieldPath)
        {
            if (string.IsNullOrEmpty(fieldPath))
                return null;
            
            // Recherche directe
            if (item.ContainsKey(fieldPath))
            {
                return item[fieldPath]?.ToString();
            }
            
            // Recherche avec préfixe "item." pour JSON
            if (fieldPath.StartsWith("item."))
            {
                var keyWithoutPrefix = fieldPath.Substring(5);
                if (item.ContainsKey(keyWithoutPrefix))
                {
                    return item[keyWithoutPrefix]?.ToString();
                }
            }
            
            // Recherche insensible à la casse et partielle
            var matchingKeys = item.Keys
                .Where(k => k.EndsWith(fieldPath) || k.EndsWith($".{fieldPath}") || k.Equals(fieldPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            
            if (matchingKeys.Any())
            {
                // When several keys match, the first one the dictionary enumerates wins.
                return item[matchingKeys.First()]?.ToString();
            }
            
            // Si rien n'est trouvé, afficher un warning
            Console.WriteLine($"Aucune valeur trouvée pour le mapping '{fieldPath}' dans l'item");
            // On a miss, logs up to ten available keys to help with correcting the mapping, then
            // returns null so the field becomes empty.
            Console.WriteLine($"Clés disponibles: {string.Join(", ", item.Keys.Take(10))}");
            
            return null;
        }

        /// <summary>
        /// Reformats any date string that DateTime.TryParse accepts into year-month-day
        /// hour:minute, dropping seconds. Null or empty input gives an empty string.
        /// </summary>
        private string FormatDate(string? dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return "";
            
            if (DateTime.TryParse(dateStr, out var date))
            {
                return date.ToString("yyyy-MM-dd HH:mm");
            }
            
            // Text that does not parse as a date is passed through unchanged rather than dropped.
            return dateStr;
        }
    }
}
