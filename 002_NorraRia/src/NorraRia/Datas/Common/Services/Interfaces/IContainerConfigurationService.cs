namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Configuration des conteneurs de RecordSet
    /// </summary>
    public interface IContainerConfigurationService
    {
    }
}
