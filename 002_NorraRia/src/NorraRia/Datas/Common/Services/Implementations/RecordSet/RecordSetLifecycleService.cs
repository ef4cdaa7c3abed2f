using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Cycle de vie des RecordSets (enregistré, appelé par aucun job)
    /// </summary>
    public class RecordSetLifecycleService : IRecordSetLifecycleService
    {
    }
}
