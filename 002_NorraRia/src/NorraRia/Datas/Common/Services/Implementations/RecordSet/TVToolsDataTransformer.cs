using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics.CodeAnalysis;
using NorraRia.Models.Recordset;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Service de transformation des données RecordSet selon le format TVTools
    /// </summary>
    public class TVToolsDataTransformer : ITVToolsDataTransformer
    {
        /// <summary>
        /// Transforme une liste d'items RSS en XML TVTools
        /// </summary>
        public string TransformToXml(List<RssItem> items)
        {
            var xml = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement("TVToolsDatas",
                    new XElement("Items",
                        items.Select(item => new XElement("Item",
                            new XElement("Title", item.Title ?? ""),
                            new XElement("Description", StripHtml(item.Description ?? "")),
                            new XElement("Category", item.Category ?? ""),
                            new XElement("Link", item.Link ?? ""),
                            new XElement("Enclosure", item.LocalEnclosure ?? ""),
                            new XElement("PubDate", FormatPubDate(item.PubDate)),
                            new XElement("Rights", item.Author ?? "")
                        ))
                    )
                )
            );

            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "    ",
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            };

            using (var stream = new MemoryStream())
            {
                using (var xmlWriter = XmlWriter.Create(stream, settings))
                {
                    xml.Save(xmlWriter);
                }
                // XDocument.Save does not flush the writer: the stream is read once the writer is
                // disposed. It holds the document in the UTF-8 of the settings, which a
                // StringWriter would declare as utf-16.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Transforme une liste d'items RSS en JSON
        /// </summary>
        public string TransformToJson(List<RssItem> items)
        {
            var data = new
            {
                data = new
                {
                    items = items.Select(item => new
                    {
                        title = item.Title ?? "",
                        description = StripHtml(item.Description ?? ""),
                        category = item.Category ?? "",
                        link = item.Link ?? "",
                        enclosure = item.LocalEnclosure ?? "",
                        pubDate = item.PubDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
                        rights = ""
                    }),
                    totalItems = items.Count,
                    generatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                }
            };
            
            return JsonSerializer.Serialize(data, new JsonSerializerOptions 
            { 
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        /// <summary>
        /// Transforme une liste d'items RSS en XML avec mapping personnalisé
        /// </summary>
        public string TransformToXml(List<RssItem> items, Dictionary<string, string> fieldMappings)
        {
            // On utilise le format TVTools standard
            return TransformToXml(items);
        }

        /// <summary>
        /// Formate la date de publication au format RSS
        /// </summary>
        private string FormatPubDate(DateTime? date)
        {
            if (!date.HasValue)
                return "";
                
            // Invariant culture keeps English day and month names. zzz gives the offset of the
            // local zone for Local and Unspecified dates, e.g. "Mon, 03 Jun 2024 14:05:00 +02:00".
            return date.Value.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// Supprime les balises HTML et nettoie les retours à ligne.
        /// </summary>
        private string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";

            // Remplacer les retours à la ligne par des espaces
            html = html.Replace("<br>", " ").Replace("<br/>", " ").Replace("<br />", " ")
                       .Replace("</p>", " ").Replace("</div>", " ");

            // Supprimer les balises HTML
            string cleaned = Regex.Replace(html, "<.*?>", " ");
            
            // Décoder les entités HTML (ex: &nbsp;, &amp;)
            cleaned = WebUtility.HtmlDecode(cleaned);
            
            // Nettoyer les espaces multiples
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            
            return cleaned.Trim();
        }
    }
}
