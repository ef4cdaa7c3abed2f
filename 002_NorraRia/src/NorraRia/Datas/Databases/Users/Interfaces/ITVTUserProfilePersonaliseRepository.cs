/*
 * Declares listing, updating, creating and deleting customised user profiles; creation takes the
 * profile text and its name and returns an int.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Users.Interfaces
{
    public interface ITVTUserProfilePersonaliseRepository
    {
        Task<List<TVTUserProfilePersonalise>> GetAllAsync();
        Task UpdateAsync(TVTUserProfilePersonalise profile);
        Task<int> CreateAsync(string profile, string profileName);
        Task DeleteAsync(int id);
    }
}
