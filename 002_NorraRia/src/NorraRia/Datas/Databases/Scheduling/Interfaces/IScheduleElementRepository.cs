using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Scheduling.Interfaces
{
    /// <summary>
    /// Repository interface for SElement operations
    /// </summary>
    public interface IScheduleElementRepository
    {
        /// <summary>
        /// Get schedule element by ID without items
        /// </summary>
        Task<SElement> GetByIdAsync(int id);
        
        /// <summary>
        /// Get schedule element by ID with all its items
        /// </summary>
        Task<SElement> GetWithItemsByIdAsync(int id);
        
        /// <summary>
        /// Get all schedule element items for a specific schedule element
        /// </summary>
        Task<List<SEItem>> GetAllItemsByElementIdAsync(int sElementId);
        
        /// <summary>
        /// Create a new schedule element item
        /// </summary>
        Task CreateItemAsync(SEItem seItem, int userId);
        
        /// <summary>
        /// Update an existing schedule element item
        /// </summary>
        Task UpdateItemAsync(SEItem seItem, int userId);
        
        /// <summary>
        /// Create or update a schedule element item
        /// </summary>
        Task CreateOrUpdateItemAsync(SEItem seItem, int sElementId, int userId);
        
        /// <summary>
        /// Delete a schedule element item
        /// </summary>
        Task DeleteItemAsync(int seItemId, int userId);
    }
}
