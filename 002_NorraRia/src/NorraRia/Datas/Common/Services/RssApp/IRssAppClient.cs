namespace NorraRia.Datas.Common.Services.RssApp
{
    /// <summary>
    /// Client of the RSS.app service (feeds built from social-media pages).
    /// </summary>
    public interface IRssAppClient
    {
    }
}
