/*
 * Starts a SQL Server-compatible server in a temporary data folder, builds the main and devices
 * connection strings on its port, and loads the schema script from the repository into the main
 * database before any test runs. Execute gives tests a quick scalar query over a connection of its
 * own. Dispose stops the server, releases pooled connections and removes the folder.
 * TestConfiguration answers every configuration member with fixed values.
 */
using Microsoft.Data.SqlClient;
using NorraRia.Datas.Configuration.Interfaces;
using QuaviZo.sources;
using SqlServerStandIn;

namespace BackEnd.Tests
{
    /// <summary>
    /// A fresh main and devices database on the SQL Server stand-in, the main one with the base
    /// schema script applied; Configuration points the repositories at them. The tests begin
    /// behind TVToolsConfiguration's licence check, so they hand the repositories this instead.
    /// </summary>
    public sealed class SqlDatabase : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so two fixtures never share database files.
        /// </summary>
        private readonly string _dataDir = Directory.CreateTempSubdirectory("standin").FullName;
        private readonly StandInServer _server;

        public SqlDatabase()
        {
            // Start is given port 0; the connection strings then use whatever port the server
            // reports through Port.
            _server = StandInServer.Start(0, _dataDir);
            // Configuration has to be set before the Execute call below, which opens its
            // connection with Configuration.ConnectionString.
            Configuration = new TestConfiguration(ConnectionStringFor("Test_TVTools"), ConnectionStringFor("Test_TVToolsLANVORIX"));
            string root = AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder containing 002_NorraRia is found; if
            // none is, GetDirectoryName finally returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "002_NorraRia")))
                root = Path.GetDirectoryName(root)!;
            // The whole schema script goes to the main database as one command text.
            Execute(File.ReadAllText(Path.Combine(root, "002_NorraRia", "sql", "TVTools.sql")));
        }

        public ITVToolsConfiguration Configuration { get; }

        /// <summary>
        /// Both databases live on the same server and differ only in Initial Catalog; encryption is
        /// off with the certificate trusted, and MultipleActiveResultSets lets one connection keep
        /// several readers open.
        /// </summary>
        public string ConnectionStringFor(string database) =>
            $"Data Source=tcp:127.0.0.1,{_server.Port};Initial Catalog={database};User ID=sa;Password=sa;Encrypt=False;MultipleActiveResultSets=True;TrustServerCertificate=True";

        /// <summary>
        /// Runs a batch on the main database and returns the first column of the first row.
        /// </summary>
        public object? Execute(string sql)
        {
            // A new connection for each call, closed by the using, so nothing is held between
            // calls. ExecuteScalar gives null when the batch returns no rows, DBNull when the
            // first value is NULL, and otherwise a boxed value, such as an int for COUNT(*).
            using var connection = new SqlConnection(Configuration.ConnectionString);
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            // Pools are cleared after the server stops, so pooled connections to it are released.
            _server.Dispose();
            SqlConnection.ClearAllPools();
            // Deleting the folder can fail while files are still held; the IOException is ignored
            // and the folder stays behind.
            try { Directory.Delete(_dataDir, true); } catch (IOException) { }
        }

        /// <summary>
        /// All paths start empty and can be set, both company ids are 1, and initialization is
        /// always reported as done.
        /// </summary>
        internal sealed class TestConfiguration : ITVToolsConfiguration
        {
            public TestConfiguration(string connectionString, string deviceConnectionString)
            {
                ConnectionString = connectionString;
                DeviceConnectionString = deviceConnectionString;
            }

            public TVTOptions Options { get; } = new TVTOptions();
            public TVTOptionsLANVORIX MainOptions { get; } = new TVTOptionsLANVORIX();
            public TVTOptionsDevices DeviceOptions { get; } = new TVTOptionsDevices();
            public string LocalDir { get; set; } = "";
            public string TVToolsDir { get; set; } = "";
            public string MediasDir { get; set; } = "";
            public string MediasUrl { get; set; } = "";
            public string VideosDir { get; set; } = "";
            public string UploadPath { get; set; } = "";
            public string EhpadURL { get; set; } = "";
            public string EhpadPath { get; set; } = "";
            public string TVTSlidePath { get; set; } = "";
            public string TVTSlideURL { get; set; } = "";
            public string ConnectionString { get; }
            public string DeviceConnectionString { get; }
            public int CompanyId { get; set; } = 1;
            public int CompanyDevicesId { get; set; } = 1;
            public string QuaviZoName { get; set; } = "";
            public bool IsInitialized => true;
            public string Error => "";
            public bool Initialize(string localDir, string tvToolsDir, string logName) => true;
            /// <summary>
            /// Returns "1" whatever password and company are given.
            /// </summary>
            public string ConnectDevicesDatabase(string password, string company) => "1";
            /// <summary>
            /// The database type, source, options and prefix are ignored; only isDevicesDb chooses
            /// between the two connection strings given to the constructor.
            /// </summary>
            public string BuildConnectionString(int databaseType, string dataSource, string sqlOptions, string sqlPrefix, bool isDevicesDb = false) => isDevicesDb ? DeviceConnectionString : ConnectionString;
            public void EnsureDirectoryExists(string path) => Directory.CreateDirectory(path);
        }
    }
}
