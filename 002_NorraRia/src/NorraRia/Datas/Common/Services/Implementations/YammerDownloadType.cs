namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Mode de téléchargement d'une pièce jointe Yammer
    /// </summary>
    public enum YammerDownloadType
    {
        Direct,
        SharePoint
    }
}
