namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Licences, synchronisation settings and device keys of the server (no caller in this tree
    /// uses a member yet).
    /// </summary>
    public interface IConfigurationService
    {
    }
}
