namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Nettoyage du cache des RecordSets
    /// </summary>
    public interface IRecordSetCleanupService
    {
    }
}
