using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Niveaux de planification vus par un utilisateur
    /// </summary>
    public interface IScheduleLevelsService
    {
        /// <summary>
        /// -1 quand le chemin ne mène à aucun niveau accessible.
        /// </summary>
        Task<int> GetScheduleLevelIdFromPathAsync(string fullPath, int companyId, TVTUser? user);

        /// <summary>
        /// Le niveau racine de la société d'abord, puis les niveaux que l'utilisateur peut voir.
        /// </summary>
        Task<List<ScheduleLevels>> GetUserScheduleLevelsHierarchyAsync(int companyId, TVTUser user);
    }
}
