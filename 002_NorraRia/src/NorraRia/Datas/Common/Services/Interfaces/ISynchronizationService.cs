namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Synchronisation: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface ISynchronizationService
    {
    }
}
