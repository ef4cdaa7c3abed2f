using System.Threading.Tasks;

namespace NorraRia.Datas.Configuration.Interfaces
{
    public interface IUpdateDatabaseDevicesStructure
    {
        /// <summary>
        /// Creates the devices database tables that do not exist yet. True when every table exists
        /// afterwards.
        /// </summary>
        Task<bool> UpdateDatabaseDefinitionSQLAsync();
    }
}
