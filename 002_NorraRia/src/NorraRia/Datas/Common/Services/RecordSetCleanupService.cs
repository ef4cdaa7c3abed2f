using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services
{
    /// <summary>
    /// Nettoyage du cache des RecordSets (enregistré, appelé par aucun job)
    /// </summary>
    public class RecordSetCleanupService : IRecordSetCleanupService
    {
    }
}
