namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Élément d'un flux tel qu'il est écrit dans un RecordSet
    /// </summary>
    public class RssItem
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        public DateTime? PubDate { get; set; }

        public string Category { get; set; }

        public string Author { get; set; }

        public string Guid { get; set; }

        /// <summary>
        /// URL du média d'origine.
        /// </summary>
        public string Enclosure { get; set; }

        /// <summary>
        /// Chemin du média une fois téléchargé dans le cache du RecordSet.
        /// </summary>
        public string LocalEnclosure { get; set; }
    }
}
