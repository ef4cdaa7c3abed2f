using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Resolves schedule levels for a user through ScheduleLevelRepository. The user's headLevel
    /// restricts the levels to those whose masterLevel is that level; 0 shows them all.
    /// </summary>
    public class ScheduleLevelsService : IScheduleLevelsService
    {
        private readonly IScheduleLevelRepository _scheduleLevelRepository;

        public ScheduleLevelsService(IScheduleLevelRepository scheduleLevelRepository)
        {
            _scheduleLevelRepository = scheduleLevelRepository ?? throw new ArgumentNullException(nameof(scheduleLevelRepository));
        }

        public Task<int> GetScheduleLevelIdFromPathAsync(string fullPath, int companyId, TVTUser? user)
        {
            return _scheduleLevelRepository.GetScheduleLevelIdFromPathAsync(fullPath, companyId, user);
        }

        /// <summary>
        /// The hierarchy starts at the company's master level (level 0), which the list call
        /// creates when the company has none; without a master level the list is empty.
        /// </summary>
        public async Task<List<ScheduleLevels>> GetUserScheduleLevelsHierarchyAsync(int companyId, TVTUser user)
        {
            var levels = await _scheduleLevelRepository.GetScheduleLevelsListAsync(companyId, user);
            var root = levels.FirstOrDefault(l => l.level == 0);
            if (root == null)
                return new List<ScheduleLevels>();

            return await _scheduleLevelRepository.GetScheduleLevelsHierarchyAsync(companyId, root.compteur, user.headLevel);
        }
    }
}
