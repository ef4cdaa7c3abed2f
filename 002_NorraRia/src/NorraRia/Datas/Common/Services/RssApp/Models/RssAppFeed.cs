namespace NorraRia.Datas.Common.Services.RssApp.Models
{
    /// <summary>
    /// Flux RSS.app créé à partir d'une page de réseau social
    /// </summary>
    public class RssAppFeed
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string SourceUrl { get; set; }

        public string RssFeedUrl { get; set; }

        public string Platform { get; set; }

        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Réponse à la création d'un flux RSS.app
    /// </summary>
    public class RssAppCreateFeedResponse
    {
        public bool Success { get; set; }

        public RssAppFeed? Feed { get; set; }

        public string? Message { get; set; }

        public string? Error { get; set; }
    }
}
