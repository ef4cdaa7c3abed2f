using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Scheduling.Interfaces
{
    /// <summary>
    /// Repository interface for managing schedule levels in the SQL database
    /// </summary>
    public interface IScheduleLevelRepository
    {
        /// <summary>
        /// Id, mode and search text default to 0, 0 and empty; results depend on the company and
        /// the given user.
        /// </summary>
        Task<List<ScheduleLevels>> GetScheduleLevelsListAsync(int companyId, TVTUser user, int id = 0, int mode = 0, string textToSearch = "");
        /// <summary>
        /// Gets a single schedule level by ID
        /// </summary>
        Task<ScheduleLevels> GetByIdAsync(int id);
        
        /// <summary>
        /// Updates the name of a schedule level
        /// </summary>
        Task RenameScheduleLevelAsync(int id, string name);
        /// <summary>
        /// This overload also takes the company and user, unlike the one above.
        /// </summary>
        Task RenameScheduleLevelAsync(int companyId, TVTUser user, int id, string name);
        
        /// <summary>
        /// Complete update of a schedule level
        /// </summary>
        Task UpdateScheduleLevelAsync(ScheduleLevels scheduleLevel, int userId);
        
        /// <summary>
        /// Updates only the level code of a schedule level
        /// </summary>
        Task UpdateScheduleLevelLevelAsync(ScheduleLevels scheduleLevel, int userId);
        
        /// <summary>
        /// Deletes a schedule level
        /// </summary>
        Task DeleteScheduleLevelAsync(int id);
        
        /// <summary>
        /// Deletes all schedules for a level except the specified one
        /// </summary>
        Task DeleteAllSchedulesForLevelAsync(int id, int except);        
        /// <summary>
        /// Same signature as DeleteAllSchedulesForLevelAsync; the level id is first and the
        /// schedule to keep is second.
        /// </summary>
        Task DeleteAllSchedulesForLevel2Async(int id, int except);
        
        /// <summary>
        /// Creates a new sub-level under a parent level
        /// </summary>
        Task <int> AddSubLevelAsync(int companyId, int master, string name, string paramSL, int masterLevel);
        
        /// <summary>
        /// Gets the complete path for a specific schedule level
        /// </summary>
        Task<string> GetFullScheduleLevelNameAsync(int levelId, TVTUser? user = null);
        
        /// <summary>
        /// Gets the schedule level ID from its path
        /// </summary>
        Task<int> GetScheduleLevelIdFromPathAsync(string fullPath, int companyId, NorraRia.Models.Users.TVTUser? user = null);
        
        /// <summary>
        /// Gets the schedule levels for a specific company from the provided starting point
        /// </summary>
        Task<List<ScheduleLevels>> GetScheduleLevelsHierarchyAsync(int companyId, int startingLevelId, int? userHeadLevel);
    }
}
