/*
 * Declares lookup, update, delete and add operations for TVTUser accounts, with lists scoped to a
 * company and optional id, type and name-search filters.
 */
using NorraRia.Models.Users;

namespace NorraRia.Datas.Databases.Users.Interfaces
{
    public interface ITVTUserRepository
    {
        Task<List<TVTUser>> GetUserListAsync(int companyId, bool import, int id = 0, int type = 0, string nameForSearch = "");
        Task<TVTUser?> GetUserByNameAsync(string email);
        /// <summary>
        /// Looks a user up by email, with mode and admin both defaulting to 0; the result can be
        /// null.
        /// </summary>
        Task<TVTUser?> GetUserAsync(string email, int mode = 0, int admin = 0);
        Task<TVTUser?> GetUserByIdAsync(int id);
        Task<bool> UpdateUserAsync(TVTUser user);
        Task<bool> UpdateUserAPIKeyAsync(int userId, string AIApiKey);
		Task<bool> DeleteUserAsync(int id);
		Task<bool> AddUserAsync(TVTUser user, int companyId);
	}
}
