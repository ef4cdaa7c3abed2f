namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Cycle de vie des RecordSets
    /// </summary>
    public interface IRecordSetLifecycleService
    {
    }
}
