namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Administration des RecordSets
    /// </summary>
    public interface IRecordSetAdministrationService
    {
    }
}
