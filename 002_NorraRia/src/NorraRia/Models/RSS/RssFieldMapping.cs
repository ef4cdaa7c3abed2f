/*
 * Describes how a feed's element names map onto target field names, with optional namespace
 * prefixes. Two factory methods build the defaults for RSS 2.0 and Atom 1.0. Each call returns a
 * new instance with its own dictionaries, so a caller can edit one without affecting later
 * defaults.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Mapeamento de campos RSS
    /// </summary>
    public class RssFieldMapping
    {
        public string FeedType { get; set; }

        public string FeedVersion { get; set; }

        public bool IsCustomized { get; set; }

        public DateTime? LastModified { get; set; }

        /// <summary>
        /// The key is the source element name and the value is the target field. Lookups are
        /// case-sensitive because the default string comparer is used, so 'pubDate' and 'pubdate'
        /// are different keys.
        /// </summary>
        public Dictionary<string, string> FieldMappings { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> NamespaceMappings { get; set; } = new Dictionary<string, string>();

        public static RssFieldMapping CreateDefaultRss20Mapping()
        {
            return new()
            {
                FeedType = "RSS",
                FeedVersion = "2.0",
                FieldMappings = new Dictionary<string, string>
                {
                    { "title", "Title" },
                    { "description", "Description" },
                    { "link", "Link" },
                    { "pubDate", "PublicationDate" },
                    { "guid", "Id" },
                    { "enclosure", "Enclosure" },
                    { "category", "Category" },
                    { "author", "Author" }
                }
            };
        }

        /// <summary>
        /// Unlike the RSS 2.0 default, the author is keyed by the nested path author/name. The atom
        /// prefix is bound to the Atom namespace URI.
        /// </summary>
        public static RssFieldMapping CreateDefaultAtomMapping()
        {
            return new()
            {
                FeedType = "Atom",
                FeedVersion = "1.0",
                FieldMappings = new Dictionary<string, string>
                {
                    { "title", "Title" },
                    { "summary", "Description" },
                    { "link", "Link" },
                    { "published", "PublicationDate" },
                    { "id", "Id" },
                    { "content", "Content" },
                    { "category", "Category" },
                    { "author/name", "Author" }
                },
                NamespaceMappings = new Dictionary<string, string>
                {
                    { "atom", "http://www.w3.org/2005/Atom" }
                }
            };
        }
    }
}
