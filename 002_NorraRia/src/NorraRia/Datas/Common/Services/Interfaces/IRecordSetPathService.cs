using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Chemins du cache des RecordSets
    /// </summary>
    public interface IRecordSetPathService
    {
        string GetRecordSetCachePath(RecordSetCacheModel recordSet, string mediasDir);

        bool ValidateMediaRootPath(string mediaRootPath);
    }
}
