/*
 * Declares data access for capteur records: listing them by site and mode, creating, updating and
 * deleting them, deleting them in bulk per batiment, and handling a command with its parameters.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Sensors.Interfaces
{
    public interface ICapteurRepository
    {
        Task<List<capteur>> GetCapteursAsync(int site, int mode);
        Task UpdateAsync(capteur user);
        Task DeleteAsync(int id);
        Task DeleteAllByBatimentAsync(int batimentId);
        Task<int> CreateAsync(capteur user);
        Task GereCapteurCommandeAsync(int idCapteur, int numCom, int numParam, DateTime dt, string Param1);
    }
}
