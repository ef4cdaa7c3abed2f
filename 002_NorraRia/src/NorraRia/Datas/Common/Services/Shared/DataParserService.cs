/*
 * Turns raw feed text or a posts response into lists of PreviewItem objects for previewing.
 * ParseAutoAsync looks at the first non-blank character to choose the JSON or XML path. Each path
 * finds the repeating item nodes and hands every node, with its 1-based position, to a per-item
 * parser. The per-item parsers copy every field into Fields, map title, description and date names
 * onto typed properties, and collect media values, asking IMediaPathService for a cached local
 * copy of the first image. Each parse catches its own exceptions, logs them and returns what it
 * has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces.Models;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Shared
{
    public class DataParserService : IDataParserService
    {
        /// <summary>
        /// Used only to find cached local copies of image URLs; every such call is skipped when
        /// cacheDir is null or empty.
        /// </summary>
        private readonly IMediaPathService _mediaPathService;
        private readonly ILogger<DataParserService> _logger;

        public DataParserService(
            IMediaPathService mediaPathService,
            ILogger<DataParserService> logger)
        {
            // Both dependencies are required, so a null one fails at construction rather than on
            // the first parse.
            _mediaPathService = mediaPathService ?? throw new ArgumentNullException(nameof(mediaPathService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<List<PreviewItem>> ParseAutoAsync(
            string content,
            string cacheDir)
        {
            // Null, empty or whitespace-only input returns an empty list without logging anything.
            if (string.IsNullOrWhiteSpace(content))
                return new List<PreviewItem>();

            // Leading whitespace is removed so the first-character test sees the real start; for
            // example "\n  <rss>" is treated as XML.
            content = content.TrimStart();

            // Detect format
            if (content.StartsWith("{") || content.StartsWith("["))
            {
                _logger.LogDebug("Detected JSON format");
                return await ParseJsonAsync(content, cacheDir);
            }
            else if (content.StartsWith("<"))
            {
                _logger.LogDebug("Detected XML format");
                return await ParseXmlAsync(content, cacheDir);
            }

            // Anything that does not start with '{', '[' or '<' after trimming, such as plain
            // text, gives an empty list and a warning.
            _logger.LogWarning("Unknown content format");
            return new List<PreviewItem>();
        }

        public async Task<List<PreviewItem>> ParseJsonAsync(
            string jsonContent,
            string cacheDir)
        {
            var items = new List<PreviewItem>();

            // Any failure to parse the document or walk its structure is caught below, so
            // malformed JSON gives an empty list and an error log instead of an exception.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(jsonContent);
                // The item array is searched in a fixed order: a "rows" array, then
                // "tvToolsDatas.items", then a top-level "items" array, then the root itself. The
                // first match wins, so an object with both "rows" and "items" uses "rows".
                var root = doc.RootElement;

                // Handle different JSON structures
                JsonElement itemsArray;

                // Check for "rows" property
                if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                {
                    itemsArray = rows;
                }
                // Check for nested structure
                else if (root.TryGetProperty("tvToolsDatas", out var tvToolsDatas) &&
                         tvToolsDatas.TryGetProperty("items", out var nestedItems) &&
                         nestedItems.ValueKind == JsonValueKind.Array)
                {
                    itemsArray = nestedItems;
                }
                // Check for items property
                else if (root.TryGetProperty("items", out var directItems) &&
                         directItems.ValueKind == JsonValueKind.Array)
                {
                    itemsArray = directItems;
                }
                // Direct array
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    itemsArray = root;
                }
                else
                {
                    // A JSON object without any of these arrays is logged and gives an empty list.
                    _logger.LogWarning("Unknown JSON structure");
                    return items;
                }

                // Parse items
                int index = 1;
                foreach (var item in itemsArray.EnumerateArray())
                {
                    // ParseJsonItem returns null for elements it cannot read, such as a bare
                    // number inside the array, and those entries are dropped.
                    var previewItem = ParseJsonItem(item, cacheDir, index);
                    if (previewItem != null)
                    {
                        items.Add(previewItem);
                    }
                    // The counter advances for every element, including dropped ones, so index
                    // stays equal to the element's 1-based position. FindLocalMediaFile uses that
                    // number to match cached names such as dcfile3.jpg.
                    index++;
                }

                _logger.LogInformation($"Parsed {items.Count} items from JSON");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing JSON content");
            }

            // The work is synchronous; the list is wrapped in an already completed task to fit the
            // async signature.
            return await Task.FromResult(items);
        }

        public async Task<List<PreviewItem>> ParseXmlAsync(
            string xmlContent,
            string cacheDir)
        {
            var items = new List<PreviewItem>();

            try
            {
                // XDocument.Parse throws on malformed XML, which the catch turns into an empty
                // list and an error log. Three layouts are then tried in order, and the first
                // non-empty one is used: root/channel/item as in RSS 2.0, then root/row, then
                // root/item. Names are matched without a namespace.
                var doc = XDocument.Parse(xmlContent);

                // Handle different XML structures
                // RSS 2.0 with channel
                var channelItems = doc.Root?.Element("channel")?.Elements("item") ?? Enumerable.Empty<XElement>();

                // If no RSS format, try direct row elements
                if (!channelItems.Any())
                {
                    channelItems = doc.Root?.Elements("row") ?? Enumerable.Empty<XElement>();
                }

                // Try other common structures
                if (!channelItems.Any())
                {
                    // A root with no channel items and no row or item children leaves the sequence
                    // empty, and the result is an empty list.
                    channelItems = doc.Root?.Elements("item") ?? Enumerable.Empty<XElement>();
                }

                // Parse items
                int index = 1;
                foreach (var item in channelItems)
                {
                    // As with JSON, index counts every element, so it keeps matching the item's
                    // position even when ParseXmlItem returns null.
                    var previewItem = ParseXmlItem(item, cacheDir, index);
                    if (previewItem != null)
                    {
                        items.Add(previewItem);
                    }
                    index++;
                }

                _logger.LogInformation($"Parsed {items.Count} items from XML");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing XML content");
            }

            return await Task.FromResult(items);
        }

        public async Task<List<PreviewItem>> ParseYammerAsync(
           VivaEngagePostsResponse vivaEngageResponse,
           string cacheDir)
        {
            var items = new List<PreviewItem>();

            // A null response or a null message list gives an empty list and a warning. An empty
            // message list gives an empty list and logs zero items.
            if (vivaEngageResponse?.Messages == null)
            {
                _logger.LogWarning("No Viva Engage messages to parse");
                return items;
            }

            // An exception in any post ends the loop, but the posts already converted are still
            // returned.
            try
            {
                int index = 1;
                foreach (var post in vivaEngageResponse.Messages)
                {
                    // Description prefers PlainBody over Body and runs it through StripHtml; a
                    // post with neither gets an empty description.
                    var previewItem = new PreviewItem
                    {
                        Title = ExtractYammerTitle(post),
                        Description = StripHtml(post.PlainBody ?? post.Body ?? ""),
                        PublishDate = ParseYammerDate(post.CreatedAt)
                    };

                    // Store Viva Engage specific fields
                    previewItem.Fields["id"] = post.Id;
                    // Raw post values are copied under fixed keys. "author" falls back to
                    // "Unknown", while "author_name" stays null when there is no creator.
                    previewItem.Fields["body"] = post.Body;
                    previewItem.Fields["plain_body"] = post.PlainBody;
                    previewItem.Fields["web_url"] = post.WebUrl;
                    previewItem.Fields["author"] = post.CreatedBy?.FullName ?? "Unknown";
                    previewItem.Fields["author_name"] = post.CreatedBy?.FullName;
                    previewItem.Fields["author_email"] = post.CreatedBy?.Email;
                    previewItem.Fields["created_at"] = post.CreatedAt;
                    previewItem.Fields["likes_count"] = post.LikedByCount;
                    previewItem.Fields["thread_id"] = post.ThreadId;
                    previewItem.Fields["group_id"] = post.GroupId;

                    // Store original URL as link for reference
                    if (!string.IsNullOrEmpty(post.WebUrl))
                    {
                        previewItem.Fields["link"] = post.WebUrl;
                    }

                    // Handle user avatar/mugshot
                    if (!string.IsNullOrEmpty(post.CreatedBy?.MugshotUrl))
                    {
                        // The author's picture becomes the main image first. Attachment images
                        // below can therefore only become ImageUrl for posts whose author has no
                        // picture URL.
                        previewItem.ImageUrl = post.CreatedBy.MugshotUrl;
                        previewItem.MediaFields["author_mugshot"] = post.CreatedBy.MugshotUrl;
                    }

                    // Handle attachments
                    if (post.Attachments != null && post.Attachments.Count > 0)
                    {
                        // Attachments are numbered from 1, and their values go under keys such as
                        // attachment_1_name, attachment_1_url and attachment_1_download.
                        int attachmentIndex = 1;
                        foreach (var attachment in post.Attachments)
                        {
                            var attachPrefix = $"attachment_{attachmentIndex}";

                            previewItem.Fields[$"{attachPrefix}_name"] = attachment.Name;
                            previewItem.Fields[$"{attachPrefix}_url"] = attachment.WebUrl;
                            previewItem.Fields[$"{attachPrefix}_download"] = attachment.DownloadUrl;
                            previewItem.Fields[$"{attachPrefix}_type"] = attachment.ContentType;
                            previewItem.Fields[$"{attachPrefix}_size"] = attachment.Size;

                            // Handle thumbnail for images
                            if (!string.IsNullOrEmpty(attachment.ThumbnailUrl))
                            {
                                // A thumbnail is stored for any content type. It becomes the main
                                // image only for an image content type and only while ImageUrl is
                                // still empty, so the first such attachment wins.
                                previewItem.MediaFields[$"{attachPrefix}_thumbnail"] = attachment.ThumbnailUrl;

                                // Use first image attachment as main image if none set
                                if (string.IsNullOrEmpty(previewItem.ImageUrl) && IsImageContentType(attachment.ContentType))
                                {
                                    previewItem.ImageUrl = attachment.ThumbnailUrl ?? attachment.DownloadUrl;
                                }
                            }

                            // Store download URL
                            if (!string.IsNullOrEmpty(attachment.DownloadUrl))
                            {
                                // The download URL goes into MediaFields under the bare prefix,
                                // for example attachment_2, alongside any attachment_2_thumbnail
                                // entry.
                                previewItem.MediaFields[$"{attachPrefix}"] = attachment.DownloadUrl;
                            }

                            attachmentIndex++;
                        }
                    }

                    // Handle local image if cache directory provided
                    if (!string.IsNullOrEmpty(cacheDir) && !string.IsNullOrEmpty(previewItem.ImageUrl))
                    {
                        // The cache lookup uses the post's 1-based position and whichever URL
                        // ended up as ImageUrl, either the author picture or an attachment
                        // thumbnail. No match leaves LocalImagePath unset.
                        var localImagePath = _mediaPathService.FindLocalMediaFile(
                            cacheDir, previewItem.ImageUrl, index);

                        if (!string.IsNullOrEmpty(localImagePath))
                        {
                            previewItem.LocalImagePath = localImagePath;
                        }
                    }

                    // Every post produces an item; this path has no per-item null result.
                    items.Add(previewItem);
                    index++;
                }

                _logger.LogInformation($"Parsed {items.Count} items from Viva Engage response");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing Viva Engage posts");
            }

            return await Task.FromResult(items);
        }

        /// <summary>
        /// Extracts a title from Viva Engage post body (first line or first 100 characters)
        /// </summary>
        private string ExtractYammerTitle(VivaEngagePost post)
        {
            var body = post.PlainBody ?? post.Body ?? "";

            // Strip HTML first
            body = StripHtml(body).Trim();

            // An empty body after stripping, for example a post holding only tags, gives "Post by
            // " plus the author's full name, or "Unknown" when there is no creator.
            if (string.IsNullOrEmpty(body))
                return "Post by " + (post.CreatedBy?.FullName ?? "Unknown");

            // Take first line or first 100 chars
            var lines = body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0)
            {
                var firstLine = lines[0].Trim();
                // StripHtml has already turned every whitespace run, line breaks included, into
                // one space, so lines holds the whole body as a single entry. A 150-character body
                // becomes its first 100 characters followed by "...".
                if (firstLine.Length > 100)
                    return firstLine.Substring(0, 100) + "...";
                return firstLine;
            }

            // Or just take first 100 chars
            if (body.Length > 100)
                return body.Substring(0, 100) + "...";

            return body;
        }

        /// <summary>
        /// Parses Viva Engage date format
        /// </summary>
        private DateTime ParseYammerDate(string dateString)
        {
            // A missing or unparseable date becomes the current local time, so every post item
            // gets a PublishDate.
            if (string.IsNullOrEmpty(dateString))
                return DateTime.Now;

            // Try common formats
            if (DateTime.TryParse(dateString, out var date))
                return date;

            // DateTime.TryParse uses the current culture, so the day/month order of ambiguous
            // strings depends on the machine's settings.
            _logger.LogWarning($"Unable to parse Yammer date: {dateString}");
            return DateTime.Now;
        }

        /// <summary>
        /// Checks if content type is an image
        /// </summary>
        private bool IsImageContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;

            // The type is lowercased and matched loosely. Any "image/" prefix counts, and so does
            // any type containing a common image format name; for example "application/x-png" is
            // treated as an image.
            contentType = contentType.ToLower();
            return contentType.StartsWith("image/") ||
                   contentType.Contains("jpeg") ||
                   contentType.Contains("jpg") ||
                   contentType.Contains("png") ||
                   contentType.Contains("gif") ||
                   contentType.Contains("webp");
        }

        #region Private Parsing Methods

        /// <summary>
        /// Returns null when the element is not a JSON object or reading it throws, and the caller
        /// skips such entries.
        /// </summary>
        private PreviewItem ParseJsonItem(JsonElement item, string cacheDir, int index)
        {
            try
            {
                var previewItem = new PreviewItem();

                // Iterate through all properties
                foreach (var prop in item.EnumerateObject())
                {
                    var fieldName = prop.Name;
                    // GetJsonValue decides the stored type, so Fields holds strings, ints,
                    // doubles, booleans, null, or raw JSON text for arrays and objects.
                    var fieldValue = GetJsonValue(prop.Value);

                    // Store all fields
                    previewItem.Fields[fieldName] = fieldValue;

                    // Map standard fields
                    if (IsFieldMatch(fieldName, "title", "dctitle", "name"))
                    {
                        // Field names match case-insensitively, for example "Title" or "NAME".
                        // When several title-like fields occur, a later one in the object
                        // overwrites an earlier one.
                        previewItem.Title = fieldValue?.ToString();
                    }
                    else if (IsFieldMatch(fieldName, "description", "dcdescription", "summary"))
                    {
                        previewItem.Description = StripHtml(fieldValue?.ToString() ?? "");
                    }
                    else if (IsFieldMatch(fieldName, "pubDate", "dcpubDate", "date", "publishDate"))
                    {
                        // An unparseable date is ignored and leaves PublishDate unchanged.
                        if (DateTime.TryParse(fieldValue?.ToString(), out var date))
                            previewItem.PublishDate = date;
                    }

                    // Detect media fields
                    if (PreviewItem.IsMediaField(fieldName))
                    {
                        // This check is separate from the if/else chain above, so a field that was
                        // mapped to a title or description is still examined as media.
                        var mediaValue = fieldValue?.ToString();
                        if (!string.IsNullOrEmpty(mediaValue))
                        {
                            previewItem.MediaFields[fieldName] = mediaValue;

                            // Set image URL if it's an image type
                            if (string.IsNullOrEmpty(previewItem.ImageUrl) &&
                                PreviewItem.IsImageValue(fieldName, mediaValue))
                            {
                                // Only the first value judged to be an image becomes ImageUrl, and
                                // only that one gets a cache lookup; later media values stay in
                                // MediaFields only.
                                previewItem.ImageUrl = mediaValue;

                                // Find local cached image
                                if (!string.IsNullOrEmpty(cacheDir))
                                {
                                    var localPath = _mediaPathService.FindLocalMediaFile(cacheDir, mediaValue, index);
                                    if (!string.IsNullOrEmpty(localPath))
                                    {
                                        previewItem.LocalImagePath = localPath;
                                    }
                                }
                            }
                        }
                    }
                }

                // Ensure we have a title
                if (string.IsNullOrEmpty(previewItem.Title))
                {
                    // An item without a usable title gets "Item " plus its position, for example
                    // "Item 4" for the fourth array element.
                    previewItem.Title = $"Item {index}";
                }

                return previewItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error parsing JSON item at index {index}");
                return null;
            }
        }

        private PreviewItem ParseXmlItem(XElement item, string cacheDir, int index)
        {
            try
            {
                var previewItem = new PreviewItem();

                // Parse all child elements
                foreach (var element in item.Elements())
                {
                    var fieldName = element.Name.LocalName;
                    // XElement.Value joins the text of all descendants, so a child with nested
                    // elements yields their combined text.
                    var fieldValue = element.Value;

                    // Store all fields
                    previewItem.Fields[fieldName] = fieldValue;

                    // Map standard fields
                    if (IsFieldMatch(fieldName, "title", "dctitle", "name"))
                    {
                        // Names are compared case-insensitively, and the last matching element
                        // wins, as in the JSON path.
                        previewItem.Title = fieldValue;
                    }
                    else if (IsFieldMatch(fieldName, "description", "dcdescription", "summary"))
                    {
                        previewItem.Description = StripHtml(fieldValue);
                    }
                    else if (IsFieldMatch(fieldName, "pubDate", "dcpubDate", "date", "publishDate"))
                    {
                        if (DateTime.TryParse(fieldValue, out var date))
                            previewItem.PublishDate = date;
                    }

                    // Detect media fields
                    if (PreviewItem.IsMediaField(fieldName))
                    {
                        // For XML, check both element value and attributes
                        var mediaValue = element.Attribute("url")?.Value ?? fieldValue;

                        // A url attribute takes precedence over the element text; for example an
                        // enclosure element with url="a.jpg" and no text gives "a.jpg".
                        if (!string.IsNullOrEmpty(mediaValue))
                        {
                            previewItem.MediaFields[fieldName] = mediaValue;

                            // Set image URL if it's an image type
                            if (string.IsNullOrEmpty(previewItem.ImageUrl) &&
                                PreviewItem.IsImageValue(fieldName, mediaValue))
                            {
                                previewItem.ImageUrl = mediaValue;

                                // Find local cached image
                                if (!string.IsNullOrEmpty(cacheDir))
                                {
                                    var localPath = _mediaPathService.FindLocalMediaFile(cacheDir, mediaValue, index);
                                    if (!string.IsNullOrEmpty(localPath))
                                    {
                                        previewItem.LocalImagePath = localPath;
                                    }
                                }
                            }
                        }
                    }
                }

                // Handle namespaced elements (e.g., media:content)
                XNamespace mediaNamespace = item.GetNamespaceOfPrefix("media");
                // GetNamespaceOfPrefix gives null when no "media" prefix is declared in scope, and
                // this pass is then skipped. Elements in that namespace were already seen by the
                // first loop under their local names; here they are also stored under keys such as
                // "media:thumbnail".
                if (mediaNamespace != null)
                {
                    foreach (var mediaElement in item.Elements().Where(e => e.Name.Namespace == mediaNamespace))
                    {
                        var fieldName = mediaElement.Name.LocalName;
                        var fieldValue = mediaElement.Attribute("url")?.Value ?? mediaElement.Value;

                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            previewItem.MediaFields[$"media:{fieldName}"] = fieldValue;

                            // Use media:content or media:thumbnail as primary image
                            if (string.IsNullOrEmpty(previewItem.ImageUrl))
                            {
                                // A media element whose local name contains "thumbnail" or
                                // "content" can become ImageUrl when none is set yet. Unlike the
                                // first loop, this applies no image check and no cache lookup.
                                if (fieldName.Contains("thumbnail") || fieldName.Contains("content"))
                                {
                                    previewItem.ImageUrl = fieldValue;
                                }
                            }
                        }
                    }
                }

                // Ensure we have a title
                if (string.IsNullOrEmpty(previewItem.Title))
                {
                    previewItem.Title = $"Item {index}";
                }

                return previewItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error parsing XML item at index {index}");
                return null;
            }
        }

        #endregion

        #region Helper Methods

        private bool IsFieldMatch(string fieldName, params string[] possibleNames)
        {
            // Both sides are lowercased, so the candidate "pubDate" matches fields named "pubdate"
            // or "PUBDATE".
            var lowerFieldName = fieldName.ToLower();
            return possibleNames.Any(name => lowerFieldName == name.ToLower());
        }

        private object GetJsonValue(JsonElement element)
        {
            // A number becomes an int when it fits in Int32, otherwise a double, otherwise its raw
            // text; for example 42 gives int 42 and 3000000000 gives double 3E9. Arrays, objects
            // and any other kind come back as raw JSON text.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt32(out var intVal) ? (object)intVal : element.TryGetDouble(out var doubleVal) ? (object)doubleVal : element.GetRawText(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => element.GetRawText()
            };
        }

        private string StripHtml(string html)
        {
            // Null or whitespace-only input returns an empty string, so callers never get a null
            // description from here.
            if (string.IsNullOrWhiteSpace(html))
                return "";

            // Replace line break and paragraph tags with spaces
            var result = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"<br\s*/?>|<p\s*[^>]*>|</p>",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Remove all other HTML tags
            result = System.Text.RegularExpressions.Regex.Replace(result, @"<[^>]+>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Decode HTML entities
            result = System.Web.HttpUtility.HtmlDecode(result);

            // Clean up extra whitespace
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", " ");

            // For example "<p>Hi&amp;<b>you</b></p>" becomes " Hi&amp;<b>you</b> ", then "
            // Hi&amp;you ", then " Hi&you ", and trimming gives "Hi&you".
            return result.Trim();
        }

        #endregion
    }
}
