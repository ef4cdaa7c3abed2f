using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Dossier de cache d'un RecordSet : sous sa racine média s'il est privé, sinon sous MediasDir
    /// </summary>
    public class RecordSetPathService : IRecordSetPathService
    {
        public string GetRecordSetCachePath(RecordSetCacheModel recordSet, string mediasDir)
        {
            var root = recordSet.IsPrivate && ValidateMediaRootPath(recordSet.MediaRootPath) ? recordSet.MediaRootPath : mediasDir;
            return Path.Combine(root, "misc", "cache", "rss", recordSet.Id.ToString());
        }

        /// <summary>
        /// Chemin absolu, sans remontée de dossier ("..").
        /// </summary>
        public bool ValidateMediaRootPath(string mediaRootPath) =>
            !string.IsNullOrWhiteSpace(mediaRootPath)
            && Path.IsPathRooted(mediaRootPath)
            && !mediaRootPath.Replace('\\', '/').Split('/').Contains("..");
    }
}
