using System.ServiceModel.Syndication;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Recherche de l'image d'un élément de flux
    /// </summary>
    public interface IRssImageExtractor
    {
        string? ExtractImageUrl(SyndicationItem item);
    }
}
