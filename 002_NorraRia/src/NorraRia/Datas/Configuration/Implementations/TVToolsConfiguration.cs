/*
 * Loads the server's configuration at start-up and keeps it in read-only properties. Initialize
 * runs a fixed sequence: it unlocks the Chilkat library, reads an XML options file and its
 * encrypted secure part, and builds SQL Server connection strings. It then checks a company's
 * credentials to get its ID and a scheduler name, reads per-company and device options from two
 * databases, clears expired cached record sets, and rewrites the web service URL. Each step
 * depends on state set by the ones before it, such as ConnectionString, CompanyId and MediasDir.
 * Failures are stored in Error and logged through AjouteDebug; Initialize reports them by
 * returning false rather than throwing.
 */
using QuaviZo.sources;
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;
using System.Text;
using Chilkat;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Generic;
using System.Linq;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    /// <summary>
    /// Holds one configuration snapshot; the properties below stay null or zero until Initialize
    /// has reached the step that sets them.
    /// </summary>
    public class TVToolsConfiguration : ITVToolsConfiguration
    {
        /// <summary>
        /// Decrypts values as they are used, because sensitive fields of Options are kept encrypted
        /// in memory.
        /// </summary>
        private readonly ICryptoService _cryptoService;
        private readonly ILogger _logger;
        
        /// <summary>
        /// Comes from the XML options file, with the secure fields re-encrypted by
        /// DecryptTVTOptions; serverURL may later be replaced by UpdateServerUrl.
        /// </summary>
        public TVTOptions Options { get; private set; }
        /// <summary>
        /// The mainOptions row of the current company in the main database, or an empty instance
        /// when no row could be read.
        /// </summary>
        public TVTOptionsLANVORIX MainOptions { get; private set; }
        /// <summary>
        /// The first mainOptions row of the devices database, or an empty instance when there is no
        /// row or the read failed.
        /// </summary>
        public TVTOptionsDevices DeviceOptions { get; private set; }
        
        public string LocalDir { get; private set; }
        public string TVToolsDir { get; private set; }
        
        // Dossiers
        public string MediasDir { get; private set; }
        /// <summary>
        /// Read from AppConfig, not from the database, and set only when the company's main options
        /// row was found.
        /// </summary>
        public string MediasUrl { get; private set; }
        /// <summary>
        /// Built from MediasDir, so it stays null when no main options row was found.
        /// </summary>
        public string VideosDir { get; private set; }
        /// <summary>
        /// Read from AppConfig, and like the other paths left null if the main options row is
        /// missing.
        /// </summary>
        public string UploadPath { get; private set; }
        /// <summary>
        /// No code here sets this property, so it keeps its default null.
        /// </summary>
        public string EhpadURL { get; private set; }
        /// <summary>
        /// No code here sets this property, so it keeps its default null.
        /// </summary>
        public string EhpadPath { get; private set; }
        /// <summary>
        /// MediasDir followed by the TVTSlide folder; null when no main options row was found.
        /// </summary>
        public string TVTSlidePath { get; private set; }
        /// <summary>
        /// Read from AppConfig when the main options row was found.
        /// </summary>
        public string TVTSlideURL { get; private set; }
        
        // Connexions
        public string ConnectionString { get; private set; }
        /// <summary>
        /// Same server and options as ConnectionString, but the catalog uses the devices database
        /// name.
        /// </summary>
        public string DeviceConnectionString { get; private set; }
        /// <summary>
        /// The companyID returned for the configured company name and password in the main
        /// database.
        /// </summary>
        public int CompanyId { get; private set; }
        /// <summary>
        /// Stays 0 when there are no device options or when the value from the devices database
        /// does not parse as an integer.
        /// </summary>
        public int CompanyDevicesId { get; private set; }
        /// <summary>
        /// The text of the decrypted company key up to its first comma, or "Bad Hash", "Error" or
        /// an empty string (see ExtractSchedulerName).
        /// </summary>
        public string QuaviZoName { get; private set; }
        
        // Status et erreurs
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Last error text; note that both database option loaders reset it to null when they
        /// start.
        /// </summary>
        public string Error { get; private set; }
        
        // Constructeur
        public TVToolsConfiguration(ICryptoService cryptoService, ILogger logger)
        {
            // With no crypto service injected, a DefaultCryptoService is created; the "as" cast
            // passes null when the logger is not an ILogger<DefaultCryptoService>.
            _cryptoService = cryptoService ?? new DefaultCryptoService(logger as ILogger<DefaultCryptoService>);
            _logger = logger;
            IsInitialized = false;
        }
        
        /// <summary>
        /// Runs the start-up sequence once; after a failure IsInitialized stays false, so a later
        /// call runs every step again.
        /// </summary>
        public bool Initialize(string localDir, string tvToolsDir, string logName)
        {
            // A second call after success returns at once and reloads nothing.
            if (IsInitialized)
            {
                return true;
            }
            
            try
            {
                // Clears the previous attempt's error so the caller only sees messages from this
                // run.
                Error = "";
                IsInitialized = false;
                
                LocalDir = localDir;
                TVToolsDir = tvToolsDir;
                
                // 1. Initialiser Chilkat
                AjouteDebug("Initializing TVTools Configuration");
                // Only the first three steps can stop initialization; each returns false after
                // logging why.
                if (!InitializeChilkat())
                {
                    return false;
                }
                
                // 2. Charger les options
                if (!LoadOptionsFromFile())
                {
                    return false;
                }
                
                // 3. Se connecter à la base de données
                if (!ConnectToDatabase())
                {
                    return false;
                }
                
                // 4. Récupérer les options principales depuis la base de données
                LoadMainOptionsFromDatabase();
                
                // 5. Nettoyer les RecordSets temporaires périmés
                CleanupTemporaryRecordSets();
                
                // 6. Mettre à jour l'URL du serveur
                UpdateServerUrl();
                
                // Set only here, after every step; the later steps log their problems but never
                // block success.
                IsInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                // Catches anything the steps let through, including exceptions from
                // ConnectDevicesDatabase or ProcessBufferValues that their callers do not handle.
                Error = $"Initialization error: {ex.Message}";
                AjouteDebug(Error);
                return false;
            }
        }
        
        /// <summary>
        /// Unlocks the Chilkat bundle for the whole process; on failure the library's own
        /// LastErrorText is copied into Error.
        /// </summary>
        private bool InitializeChilkat()
        {
            try
            {
                Global globalObj = new Global();
                bool success = globalObj.UnlockBundle("YOUR_CHILKAT_UNLOCK_CODE");
                
                if (!success)
                {
                    Error = $"Chilkat error: {globalObj.LastErrorText}";
                    AjouteDebug(Error);
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Error = $"Chilkat initialization error: {ex.Message}";
                AjouteDebug(Error);
                return false;
            }
        }
        
        /// <summary>
        /// Loads the options file "prive\QuaviZoOptions.xml" under TVToolsDir, then replaces its
        /// secure fields with the decrypted-and-re-encrypted values.
        /// </summary>
        private bool LoadOptionsFromFile()
        {
            try
            {
                Options = new TVTOptions();
                
                // Uses backslash separators, so the path is in Windows form.
                string filePath = TVToolsDir + "\\prive\\QuaviZoOptions.xml";
                // DeserializeObject returns the passed default instance when the file is missing
                // or malformed, so in that case loading continues with default values and Error
                // holds the deserialization message.
                Options = (TVTOptions)DeserializeObject(filePath, Options);
                
                // Only a null result from the serializer reaches this branch; a read failure
                // returns the non-null default instead.
                if (Options == null)
                {
                    Error = "Cannot load QuaviZoOptions.xml";
                    AjouteDebug(Error);
                    return false;
                }
                
                // Décrypter les valeurs sensibles
                Options = DecryptTVTOptions(Options);
                
                return true;
            }
            catch (Exception ex)
            {
                Error = $"Error loading options file: {ex.Message}";
                AjouteDebug(Error);
                return false;
            }
        }
        
        /// <summary>
        /// Builds both connection strings, checks the company credentials in the main database,
        /// then optionally reads device options and checks the same credentials in the devices
        /// database.
        /// </summary>
        private bool ConnectToDatabase()
        {
            try
            {
                if (Options == null)
                {
                    AjouteDebug("Cannot connect to database: No options loaded");
                    return false;
                }
                
                // Préparer la chaîne de connexion SQL Server
                string sqlName = _cryptoService.DecryptString(Options.sqlName);
                string sqlOptions = _cryptoService.DecryptString(Options.sqlOptions);
                string sqlPrefix = Options.sqlPrefix;
                
                // The catalog comes from the prefix. For example, prefix "ACME" gives
                // "ACME_TVTools" for the main database and "ACME_TVToolsLANVORIX" for the devices
                // database. With no prefix, the names are "TVTools" and "TVToolsLANVORIX".
                ConnectionString = BuildConnectionString(2, sqlName, sqlOptions, sqlPrefix);
                // The final true selects the devices catalog name in BuildConnectionString.
                DeviceConnectionString = BuildConnectionString(2, sqlName, sqlOptions, sqlPrefix, true);
                
                // Connexion à la base de données pour obtenir l'ID de la société
                var result = ConnectToSqlServer(ConnectionString, 
                    _cryptoService.DecryptString(Options.serverPassword),
                    _cryptoService.DecryptString(Options.serverCompany));
                
                // A non-empty Error means the SQL call threw, for example because the server could
                // not be reached.
                if (!string.IsNullOrEmpty(result.Error))
                {
                    AjouteDebug($"Connect error: {result.Error}");
                    return false;
                }
                
                // "0" is the default in SqlConnectionResult, so it means no Companies row matched
                // the name and password.
                if (result.CompanyId == "0")
                {
                    AjouteDebug("Connect error: incorrect company or password");
                    return false;
                }
                
                // Throws if companyID is not numeric; the outer catch then turns that into a false
                // return.
                CompanyId = int.Parse(result.CompanyId);
                // The company's "key" column is decoded into the scheduler name.
                QuaviZoName = ExtractSchedulerName(result.ServerKey);

                // A null result means no row or a database error; the devices login is then
                // skipped and CompanyDevicesId keeps its current value.
                DeviceOptions = LoadDeviceOptionsFromDatabase();
                if (DeviceOptions == null)
                {
                    DeviceOptions = new TVTOptionsDevices();
                }
                else
                {
                    // Any exception here is rethrown by ConnectDevicesDatabase and makes the whole
                    // method return false.
                    var companyDevicesId=ConnectDevicesDatabase(
                        _cryptoService.DecryptString(Options.serverPassword),
                        _cryptoService.DecryptString(Options.serverCompany));
                    try
                    {
                        // A NULL companyID comes back as an empty string, which fails to parse and
                        // leaves CompanyDevicesId unchanged.
                        CompanyDevicesId = int.Parse(companyDevicesId);
                    }
                    catch
                    {
                    }
                    AjouteDebug("CompanyDevicesId="+CompanyDevicesId);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Error = $"Database connection error: {ex.Message}";
                AjouteDebug(Error);
                AjouteDebug("C Exception " + Error);
                return false;
            }
        }
                /// <summary>
                /// Looks up the company ID in the devices database with the given name and
                /// password, returning "0" when no row matches; it needs DeviceConnectionString, so
                /// it must run after ConnectToDatabase has built it.
                /// </summary>
                public string ConnectDevicesDatabase(string password, string company)
        {
            string companyId = "0";
            using (var connection = new SqlConnection(DeviceConnectionString))
                {
                    try
                    {
                        connection.Open();
            
                        string query = "SELECT companyID FROM Companies WHERE Name = @Company AND password = @Password";
                        using (var command = new SqlCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@Company", company);
                            command.Parameters.AddWithValue("@Password", password);
                
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    // A NULL column is read as DBNull, whose ToString gives an
                                    // empty string, so the "0" fallback does not apply to it.
                                    companyId = reader["companyID"]?.ToString() ?? "0";
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AjouteDebug("ConnectDevicesDatabase P"+ "exception");
                        _logger.LogError(ex, "Error connecting to SQL database: {Message}", ex.Message);
                        // Rethrows after logging, so the caller decides whether this is fatal.
                        throw;
                    }
                }
            
            return companyId;
        }
        /// <summary>
        /// Loads the company's main options and derives the media paths from them; with no row,
        /// only an empty options object is set and the paths stay null.
        /// </summary>
        private void LoadMainOptionsFromDatabase()
        {
            MainOptions = LoadOptionsFromDatabase();
            
            // LoadOptionsFromDatabase returns null both when there is no row and when the query
            // failed.
            if (MainOptions == null)
            {
                MainOptions = new TVTOptionsLANVORIX();
                return;
            }
            
            // Traitement des valeurs buffer
            ProcessBufferValues();
            
            // Définir les chemins
            MediasDir = MainOptions.tvtoolsLocalDir;
            // The URL comes from the application settings while the folder comes from the
            // database, so the two are configured separately.
            MediasUrl = AppConfig.Configuration.mediasURL;
            // For example, a tvtoolsLocalDir of D:\Medias gives D:\Medias\videos.
            VideosDir = MediasDir + "\\videos";
            UploadPath = AppConfig.Configuration.uploadMedias;
            
            // For example, D:\Medias gives D:\Medias\TVTSlide.
            TVTSlidePath = MediasDir + "\\TVTSlide";
            TVTSlideURL = AppConfig.Configuration.tvtslideURL;
            
            
        }
        
        /// <summary>
        /// Reads only the first mainOptions row of the devices database, with no company filter,
        /// into a TVTOptionsDevices object; returns null on no row or error.
        /// </summary>
        private TVTOptionsDevices LoadDeviceOptionsFromDatabase()
        {
            TVTOptionsDevices result = null;
            // Resets Error so that a failure here replaces any earlier message.
            this.Error = null;

            try
            {
                using (var connection = new SqlConnection(DeviceConnectionString))
                {
                    connection.Open();
            
                    string query = $"SELECT * FROM mainOptions;";
            
                    using (var command = new SqlCommand(query, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row is used; any further rows are ignored.
                        if (reader.Read())
                        {
                            result = new TVTOptionsDevices();
                    
                            // Chargement des valeurs bufSX
                            for (int i = 0; i < result.optionsNumber; i++)
                            {
                                // Column names are 1-based, so array index 0 reads bufSX1 and
                                // index 9 reads bufSX10.
                                string fieldNameSX = $"bufSX{i + 1}";
                                // The "as" cast leaves a null entry for NULL or non-text columns.
                                result.bufSX[i] = reader[fieldNameSX] as string;
                        
                                // Chargement des valeurs bufVX
                                string fieldNameVX = $"bufVX{i + 1}";
                                // NULL columns and values that do not parse as integers keep the
                                // default held in the array.
                                if (reader[fieldNameVX] != null && reader[fieldNameVX] != DBNull.Value)
                                {
                                    try
                                    {
                                        result.bufVX[i] = int.Parse(reader[fieldNameVX].ToString());
                                    }
                                    catch { /* Ignorer les erreurs de conversion */ }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is stored and logged but not thrown; the caller sees only the null
                // result.
                this.Error = ex.Message;
                AjouteDebug("Error loading device options from devices database: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Unpacks the two memo columns into the option arrays by argument position. In bufMemo2,
        /// arguments 1 to 30 go to bufVX1, 31 to 60 to bufSX1 and 61 to 90 to bufVX2. Arguments 1
        /// to 30 of bufMemo1 go to bufSX2. An empty argument leaves the existing array entry
        /// unchanged.
        /// </summary>
        private void ProcessBufferValues()
        {
            if (!string.IsNullOrEmpty(MainOptions.bufMemo2))
            {
                // Each target array must have at least 30 entries, or the index throws and
                // Initialize fails.
                for (int i = 0; i < 30; i++)
                {
                    string val = basicParametersClass.getArgument(MainOptions.bufMemo2, i + 1);
                    if (!string.IsNullOrEmpty(val))
                    {
                        try
                        {
                            // Values that do not parse keep the previous entry instead of stopping
                            // the loop.
                            MainOptions.bufVX1[i] = int.Parse(val);
                        }
                        catch { /* Ignorer les erreurs */ }
                    }
                }
                
                for (int i = 0; i < 30; i++)
                {
                    // Offset 31: for example, i = 0 reads argument 31 into bufSX1[0].
                    string val = basicParametersClass.getArgument(MainOptions.bufMemo2, i + 31);
                    if (!string.IsNullOrEmpty(val))
                    {
                        MainOptions.bufSX1[i] = val;
                    }
                }
                
                for (int i = 0; i < 30; i++)
                {
                    // Offset 61: for example, i = 29 reads argument 90 into bufVX2[29].
                    string val = basicParametersClass.getArgument(MainOptions.bufMemo2, i + 61);
                    if (!string.IsNullOrEmpty(val))
                    {
                        try
                        {
                            MainOptions.bufVX2[i] = int.Parse(val);
                        }
                        catch { /* Ignorer les erreurs */ }
                    }
                }
            }
            
            if (!string.IsNullOrEmpty(MainOptions.bufMemo1))
            {
                for (int i = 0; i < 30; i++)
                {
                    // bufMemo1 has only one block of 30 text values, so its offsets start at 1.
                    string val = basicParametersClass.getArgument(MainOptions.bufMemo1, i + 1);
                    if (!string.IsNullOrEmpty(val))
                    {
                        MainOptions.bufSX2[i] = val;
                    }
                }
            }
        }
        /// <summary>
        /// Deletes temporary cached record sets (RefCount -1) that have expired, first removing
        /// their folders and then their rows. It is best effort and never affects the result of
        /// Initialize.
        /// </summary>
        private void CleanupTemporaryRecordSets()
{
    try
    {
        AjouteDebug("Cleaning up temporary RecordSets...");
        
        using (var connection = new SqlConnection(ConnectionString))
        {
            connection.Open();
            
            // 1. Récupérer les IDs des RecordSets temporaires expirés
            var expiredIds = new List<int>();
            
            // Expiry is decided by the database clock through GETDATE(), not by the clock of this
            // machine.
            string selectQuery = @"
                SELECT Id 
                FROM RecordSetCache 
                WHERE RefCount = -1
                  AND (
                    -- Si ExpiresAt est défini, vérifier s'il est dépassé
                    (ExpiresAt IS NOT NULL AND ExpiresAt < GETDATE())
                    OR
                    -- Si ExpiresAt n'est pas défini, vérifier si créé il y a plus de 2 mois (60 jours)
                    (ExpiresAt IS NULL AND LastFetch < DATEADD(DAY, -60, GETDATE()))
                  )
                ";
            
            // All IDs are read and the reader is closed before any delete runs on the same
            // connection.
            using (var selectCommand = new SqlCommand(selectQuery, connection))
            using (var reader = selectCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    expiredIds.Add(reader.GetInt32(0));
                }
            }
            
            if (expiredIds.Any())
            {
                AjouteDebug($"Found {expiredIds.Count} temporary RecordSets to clean up");
                
                // 2. Supprimer les dossiers physiques
                foreach (var id in expiredIds)
                {
                    try
                    {
                        // For id 42 this is MediasDir\misc\cache\rss\42; when MediasDir is null
                        // the empty string makes the path relative to the current directory.
                        string cacheDir = Path.Combine(MediasDir ?? "", "misc", "cache", "rss", id.ToString());
                        if (Directory.Exists(cacheDir))
                        {
                            // Recursive, so the whole cache folder of that record set is removed
                            // with its files.
                            Directory.Delete(cacheDir, true);
                            AjouteDebug($"Deleted cache directory: {cacheDir}");
                        }
                        
                        // 3. Supprimer de la base de données
                        using (var deleteCommand = new SqlCommand(@"
                            DELETE FROM RecordSetCache WHERE Id = @Id;", connection))
                        {
                            // The row is deleted only after its folder is gone; if the folder
                            // delete throws, the row is kept and is selected again at the next
                            // start.
                            deleteCommand.Parameters.AddWithValue("@Id", id);
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each ID has its own try, so one failing record set does not stop the
                        // others.
                        AjouteDebug($"Error cleaning RecordSet {id}: {ex.Message}");
                    }
                }
                
                AjouteDebug($"Cleanup completed: {expiredIds.Count} temporary RecordSets removed");
            }
            else
            {
                AjouteDebug("No temporary RecordSets to clean up");
            }
        }
    }
    catch (Exception ex)
    {
        // Connection or query errors are only logged as a warning.
        AjouteDebug($"Warning: RecordSet cleanup failed: {ex.Message}");
    }
}
        
        private void UpdateServerUrl()
        {
            // Mise à jour de l'URL du serveur si nécessaire
            if (MainOptions?.bufSX != null && MainOptions.bufSX.Length > 10 && 
                !string.IsNullOrEmpty(MainOptions.bufSX[10]))
            {
                string serverURL = MainOptions.bufSX[10];
                AjouteDebug($"Set connection url from {serverURL}");
                
                int pos = serverURL.LastIndexOf('/');
                // A value with no slash is only logged and does not change serverURL.
                if (pos != -1)
                {
                    serverURL = serverURL.Substring(0, pos) + "/nvs/TVToolsWebservice.asmx";
                    AjouteDebug($"Set connection url to {serverURL}");
                    
                    // This changes only the in-memory Options object.
                    if (serverURL != Options.serverURL)
                    {
                        Options.serverURL = serverURL;
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; on failure it records
        /// Error and rethrows so that the caller's catch handles it.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            try
            {
                SqlConnection connection = new SqlConnection(ConnectionString);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                Error = $"Error creating database connection: {ex.Message}";
                AjouteDebug(Error);
                throw;
            }
        }
        
        /// <summary>
        /// Only databaseType 2 (SQL Server) produces a string; any other value returns an empty
        /// string.
        /// </summary>
        public string BuildConnectionString(int databaseType, string dataSource, string sqlOptions, string sqlPrefix, bool isDevicesDb = false)
        {
            string result = ""; 
            if (databaseType == 2) 
            {
                result = "Data Source = " + dataSource;
                
                string catalog;
                if (!string.IsNullOrEmpty(sqlPrefix))
                    catalog = sqlPrefix + (isDevicesDb ? "_TVToolsLANVORIX" : "_TVTools");
                else
                    catalog = isDevicesDb ? "TVToolsLANVORIX" : "TVTools";
                
                // With no sqlOptions, Windows integrated security is used; otherwise the text,
                // such as credentials, is inserted unchanged before the catalog. For example,
                // source SRV with no options and no prefix gives "Data Source = SRV;
                // Trusted_Connection = true; Initial Catalog = TVTools;..." with MARS and
                // TrustServerCertificate added.
                if (string.IsNullOrEmpty(sqlOptions))
                    result = result + "; Trusted_Connection = true; Initial Catalog = " + catalog + ";MultipleActiveResultSets = True; TrustServerCertificate = True;";
                else
                    result = result + $";{sqlOptions}; Initial Catalog = {catalog};MultipleActiveResultSets = True; TrustServerCertificate = True;";
            }

            return result;
        }

        /// <summary>
        /// Checks the company name and password against Companies and returns the company ID,
        /// protocol and key. Exceptions do not escape: they are put into result.Error, and the
        /// connection is closed in finally.
        /// </summary>
        private SqlConnectionResult ConnectToSqlServer(string connectionString, string password, string company)
        {
            var result = new SqlConnectionResult();
            SqlConnection connection = null;
            
            try
            {
                // Logs only the DataSource part, so options such as credentials in the connection
                // string are left out of the log.
                AjouteDebug("Connecting to SQL Server: " + new SqlConnectionStringBuilder(connectionString).DataSource);
                
                connection = new SqlConnection(connectionString);
                connection.Open();
                
                string query = "SELECT * FROM Companies WHERE ((Name=@Company) AND (password=@Password));";
                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Company", company);
                    command.Parameters.AddWithValue("@Password", password);
                    
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is used; with no match the result keeps its
                        // defaults, so CompanyId stays "0".
                        if (reader.Read())
                        {
                            string key1 = reader["key1"].ToString();
                            try 
                            {
                                // A key1 that is not numeric, including NULL read as an empty
                                // string, leaves Protocol at 0.
                                result.Protocol = int.Parse(key1);
                            }
                            catch { }
                            
                            result.CompanyId = reader["companyID"].ToString();
                            // NULL key columns give an empty string, which ExtractSchedulerName
                            // turns into an empty name.
                            result.ServerKey = reader["key"].ToString() ?? "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                AjouteDebug("SQL connection error: " + ex.Message);
            }
            finally
            {
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {
                    connection.Close();
                }
            }
            
            return result;
        }

        private void RegisterConnectionInJournal(SqlConnection connection)
        {
            try
            {
                string insertQuery = "INSERT INTO Journal([user],[connexionDate]) VALUES (@user, @date); SELECT @@Identity;";
                
                using (var command = new SqlCommand(insertQuery, connection))
                {
                    command.Parameters.AddWithValue("@user", "ConfigService");
                    command.Parameters.AddWithValue("@date", DateTime.Now);
                    
                    int rowId = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                AjouteDebug("Error registering connection in journal: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Reads the mainOptions row for CompanyId from the main database, so it must run after
        /// ConnectToDatabase. It returns null when there is no row or when an error occurs.
        /// </summary>
        private TVTOptionsLANVORIX LoadOptionsFromDatabase()
        {
            TVTOptionsLANVORIX result = null;
            this.Error = null;

            try
            {
                // CreateConnection rethrows on failure, which the catch below turns into a null
                // result.
                using (var connection = CreateConnection())
                {
                    string query = "SELECT * FROM mainOptions WHERE ((mainOptions.company_ID)=@CompanyId);";
                    
                    using (var command = new SqlCommand(query, connection))
                    {
                        // CompanyId is the value set by ConnectToDatabase; before that it is 0.
                        command.Parameters.AddWithValue("@CompanyId", CompanyId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = new TVTOptionsLANVORIX();

                            // Chargement des champs de base
                            result.tvtoolsLocalDir = reader["tvtoolsLocalDir"] as string;
                            
                            // Chargement des valeurs bufSX
                            for (int i = 0; i < result.optionsNumber; i++)
                            {
                                string fieldNameSX = $"bufSX{i + 1}";
                                // Same 1-based column naming as the devices loader: index i reads
                                // bufSX(i+1).
                                result.bufSX[i] = reader[fieldNameSX] as string;
                                
                                // Chargement des valeurs bufVX
                                string fieldNameVX = $"bufVX{i + 1}";
                                if (reader[fieldNameVX] != null && reader[fieldNameVX] != DBNull.Value)
                                {
                                    try
                                    {
                                        result.bufVX[i] = int.Parse(reader[fieldNameVX].ToString());
                                    }
                                    catch { /* Ignorer les erreurs de conversion */ }
                                }
                            }
                            
                            // Vérification et correction de certaines valeurs
                            if (string.IsNullOrEmpty(result.bufSX[11]) && !string.IsNullOrEmpty(result.bufSX[10]))
                            {
                                result.bufSX[11] = result.bufSX[10] + "/videos";
                            }
                            
                            // Chargement des mémos
                            result.bufMemo1 = reader["bufMemo1"] as string;
                            // The memo columns are read here and later split by
                            // ProcessBufferValues.
                            result.bufMemo2 = reader["bufMemo2"] as string;
                        }
                    }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                AjouteDebug("Error loading options from database: " + ex.Message);
            }

            return result;
        }
        
        /// <summary>
        /// When options.encrypted holds encrypted XML, it is decrypted and parsed as
        /// TVTOptionsSecure. The secure values are copied into options and most of them are
        /// re-encrypted in place. The object is then marked "new" so that it is not processed
        /// again.
        /// </summary>
        private TVTOptions DecryptTVTOptions(TVTOptions options)
        {
            try
            {
                // An empty value or "new" means there is nothing to decrypt, so options is
                // returned unchanged.
                if (options != null && !String.IsNullOrEmpty(options.encrypted) && (options.encrypted != "new"))
                {
                    // Déchiffrement des informations sensibles
                    string keyValue = _cryptoService.DecryptString(options.encrypted);
                    TVTOptionsSecure defaultSecure = new TVTOptionsSecure();
                    TVTOptionsSecure optionsSecure = (TVTOptionsSecure)DeserializeObjectString(keyValue, defaultSecure);
                    
                    // DeserializeObjectString returns the same default instance on failure, so
                    // ReferenceEquals detects a parse failure and skips the copy.
                    if (optionsSecure != null && !ReferenceEquals(optionsSecure, defaultSecure))
                    {
                        // Transférer les valeurs déchiffrées
                        options.serverPassword = optionsSecure.serverPassword;
                        options.serverCompany = optionsSecure.serverCompany;
                        options.EVWserverPassword = optionsSecure.EVWserverPassword;
                        options.EVWserverCompany = optionsSecure.EVWserverCompany;
                        options.EVWVNCPassword = optionsSecure.EVWVNCPassword;
                        options.LANVORIXTeamViewerPassword = optionsSecure.LANVORIXTeamViewerPassword;
                        options.LANVORIXChunkPassword = optionsSecure.LANVORIXChunkPassword;
                        options.proxyUser = optionsSecure.proxyUser;
                        options.proxyPassword = optionsSecure.proxyPassword;
                        options.serviceUser = optionsSecure.serviceUser;
                        options.servicePassword = optionsSecure.servicePassword;
                        options.sqlName = optionsSecure.sqlName;
                        options.sqlOptions = optionsSecure.sqlOptions;
                        // sqlPrefix is copied but not re-encrypted below, so ConnectToDatabase
                        // reads it directly while it decrypts sqlName and sqlOptions.
                        options.sqlPrefix = optionsSecure.sqlPrefix;
                        
                        // Re-crypté les informations sensibles pour protection en mémoire
                        if(!String.IsNullOrEmpty(options.serverPassword))
                            options.serverPassword=_cryptoService.EncryptString(options.serverPassword);
                        if(!String.IsNullOrEmpty(options.serverCompany))
                            options.serverCompany=_cryptoService.EncryptString(options.serverCompany);
                        if(!String.IsNullOrEmpty(options.EVWserverPassword))
                            options.EVWserverPassword=_cryptoService.EncryptString(options.EVWserverPassword);
                        if(!String.IsNullOrEmpty(options.EVWserverCompany))
                            options.EVWserverCompany=_cryptoService.EncryptString(options.EVWserverCompany);
                        if(!String.IsNullOrEmpty(options.EVWVNCPassword))
                            options.EVWVNCPassword=_cryptoService.EncryptString(options.EVWVNCPassword);
                        if(!String.IsNullOrEmpty(options.LANVORIXTeamViewerPassword))
                            options.LANVORIXTeamViewerPassword=_cryptoService.EncryptString(options.LANVORIXTeamViewerPassword);
                        if(!String.IsNullOrEmpty(options.LANVORIXChunkPassword))
                            options.LANVORIXChunkPassword=_cryptoService.EncryptString(options.LANVORIXChunkPassword);
                        if(!String.IsNullOrEmpty(options.proxyUser))
                            options.proxyUser=_cryptoService.EncryptString(options.proxyUser);
                        if(!String.IsNullOrEmpty(options.proxyPassword))
                            options.proxyPassword=_cryptoService.EncryptString(options.proxyPassword);
                        if(!String.IsNullOrEmpty(options.serviceUser))
                            options.serviceUser=_cryptoService.EncryptString(options.serviceUser);
                        if(!String.IsNullOrEmpty(options.servicePassword))
                            options.servicePassword=_cryptoService.EncryptString(options.servicePassword);
                        if(!String.IsNullOrEmpty(options.sqlName))
                            options.sqlName=_cryptoService.EncryptString(options.sqlName);
                        if(!String.IsNullOrEmpty(options.sqlOptions))
                            options.sqlOptions=_cryptoService.EncryptString(options.sqlOptions);
                        // Marks the object as processed; another call then skips decryption.
                        options.encrypted = "new";
                    }
                }
            }
            catch (Exception ex)
            {
                // The same object is returned after an exception, possibly with only part of its
                // fields updated.
                Error = $"Error decrypting options: {ex.Message}";
                AjouteDebug(Error);
            }
            return options;
        }
        
        /// <summary>
        /// The decrypted key has the form "text,checksum", where the part after the last comma must
        /// equal CalculateHash of the part before it. For example, "Alpha,X,618" matches because
        /// the characters of "Alpha,X" add up to 618, and the result is "Alpha", the text before
        /// the first comma.
        /// </summary>
        private string ExtractSchedulerName(string key)
        {
            string result = "";
            try
            {
                if (!string.IsNullOrEmpty(key))
                {
                    string decryptedKey = _cryptoService.Decrypt(key, true);
                    if (!string.IsNullOrEmpty(decryptedKey))
                    {
                        int index = decryptedKey.LastIndexOf(',');
                        if (index != -1)
                        {
                            string hashStr = decryptedKey.Substring(index + 1);
                            // A checksum that is not a number or is outside the ushort range
                            // throws, and the result becomes "Error".
                            uint expectedHash = ushort.Parse(hashStr);
                            
                            string schedulerName = decryptedKey.Substring(0, index);
                            uint actualHash = CalculateHash(schedulerName);
                            
                            if (actualHash == expectedHash)
                            {
                                int commaIndex = schedulerName.IndexOf(',');
                                // With no comma, or a comma at position 0, the hash can match and
                                // still leave an empty result.
                                if (commaIndex > 0)
                                {
                                    result = schedulerName.Substring(0, commaIndex);
                                }
                            }
                            else
                            {
                                result = "Bad Hash";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AjouteDebug($"Error extracting scheduler name: {ex.Message}");
                result = "Error";
            }
            return result;
        }
        
        /// <summary>
        /// Adds up the UTF-16 code values of the characters; for example "AB" gives 65 + 66 = 131.
        /// The order of the characters does not change the sum, and null or empty text gives 0.
        /// </summary>
        private uint CalculateHash(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
                
            uint result = 0;
            int i = 0;
            
            while (i < text.Length)
            {
                char c = text[i];
                result += (uint)c;
                i++;
            }
            
            return result;
        }
        
        /// <summary>
        /// Reads the whole file and deserializes it as the runtime type of defaultObject; any
        /// failure, including a missing file, records Error and returns defaultObject itself.
        /// </summary>
        private object DeserializeObject(string filename, object defaultObject)
        {
            try
            {
                using (StreamReader streamReader = new StreamReader(filename))
                {
                    string xml = streamReader.ReadToEnd();
                    // The type comes from the instance passed in, so callers must pass an object
                    // of the expected type and cast the result.
                    XmlSerializer serializer = new XmlSerializer(defaultObject.GetType());
                    
                    using (MemoryStream xmlStream = new MemoryStream(StringToUtf8ByteArray(xml)))
                    {
                        return serializer.Deserialize(xmlStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Error = $"Error deserializing object from file {filename}: {ex.Message}";
                AjouteDebug(Error!);
                return defaultObject;
            }
        }
        
        /// <summary>
        /// Same as DeserializeObject but for an XML string; callers can compare the result with
        /// defaultObject by reference to detect failure.
        /// </summary>
        private object DeserializeObjectString(string xml, object defaultObject)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(defaultObject.GetType());
                
                using (MemoryStream xmlStream = new MemoryStream(StringToUtf8ByteArray(xml)))
                {
                    return serializer.Deserialize(xmlStream);
                }
            }
            catch (Exception ex)
            {
                Error = $"Error deserializing XML string: {ex.Message}";
                AjouteDebug(Error!);
                return defaultObject;
            }
        }
        
        private byte[] StringToUtf8ByteArray(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
        
        /// <summary>
        /// Creates the folder if it is missing; errors are only logged, so callers should not
        /// assume the folder exists afterwards.
        /// </summary>
        public void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                AjouteDebug($"Error creating directory {path}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Logs every message at Information level with a fixed prefix; exceptions from logging,
        /// including a null logger, are swallowed so that logging cannot break initialization.
        /// </summary>
        private void AjouteDebug(string message)
        {
            try
            {
                _logger.LogInformation("TVTools Configuration:"+message);
            }
            catch
            {
                // Ignore les exceptions lors de la journalisation
            }
        }
        
        // Classe interne pour les résultats de connexion SQL
        private class SqlConnectionResult
        {
            public int Protocol { get; set; }
            /// <summary>
            /// "0" is the value for no matching company; ConnectToDatabase checks for it.
            /// </summary>
            public string CompanyId { get; set; } = "0";
            public string ServerKey { get; set; } = "";
            /// <summary>
            /// An empty string means the query ran without an exception.
            /// </summary>
            public string Error { get; set; } = "";
        }
        
    }
}
