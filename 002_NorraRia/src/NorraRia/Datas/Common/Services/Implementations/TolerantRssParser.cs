using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Implementations;

/// <summary>
/// Parser RSS tolérant qui gère les flux XML non-conformes
/// </summary>
public static class TolerantRssParser
{
	/// <summary>
	/// A single console logger is shared by every call of this static class.
	/// </summary>
	private static readonly ILogger _logger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger(typeof(TolerantRssParser));

	// Namespaces communs dans les flux RSS
	private static readonly XNamespace RdfNs = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
	private static readonly XNamespace DcNs = "http://purl.org/dc/elements/1.1/";
	private static readonly XNamespace AtomNs = "http://www.w3.org/2005/Atom";

	/// <summary>
	/// Parse un contenu XML RSS avec tolérance
	/// </summary>
	public static List<RssItem> ParseRss(string xmlContent, int? maxItems = null)
	{
		var items = new List<RssItem>();
		
		// Never throws. Any failure is logged and the items collected so far are returned, which
		// may be an empty list.
		try
		{
			// Nettoyer le contenu XML
			xmlContent = CleanXmlContent(xmlContent);
			
			// CleanXmlContent has already unwrapped every CDATA section, so a publisher's raw HTML
			// reaches the parser as escaped text instead of breaking the XML tree.
			var doc = XDocument.Parse(xmlContent);
			
			// Détecter le format du flux
			if (doc.Root?.Name == RdfNs + "RDF")
			{
				// Format RSS 1.0 (RDF)
				_logger.LogInformation("Format RSS 1.0 (RDF) détecté");
				items = ParseRdfRss(doc, maxItems);
			}
			else if (doc.Root?.Name == AtomNs + "feed")
			{
				// Format Atom
				_logger.LogInformation("Format Atom détecté");
				items = ParseAtomFeed(doc, maxItems);
			}
			else
			{
				// Format RSS 2.0 par défaut
				_logger.LogInformation("Format RSS 2.0 ou non standard détecté");
				items = ParseRss20(doc, maxItems);
			}
			
			_logger.LogInformation($"Parser tolérant a extrait {items.Count} items");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Erreur lors du parsing du flux RSS");
		}
		
		return items;
	}

