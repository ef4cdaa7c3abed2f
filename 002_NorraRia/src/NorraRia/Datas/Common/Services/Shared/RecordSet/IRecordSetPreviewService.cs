namespace NorraRia.Datas.Common.Services.Shared.RecordSet
{
    /// <summary>
    /// Aperçu temporaire des RecordSets
    /// </summary>
    public interface IRecordSetPreviewService
    {
        Task CleanupTemporaryRecordSetAsync(int recordSetId);
    }
}
