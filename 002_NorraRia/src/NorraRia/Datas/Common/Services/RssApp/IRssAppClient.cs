using NorraRia.Datas.Common.Services.RssApp.Models;

namespace NorraRia.Datas.Common.Services.RssApp
{
    /// <summary>
    /// Client de l'API RSS.app (conversion des pages de réseaux sociaux en flux RSS)
    /// </summary>
    public interface IRssAppClient
    {
        /// <summary>
        /// Vrai pour un client DataHub : le cache des flux vient du serveur central
        /// </summary>
        bool IsDataHubMode { get; }

        bool RequiresRssApp(string url);

        Task<RssAppCreateFeedResponse> CreateFeedAsync(string url, int? recordSetId = null);

        Task<List<RssAppFeed>> GetAllFeedsAsync();
    }
}
