/*
 * Declares the same shape as the capteur contract for IPX800 records, listed by site and mode and
 * deletable per batiment.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Sensors.Interfaces
{
    public interface IIPX800Repository
    {
        Task<List<IPX800>> GetIPX800Async(int site, int mode);
        Task UpdateAsync(IPX800 user);
        Task DeleteAsync(int id);
        Task DeleteAllByBatimentAsync(int batimentId);
        Task<int> CreateAsync(IPX800 user);
    }
}
