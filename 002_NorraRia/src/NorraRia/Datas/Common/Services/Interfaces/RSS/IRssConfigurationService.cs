namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Configuration des flux
    /// </summary>
    public interface IRssConfigurationService
    {
    }
}
