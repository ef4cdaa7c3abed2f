namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Rendu HTML des aperçus
    /// </summary>
    public interface IPreviewRenderService
    {
    }
}
