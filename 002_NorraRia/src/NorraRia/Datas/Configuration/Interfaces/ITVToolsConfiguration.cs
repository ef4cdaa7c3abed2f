/*
 * Declares the server's TVTools settings: option objects, folder paths and URLs, database
 * connection strings, company ids, and an initialization state with its error. It also declares
 * the calls that initialize it and that build or open connections.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Configuration.Interfaces
{
    /// <summary>
    /// The TVTools configuration of this server: options, folders and database connections.
    /// </summary>
    public interface ITVToolsConfiguration
    {
        TVTOptions Options { get; }
        TVTOptionsLANVORIX MainOptions { get; }
        TVTOptionsDevices DeviceOptions { get; }

        string LocalDir { get; }
        string TVToolsDir { get; }

        string MediasDir { get; }
        string MediasUrl { get; }
        string VideosDir { get; }
        string UploadPath { get; }
        string EhpadURL { get; }
        string EhpadPath { get; }
        string TVTSlidePath { get; }
        string TVTSlideURL { get; }

        string ConnectionString { get; }
        /// <summary>
        /// UpdateDatabaseDevicesStructure reads this once at construction and throws when it is
        /// null.
        /// </summary>
        string DeviceConnectionString { get; }
        int CompanyId { get; }
        int CompanyDevicesId { get; }
        string QuaviZoName { get; }

        bool IsInitialized { get; }
        string Error { get; }

        bool Initialize(string localDir, string tvToolsDir, string logName);
        string ConnectDevicesDatabase(string password, string company);
        string BuildConnectionString(int databaseType, string dataSource, string sqlOptions, string sqlPrefix, bool isDevicesDb = false);
        void EnsureDirectoryExists(string path);
    }
}
