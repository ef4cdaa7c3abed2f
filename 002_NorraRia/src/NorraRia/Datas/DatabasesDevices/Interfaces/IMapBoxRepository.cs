/*
 * Declares async data access for two map item kinds, mapBoxItem and mapBoxMTItem, each with the
 * same four operations: listing by a string parameter, inserting with an int result, and updating
 * and deleting by int id with a bool result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Interface du repository MapBox - Gestion des items de cartes
    /// </summary>
    public interface IMapBoxRepository
    {
        Task<List<mapBoxItem>> GetMapboxItemsAsync(string param);
        Task<int> InsertMapboxItemAsync(mapBoxItem item);
        Task<bool> UpdateMapboxItemAsync(mapBoxItem item);
        Task<bool> DeleteMapboxItemAsync(int id);
        Task<List<mapBoxMTItem>> GetMapBoxMTItemsAsync(string param);
        Task<int> InsertMapBoxMTItemAsync(mapBoxMTItem item);
        Task<bool> UpdateMapBoxMTItemAsync(mapBoxMTItem item);
        Task<bool> DeleteMapBoxMTItemAsync(int id);
    }
}