	/// <summary>
	/// Parse un flux RSS 1.0 (RDF)
	/// </summary>
	private static List<RssItem> ParseRdfRss(XDocument doc, int? maxItems)
	{
		var items = new List<RssItem>();
		
		try
		{
			// Dans RSS 1.0, les items sont directement dans le root RDF
			var rdfItems = doc.Root.Elements()
				.Where(e => e.Name.LocalName == "item")
				.ToList();
			
			_logger.LogInformation($"Trouvé {rdfItems.Count} items RDF");
			
			foreach (var item in rdfItems)
			{
				// Each item has its own try block, so one malformed item is logged and skipped
				// while the rest are still parsed.
				try
				{
					// Debug - afficher la structure de l'item
					_logger.LogDebug($"Item RDF: {item.ToString().Substring(0, Math.Min(200, item.ToString().Length))}...");
					
					// Pour les flux RDF, il faut chercher dans tous les namespaces
					var rdfNs = XNamespace.Get("http://purl.org/rss/1.0/");
					
					// Essayer d'abord avec le namespace par défaut RSS 1.0
					// Si pas trouvé, chercher dans tous les namespaces
					var rssItem = new RssItem
					{
						Title = GetElementValueNs(item, rdfNs, "title") ?? GetElementValueAnyNs(item, "title"),
						Description = GetElementValueNs(item, rdfNs, "description") ?? GetElementValueAnyNs(item, "description"),
						Link = GetElementValueNs(item, rdfNs, "link") ?? GetElementValueAnyNs(item, "link") ?? item.Attribute(RdfNs + "about")?.Value,
						PubDate = ParseDate(GetElementValueAnyNs(item, "date") ?? GetElementValueNs(item, DcNs, "date")),
						Category = GetElementValueAnyNs(item, "subject") ?? GetElementValueNs(item, DcNs, "subject"),
						Author = GetElementValueNs(item, DcNs, "creator") ?? GetElementValueNs(item, DcNs, "author")
					};
					
					// Vérifier s'il y a un contenu plus riche dans content:encoded
					var contentNs = XNamespace.Get("http://purl.org/rss/1.0/modules/content/");
					var fullContent = GetElementValueNs(item, contentNs, "encoded") ?? 
					                  GetElementValueAnyNs(item, "encoded") ??
					                  GetElementValueAnyNs(item, "content");
					
					// Full content replaces the description only when it is strictly longer. For
					// example, a 40-character description gives way to a 1200-character
					// content:encoded body, but content of equal or shorter length never
					// overwrites it.
					if (!string.IsNullOrEmpty(fullContent) && (fullContent.Length > (rssItem.Description?.Length ?? 0)))
					{
						_logger.LogInformation($"Contenu complet trouvé ({fullContent.Length} caractères) au lieu de description ({rssItem.Description?.Length ?? 0} caractères)");
						rssItem.Description = fullContent;
					}
					
					_logger.LogInformation($"Item parsé - Title: '{rssItem.Title}', Link: '{rssItem.Link}', Date: '{rssItem.PubDate}'");
					
					// Chercher les images dans les éléments non standard
					rssItem.Enclosure = FindImageInRdfItem(item);
					
					items.Add(rssItem);
					
					// The limit is checked after the item is added, so a limit of 0 still keeps
					// one item. A null limit means no limit.
					if (maxItems != null && items.Count >= maxItems)
					{
						_logger.LogInformation($"Limite de {maxItems} items atteinte");
						break;
					}
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Erreur lors du parsing d'un item RDF");
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Erreur lors du parsing RDF");
		}
		
		return items;
	}

	/// <summary>
	/// Parse un flux Atom
	/// </summary>
	private static List<RssItem> ParseAtomFeed(XDocument doc, int? maxItems)
	{
		var items = new List<RssItem>();
		
		try
		{
			var atomEntries = doc.Root.Elements(AtomNs + "entry");
			
			foreach (var entry in atomEntries)
			{
				// A failing entry is logged and skipped without stopping the loop.
				try
				{
					var item = new RssItem
					{
						Title = GetElementValueNs(entry, AtomNs, "title"),
						Description = string.IsNullOrEmpty(GetElementValueNs(entry, AtomNs, "summary")) ? GetElementValueNs(entry, AtomNs, "content") : GetElementValueNs(entry, AtomNs, "summary"),
						PubDate = ParseDate(string.IsNullOrEmpty(GetElementValueNs(entry, AtomNs, "published")) ? GetElementValueNs(entry, AtomNs, "updated") : GetElementValueNs(entry, AtomNs, "published")),
						Guid = GetElementValueNs(entry, AtomNs, "id")
					};
					
					// Pour Atom, le lien est dans un attribut href
					var linkElement = entry.Elements(AtomNs + "link")
						.FirstOrDefault(l => l.Attribute("rel")?.Value == "alternate" || !l.Attributes("rel").Any());
					item.Link = linkElement?.Attribute("href")?.Value ?? "";
					
					// Auteur
					var author = entry.Element(AtomNs + "author");
					if (author != null)
					{
						item.Author = GetElementValueNs(author, AtomNs, "name");
					}
					
					// Catégorie
					var category = entry.Element(AtomNs + "category");
					if (category != null)
					{
						item.Category = category.Attribute("term")?.Value ?? "";
					}
					
					// Chercher enclosure ou image
					item.Enclosure = FindImageInAtomEntry(entry);
					
					items.Add(item);
					
					if (maxItems != null && items.Count >= maxItems)
						break;
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Erreur lors du parsing d'une entrée Atom");
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Erreur lors du parsing Atom");
		}
		
		return items;
	}

	/// <summary>
	/// Parse un flux RSS 2.0
	/// </summary>
	private static List<RssItem> ParseRss20(XDocument doc, int? maxItems)
	{
		var items = new List<RssItem>();
		
		try
		{
			var channel = doc.Root?.Element("channel");
			// A root without a channel child yields an empty list rather than an error.
			if (channel == null)
			{
				_logger.LogWarning("Pas de canal trouvé dans le flux RSS");
				return items;
			}

			var rssItems = channel.Elements("item");
			
			foreach (var itemElement in rssItems)
			{
				// A failing item is logged and skipped without stopping the loop.
				try
				{
					// Debug: afficher les éléments Dublin Core disponibles
					var dcElements = itemElement.Elements().Where(e => e.Name.NamespaceName == "http://purl.org/dc/elements/1.1/").ToList();
					if (dcElements.Any())
					{
						_logger.LogInformation($"=== Item avec champs Dublin Core ===");
						foreach (var dcElement in dcElements)
							_logger.LogInformation($"DC: {dcElement.Name.LocalName} = {dcElement.Value?.Substring(0, Math.Min(50, dcElement.Value.Length))}...");
					}

					// D'abord, essayer de récupérer les champs standards RSS 2.0
					var title = GetElementValueAnyNs(itemElement, "title");
					var dcTitle = GetElementValueNs(itemElement, DcNs, "title");
					var desc = GetElementValueAnyNs(itemElement, "description");
					var dcDesc = GetElementValueNs(itemElement, DcNs, "description");
					var pub = GetElementValueAnyNs(itemElement, "pubDate");
					var dcPub = GetElementValueNs(itemElement, DcNs, "date");
					
					_logger.LogInformation($"Title: '{title}' | DC Title: '{dcTitle}'");
					_logger.LogInformation($"Description: '{desc?.Substring(0, Math.Min(50, desc?.Length ?? 0))}...' | DC Description: '{dcDesc?.Substring(0, Math.Min(50, dcDesc?.Length ?? 0))}...'");
					_logger.LogInformation($"PubDate: '{pub}' | DC Date: '{dcPub}'");

					// Créer le RssItem
					var item = new RssItem
					{
						Title = title ?? dcTitle,
						Description = desc ?? dcDesc,
						Link = GetElementValueAnyNs(itemElement, "link") ?? GetElementValueNs(itemElement, DcNs, "link"),
						PubDate = ParseDate(string.IsNullOrEmpty(pub) ? dcPub : pub),
						Guid = GetElementValueAnyNs(itemElement, "guid") ?? GetElementValueNs(itemElement, DcNs, "identifier"),
						Category = GetElementValueAnyNs(itemElement, "category") ?? GetElementValueNs(itemElement, DcNs, "subject"),
						Author = string.IsNullOrEmpty(GetElementValueAnyNs(itemElement, "author")) ? GetElementValueNs(itemElement, DcNs, "creator") : GetElementValueAnyNs(itemElement, "author")
					};
					
					// Vérifier s'il y a un contenu plus riche dans content:encoded
					var rssContentNs = XNamespace.Get("http://purl.org/rss/1.0/modules/content/");
					var fullContent = GetElementValueNs(itemElement, rssContentNs, "encoded") ?? 
					                  GetElementValueAnyNs(itemElement, "encoded") ??
					                  GetElementValueAnyNs(itemElement, "content") ??
					                  GetElementValueNs(itemElement, DcNs, "content");
					
					// Full content replaces the description only when it is strictly longer, so it
					// can never shorten what the feed already supplies.
					if (!string.IsNullOrEmpty(fullContent) && (fullContent.Length > (item.Description?.Length ?? 0)))
					{
						_logger.LogInformation($"Contenu complet trouvé ({fullContent.Length} caractères) au lieu de description ({item.Description?.Length ?? 0} caractères)");
						item.Description = fullContent;
					}
					
					_logger.LogInformation($"==> Item final: Title='{item.Title}', Date='{item.PubDate}', Description='{item.Description?.Substring(0, Math.Min(50, item.Description?.Length ?? 0))}...'");
					
					// Chercher les médias (images)
					item.Enclosure = FindImageInRss20Item(itemElement);
					
					items.Add(item);
					
					if (maxItems != null && items.Count >= maxItems)
					{
						_logger.LogInformation($"Limite de {maxItems} items atteinte");
						break;
					}
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Erreur lors du parsing d'un item RSS");
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Erreur lors du parsing RSS 2.0");
		}
		
		return items;
	}

	/// <summary>
	/// Trouve une image dans un item RDF
	/// </summary>
	private static string FindImageInRdfItem(XElement item)
	{
		// Chercher différents patterns d'images dans RSS 1.0
		var imgElement = item.Elements()
			.FirstOrDefault(e => 
				e.Name.LocalName.ToLower().Contains("image") ||
				e.Name.LocalName.ToLower().Contains("img") ||
				e.Name.LocalName.ToLower().Contains("thumbnail"));
		
		if (imgElement != null)
		{
			var imgUrl = imgElement.Value?.Trim();
			// The text of an image-like element counts only when it is an absolute URI. Otherwise
			// the url attribute is tried, and that attribute is not validated.
			if (!string.IsNullOrEmpty(imgUrl) && Uri.IsWellFormedUriString(imgUrl, UriKind.Absolute))
				return imgUrl;
			
			// Chercher un attribut url
			imgUrl = imgElement.Attribute("url")?.Value;
			if (!string.IsNullOrEmpty(imgUrl))
				return imgUrl;
		}
		
		// Chercher dans la description
		var description = item.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("description", StringComparison.OrdinalIgnoreCase))?.Value;
		if (!string.IsNullOrEmpty(description))
		{
			// Chercher une balise img dans le HTML de la description
			var match = Regex.Match(description, @"<img[^>]+src=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				_logger.LogInformation($"Image trouvée dans la description: {match.Groups[1].Value}");
				return match.Groups[1].Value;
			}
			
			// Chercher des URLs d'images directement dans le texte
			var imgUrlMatch = Regex.Matches(description, @"https?://[^\s<>""']+\.(?:jpg|jpeg|png|gif|webp)", RegexOptions.IgnoreCase);
			if (imgUrlMatch.Count > 0)
			{
				_logger.LogInformation($"URL d'image trouvée dans la description: {imgUrlMatch[0].Value}");
				return imgUrlMatch[0].Value;
			}
		}
		
		return "";
	}

	/// <summary>
	/// Trouve une image dans une entrée Atom
	/// </summary>
	private static string FindImageInAtomEntry(XElement entry)
	{
		// Chercher dans les liens
		var enclosureLink = entry.Elements(AtomNs + "link")
			.FirstOrDefault(l => l.Attribute("rel")?.Value == "enclosure" && 
							   l.Attribute("type")?.Value?.StartsWith("image/") == true);
		
		if (enclosureLink != null)
		{
			return enclosureLink.Attribute("href")?.Value ?? "";
		}
		
		// Chercher aussi dans le contenu HTML
		var content = entry.Element(AtomNs + "content")?.Value;
		if (!string.IsNullOrEmpty(content))
		{
			var match = Regex.Match(content, @"<img[^>]+src=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
			if (match.Success)
				return match.Groups[1].Value;
		}
		
		return "";
	}

	/// <summary>
	/// Trouve une image dans un item RSS 2.0
	/// </summary>
	private static string FindImageInRss20Item(XElement itemElement)
	{
		// Chercher enclosure (format standard pour images)
		try
		{
			var enclosure = itemElement.Element("enclosure");
			if (enclosure != null)
			{
				var url = enclosure.Attribute("url")?.Value ?? "";
				var type = enclosure.Attribute("type")?.Value ?? "";
				
				if (!string.IsNullOrEmpty(url))
				{
					// An enclosure without a type is accepted as an image. One with a non-image
					// type falls through to the Media RSS checks.
					if (string.IsNullOrEmpty(type) || type.StartsWith("image/"))
					{
						return url;
					}
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Erreur lors de la lecture de l'enclosure");
		}
		
		// Chercher media:content (Media RSS)
		try
		{
			var mediaContent = itemElement.Elements()
				.FirstOrDefault(e => e.Name.LocalName == "content" && 
								   (e.Name.NamespaceName.Contains("media") || 
									e.Name.NamespaceName.Contains("mrss") ||
									e.Name.NamespaceName == "http://search.yahoo.com/mrss/"));
			
			// A matching media:content ends the search even when its url attribute is missing, so
			// thumbnails are then not examined.
			if (mediaContent != null)
			{
				return mediaContent.Attribute("url")?.Value ?? "";
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Erreur lors de la lecture de media:content");
		}
		
		// Chercher media:thumbnail (Media RSS)
		try
		{
			var mediaThumbnails = itemElement.Elements()
				.Where(e => e.Name.LocalName == "thumbnail" && 
						   (e.Name.NamespaceName.Contains("media") || 
							e.Name.NamespaceName.Contains("mrss") ||
							e.Name.NamespaceName == "http://search.yahoo.com/mrss/"))
				.ToList();
			
			if (mediaThumbnails.Any())
			{
				// Prendre la plus grande image
				XElement largest = null;
				int maxWidth = 0;
				
				// The widest thumbnail wins. A thumbnail without a parsable width is taken only
				// while nothing has been picked yet. For example, widths 120, none and 480 give
				// 480, while none and then 120 give 120.
				foreach (var thumb in mediaThumbnails)
				{
					var widthAttr = thumb.Attribute("width");
					if (widthAttr != null && int.TryParse(widthAttr.Value, out int width))
					{
						// A width of 0 or less never replaces an earlier pick, because maxWidth
						// starts at 0.
						if (width > maxWidth)
						{
							maxWidth = width;
							largest = thumb;
						}
					}
					else if (largest == null)
					{
						largest = thumb; // Prendre la première si pas de width
					}
				}
				
				if (largest != null)
				{
					return largest.Attribute("url")?.Value ?? "";
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Erreur lors de la lecture de media:thumbnail");
		}
		
		return "";
	}

	/// <summary>
	/// Nettoie le contenu XML pour le rendre plus tolérant
	/// </summary>
	private static string CleanXmlContent(string xmlContent)
	{
		// Corriger les balises mal formées
		xmlContent = Regex.Replace(xmlContent, @"<title>\s*<a[^>]*>([^<]*)</a>\s*</title>", "<title>$1</title>");
		
		// Corriger les CDATA non terminés (version simplifiée)
		xmlContent = Regex.Replace(xmlContent, @"<!\[CDATA\[(.*?)\]\]>", m =>
		{
			var content = m.Groups[1].Value;
			// Encoder les caractères spéciaux dans le CDATA si nécessaire
			content = content.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
			return content;
		}, RegexOptions.Singleline);
		
		// Ajouter les attributs manquants pour Atom
		xmlContent = Regex.Replace(xmlContent, @"<atom:link([^>]*)\sref=""self""", "<atom:link$1 rel=\"self\"");
		
		// S'assurer qu'il n'y a pas de caractères BOM ou espaces avant le début
		if (xmlContent.StartsWith("?xml version="))
		{
			// Restores the opening "<" when content starts directly with "?xml version=", so
			// XDocument.Parse sees a declaration.
			xmlContent = "<" + xmlContent;
		}
		
		return xmlContent;
	}

	/// <summary>
	/// Récupère la valeur d'un élément enfant
	/// </summary>
	private static string GetElementValue(XElement parent, string elementName)
	{
		try
		{
			var element = parent?.Element(elementName);
			return GetElementValue(element);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, $"Erreur lors de la récupération de l'élément {elementName}");
			return "";
		}
	}

	/// <summary>
	/// Récupère la valeur d'un élément enfant avec namespace
	/// </summary>
	private static string GetElementValueNs(XElement parent, XNamespace ns, string elementName)
	{
		try
		{
			var element = parent?.Element(ns + elementName);
			return GetElementValue(element);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, $"Erreur lors de la récupération de l'élément {{{ns}}}{elementName}");
			return "";
		}
	}

	/// <summary>
	/// Récupère la valeur d'un élément enfant en cherchant dans tous les namespaces
	/// </summary>
	private static string GetElementValueAnyNs(XElement parent, string elementName)
	{
		try
		{
			// D'abord essayer sans namespace
			var element = parent?.Element(elementName);
			if (element != null)
				return GetElementValue(element);
			
			// Puis chercher dans tous les namespaces
			element = parent?.Elements()
				.FirstOrDefault(e => e.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase));
			
			if (element != null)
				return GetElementValue(element);
			
			return "";
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, $"Erreur lors de la récupération de l'élément {elementName} (any namespace)");
			return "";
		}
	}

	/// <summary>
	/// Extrait la valeur d'un élément en gérant les CDATA et HTML
	/// </summary>
	private static string GetElementValue(XElement element)
	{
		if (element == null)
			return "";
		
		try
		{
			var value = element.Value?.Trim() ?? "";
			
			// Nettoyer les balises HTML si nécessaire
			value = Regex.Replace(value, @"<[^>]+>", "");
			
			// Décoder les entités HTML
			value = WebUtility.HtmlDecode(value);
			
			return value;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Erreur lors de l'extraction de la valeur de l'élément");
			return "";
		}
	}

	/// <summary>
	/// Parse une date avec tolérance
	/// </summary>
	private static DateTime? ParseDate(string dateStr)
	{
		// Returns null for a null or empty string, and also when no format matches.
		if (string.IsNullOrEmpty(dateStr))
			return null;
		
		// Formats de date communs
		var formats = new[]
		{
			"ddd, dd MMM yyyy HH:mm:ss zzz",
			"ddd, dd MMM yyyy HH:mm:ss GMT",
			"ddd, dd MMM yyyy HH:mm:ss",
			"dd MMM yyyy HH:mm:ss zzz",
			"dd MMM yyyy HH:mm:ss",
			"yyyy-MM-dd'T'HH:mm:sszzz",
			"yyyy-MM-dd'T'HH:mm:ss",
			"yyyy-MM-dd HH:mm:ss",
			"yyyy-MM-dd",
			"dd/MM/yyyy HH:mm:ss",
			"dd/MM/yyyy"
		};
		
		// Nettoyer la date
		dateStr = dateStr.Trim();
		
		// Essayer les formats spécifiques d'abord
		foreach (var format in formats)
		{
			// The exact formats are tried in order before the lenient parse. With
			// AdjustToUniversal, an offset is converted to UTC. For example, "Tue, 10 Jun 2003
			// 04:00:00 +0200" becomes 02:00 UTC.
			if (DateTime.TryParseExact(dateStr, format, System.Globalization.CultureInfo.InvariantCulture, 
				System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsedDate))
			{
				return parsedDate;
			}
		}
		
		// Essayer en mode tolérant avec la culture invariante
		if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, 
			System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime dt))
		{
			return dt;
		}
		
		_logger.LogWarning($"Impossible de parser la date : {dateStr}");
		return null;
	}
	
	/// <summary>
	/// Classe pour représenter les informations du flux
	/// </summary>
	public class FeedInfo
	{
		public string Title { get; set; } = "";
		public string Description { get; set; } = "";
		public string Link { get; set; } = "";
	}
	
	/// <summary>
	/// Extrait les informations du flux RSS (titre, description, etc.)
	/// </summary>
	public static FeedInfo GetFeedInfo(string xmlContent)
	{
		var feedInfo = new FeedInfo();
		
		try
		{
			// This method parses the raw content without CleanXmlContent, unlike ParseRss.
			var doc = XDocument.Parse(xmlContent);
			
			// Pour RSS 2.0
			var channel = doc.Root?.Element("channel");
			if (channel != null)
			{
				feedInfo.Title = GetElementValue(channel, "title");
				feedInfo.Description = GetElementValue(channel, "description");
				feedInfo.Link = GetElementValue(channel, "link");
				return feedInfo;
			}
			
			// Pour RSS 1.0 (RDF)
			if (doc.Root?.Name == RdfNs + "RDF")
			{
				var channelInfo = doc.Root.Elements()
					.FirstOrDefault(e => e.Name.LocalName == "channel");
				if (channelInfo != null)
				{
					feedInfo.Title = GetElementValueAnyNs(channelInfo, "title");
					feedInfo.Description = GetElementValueAnyNs(channelInfo, "description");
					feedInfo.Link = GetElementValueAnyNs(channelInfo, "link");
				}
				// An RDF root without a channel returns the empty defaults.
				return feedInfo;
			}
			
			// Pour Atom
			if (doc.Root?.Name == AtomNs + "feed")
			{
				feedInfo.Title = GetElementValueNs(doc.Root, AtomNs, "title");
				feedInfo.Description = GetElementValueNs(doc.Root, AtomNs, "subtitle");
				
				var linkElement = doc.Root.Elements(AtomNs + "link")
					.FirstOrDefault(l => l.Attribute("rel")?.Value == "alternate" || 
											!l.Attributes("rel").Any());
				feedInfo.Link = linkElement?.Attribute("href")?.Value ?? "";
				return feedInfo;
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Erreur lors de la récupération des infos du flux");
		}
		
		return feedInfo;
	}
}
