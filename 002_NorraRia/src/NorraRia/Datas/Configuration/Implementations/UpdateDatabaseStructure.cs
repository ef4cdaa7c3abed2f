/*
 * Keeps a set of SQL Server helper objects in step with the code: the stored procedures
 * GetMediaFullPath, GetMediaIdFromPath, UpdateTaskHeartbeat, FindDuplicateMediaItems and
 * GetFullScheduleLevelName, and a nonclustered index on MediaItems.level. Each public Ensure
 * method works on a connection the caller has already opened and never opens or closes it itself.
 * For procedures, the sequence is: check sys.procedures for the name, read the "-- Version:" line
 * from the stored definition, drop the procedure when that text differs from the literal expected
 * here, then run the embedded CREATE text. Every method catches its own exceptions, logs them and
 * stores the message in _error, so one failed step does not stop later steps or reach the caller.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases;
using NorraRia.Datas.Databases.Users.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    /// <summary>
    /// Gestionnaire d'intégrité de la base de données
    /// </summary>
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        readonly string _connectionString;
        readonly string _connectionStringRead;
        private readonly ILogger<UpdateDatabaseStructure> _logger;
        private readonly ILogsRepository _logsRepository;
        /// <summary>
        /// Holds the message of the most recently caught exception in this class. Each catch block
        /// overwrites it, so only the latest failure is kept.
        /// </summary>
        private string _error;

        public UpdateDatabaseStructure(ITVToolsConfiguration tvToolsConfiguration,
                                ILogger<UpdateDatabaseStructure> logger,
                                ILogsRepository logsRepository)
        {
            // A null ConnectionString throws ArgumentNullException whose parameter name is
            // "ConnectionString", because nameof keeps only the last member name.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));

            // The read connection string gets the same value as the main one. No separate
            // read-only string is taken from the configuration.
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logsRepository = logsRepository ?? throw new ArgumentNullException(nameof(logsRepository));
        }

        /// <summary>
        /// Writes at Debug level through a structured template, so the text is logged as the
        /// Message property and not formatted into the template.
        /// </summary>
        private void AjouteDebugSQL(string message)
        {            
            _logger.LogDebug("SQL: {Message}", message);
        }

        /// <summary>
        /// Vérifie si une procédure stockée existe dans la base de données
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        /// <param name="procedureName">Nom de la procédure stockée</param>
        /// <returns>True si la procédure existe, False sinon</returns>
        private async Task<bool> DoesProcedureExistAsync(SqlConnection connection, string procedureName)
        {
            // Stays false when the query throws, so a failed lookup is treated the same as a
            // missing procedure. Callers will then try to create the procedure.
            bool exists = false;
            try
            {
                // sys.procedures covers the current database only, and this query matches the name
                // in any schema. The drop below targets dbo only.
                string query = "SELECT COUNT(1) FROM sys.procedures WHERE name = @ProcedureName";

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@ProcedureName", procedureName);
                    // COUNT(1) always returns one row, so the scalar is never null here.
                    // Convert.ToInt32 turns the boxed count into an int, and any value above zero
                    // means present.
                    int count = Convert.ToInt32(await command.ExecuteScalarAsync());
                    exists = count > 0;
                }
            }
            catch(Exception ex)
            {
                _error = "DoesProcedureExist error=" + ex.Message;
                _logger.LogError(ex, "Error checking if procedure {ProcedureName} exists", procedureName);
                AjouteDebugSQL(_error);
            }
            return exists;
        }

        /// <summary>
        /// Récupère la version d'une procédure stockée depuis son commentaire
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        /// <param name="procedureName">Nom de la procédure stockée</param>
        /// <returns>La version de la procédure ou String.Empty si non trouvée</returns>
        private async Task<string> GetProcedureVersionAsync(SqlConnection connection, string procedureName)
        {
            // Returned unchanged when no procedure matches, when its definition has no marker, or
            // when the lookup throws. EnsureStoredProcedureExistsAsync treats all of these as a
            // version mismatch.
            string version = string.Empty;
            try
            {
                string query = @"
            SELECT [definition]
            FROM sys.sql_modules m
            INNER JOIN sys.procedures p ON m.object_id = p.object_id
            WHERE p.name = @ProcedureName";

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@ProcedureName", procedureName);
                    // sys.sql_modules.definition keeps the full text sent with CREATE PROCEDURE,
                    // including the leading comment lines. That is why the version comment placed
                    // before CREATE can be read back here. ExecuteScalarAsync gives null when no
                    // row matched.
                    string procedureDefinition = (string)await command.ExecuteScalarAsync();

                    if (!string.IsNullOrEmpty(procedureDefinition))
                    {
                        // Chercher la version dans le commentaire "-- Version: x.x.x"
                        string versionPrefix = "-- Version:";
                        int versionStart = procedureDefinition.IndexOf(versionPrefix);

                        if (versionStart >= 0)
                        {
                            // Worked example: if the prefix starts at index 2, versionStart
                            // becomes 2 + 11 = 13 and points just after the colon. For "
                            // 1.0.3\r\nCREATE...", the newline sits at index 19, so Substring(13,
                            // 6) is " 1.0.3\r" and Trim yields "1.0.3".
                            versionStart += versionPrefix.Length;
                            // The marker must be followed by a line break. If the version line
                            // were the last line with no '\n', IndexOf returns -1 and the version
                            // stays empty.
                            int versionEnd = procedureDefinition.IndexOf('\n', versionStart);

                            if (versionEnd > versionStart)
                            {
                                version = procedureDefinition.Substring(versionStart, versionEnd - versionStart).Trim();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _error = "GetProcedureVersion error=" + ex.Message;
                _logger.LogError(ex, "Error getting version for procedure {ProcedureName}", procedureName);
                AjouteDebugSQL(_error);
            }
            return version;
        }

        /// <summary>
        /// Supprime une procédure stockée
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        /// <param name="procedureName">Nom de la procédure stockée à supprimer</param>
        private async Task DropProcedureAsync(SqlConnection connection, string procedureName)
        {
            try
            {
                // QUOTENAME brackets and escapes the name before it is spliced into dynamic SQL,
                // because DROP PROCEDURE cannot take a variable. OBJECT_ID with type 'P' makes the
                // drop happen only when a dbo stored procedure of that name exists, so a missing
                // procedure is not an error.
                string query = "DECLARE @QualifiedName NVARCHAR(300) = N'dbo.' + QUOTENAME(@ProcedureName); " +
                               "IF OBJECT_ID(@QualifiedName, 'P') IS NOT NULL EXEC(N'DROP PROCEDURE ' + @QualifiedName)";

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@ProcedureName", procedureName);
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch(Exception ex)
            {
                _error = "DropProcedure error=" + ex.Message;
                _logger.LogError(ex, "Error dropping procedure {ProcedureName}", procedureName);
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Vérifie si un index existe dans une table
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        /// <param name="tableName">Nom de la table (person, MediaItems, etc.)</param>
        /// <param name="indexName">Nom de l'index à vérifier</param>
        /// <returns>True si l'index existe</returns>
        private async Task<bool> DoesIndexExistAsync(SqlConnection connection, string tableName, string indexName)
        {
            bool exists = false;
            try
            {
                // Joins indexes to their owning object by object_id and matches the object by name
                // alone. A table of the same name in another schema would also satisfy the check.
                string query = @"
            SELECT COUNT(1)
            FROM sys.indexes i
            INNER JOIN sys.objects o ON i.object_id = o.object_id
            WHERE o.name = @TableName
            AND i.name = @IndexName";

                using (var command = new SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@TableName", tableName);
                    command.Parameters.AddWithValue("@IndexName", indexName);
                    // As in DoesProcedureExistAsync, COUNT always yields one row. Any count above
                    // zero means the index exists, and a thrown query falls back to false.
                    int count = Convert.ToInt32(await command.ExecuteScalarAsync());
                    exists = count > 0;
                }
            }
            catch (Exception ex)
            {
                _error = "DoesIndexExist error=" + ex.Message;
                _logger.LogError(ex, "Error checking if index {IndexName} exists on table {TableName}", indexName, tableName);
                AjouteDebugSQL(_error);
            }
            return exists;
        }

        /// <summary>
        /// Crée les procédures stockées GetMediaFullPath, GetMediaIdFromPath et UpdateTaskHeartbeat si elles n'existent pas
        /// </summary>
        /// <param name="myConnection">Connexion à la base de données</param>
        public async Task EnsureStoredProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                    // The work runs in three phases: first all three existence checks, then the
                    // version checks with drops, and finally the creates. Resetting an Exists flag
                    // to false after a drop is what routes a stale procedure into the create
                    // phase.
                    bool getPathProcedureExists = await DoesProcedureExistAsync(myConnection, "GetMediaFullPath");
                    bool getIdProcedureExists = await DoesProcedureExistAsync(myConnection, "GetMediaIdFromPath");
                    bool heartbeatProcedureExists = await DoesProcedureExistAsync(myConnection, "UpdateTaskHeartbeat");

                    // Vérifier les versions des procédures existantes
                    string getPathProcedureVersion = string.Empty;
                    string getIdProcedureVersion = string.Empty;
                    string heartbeatProcedureVersion = string.Empty;

                    // The version is read only for a procedure that exists. For a missing one the
                    // flag is already false and it goes straight to creation.
                    if (getPathProcedureExists)
                    {
                        getPathProcedureVersion = await GetProcedureVersionAsync(myConnection, "GetMediaFullPath");
                        // The literal "1.0.3" must match the "-- Version:" line in the CREATE text
                        // of CreateGetMediaFullPathProcedureAsync. Changing the procedure body
                        // without raising both leaves older databases on the previous definition,
                        // and raising only one makes the procedure be dropped and recreated on
                        // every run. An empty version (no marker found, or a lookup that failed)
                        // also counts as a mismatch.
                        if (getPathProcedureVersion != "1.0.3")
                        {
                            // Supprimer l'ancienne version
                            await DropProcedureAsync(myConnection, "GetMediaFullPath");
                            // Without this reset, the dropped procedure would not be recreated in
                            // this run and would stay absent until the next call.
                            getPathProcedureExists = false;
                        }
                    }

                    if (getIdProcedureExists)
                    {
                        getIdProcedureVersion = await GetProcedureVersionAsync(myConnection, "GetMediaIdFromPath");
                        // Same rule as above: "1.0.2" must equal the version line in the
                        // GetMediaIdFromPath CREATE text.
                        if (getIdProcedureVersion != "1.0.2")
                        {
                            // Supprimer l'ancienne version
                            await DropProcedureAsync(myConnection, "GetMediaIdFromPath");
                            getIdProcedureExists = false;
                        }
                    }

                    if (heartbeatProcedureExists)
                    {
                        heartbeatProcedureVersion = await GetProcedureVersionAsync(myConnection, "UpdateTaskHeartbeat");
                        // Same rule as above: "1.0.1" must equal the version line written by
                        // CreateUpdateTaskHeartbeatProcedureAsync.
                        if (heartbeatProcedureVersion != "1.0.1")
                        {
                            // Supprimer l'ancienne version
                            await DropProcedureAsync(myConnection, "UpdateTaskHeartbeat");
                            heartbeatProcedureExists = false;
                        }
                    }

                    // Créer les procédures si elles n'existent pas ou ont été supprimées
                    if (!getPathProcedureExists)
                    {
                        await CreateGetMediaFullPathProcedureAsync(myConnection);
                        _logger.LogInformation("Procédure stockée GetMediaFullPath créée avec succès");
                        AjouteDebugSQL("Procédure stockée GetMediaFullPath créée avec succès.");
                    }

                    if (!getIdProcedureExists)
                    {
                        await CreateGetMediaIdFromPathProcedureAsync(myConnection);
                        _logger.LogInformation("Procédure stockée GetMediaIdFromPath créée avec succès");
                        AjouteDebugSQL("Procédure stockée GetMediaIdFromPath créée avec succès.");
                    }

                    if (!heartbeatProcedureExists)
                    {
                        await CreateUpdateTaskHeartbeatProcedureAsync(myConnection);
                        _logger.LogInformation("Procédure stockée UpdateTaskHeartbeat créée avec succès");
                        AjouteDebugSQL("Procédure stockée UpdateTaskHeartbeat créée avec succès.");
                    }
            }
            catch(Exception ex)
            {
                _error = "EnsureStoredProcedureExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring stored procedures exist");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Crée la procédure stockée GetMediaFullPath
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        private async Task CreateGetMediaFullPathProcedureAsync(SqlConnection connection)
        {
            try
            {
                // Walks up the tree from one MediaItems row, treating each row's level column as
                // the compteur of its parent. It stops when level is 0 or NULL, or when the parent
                // row is missing. Worked example: take rows 42 (name clip, level 7), 7 (Films,
                // level 1) and 1 (Medias, level 0). @Path gets Level 1=clip, 2=Films, 3=Medias.
                // Concatenating by Level DESC then gives "Medias\Films\clip". With
                // @includeTitles=1, each segment uses Title when it is not NULL and Name
                // otherwise.
                string createProcedureSql = @"
-- Version: 1.0.3
CREATE PROCEDURE GetMediaFullPath
    @mediaCompteur INT,
    @includeTitles BIT = 0  -- Nouveau paramètre pour inclure les titres au lieu des noms si disponibles
AS
BEGIN
    SET NOCOUNT ON;

    -- Table temporaire pour stocker le chemin
    DECLARE @Path TABLE (Level INT IDENTITY(1,1), Compteur INT, Name NVARCHAR(255), Title NVARCHAR(255));
    
    -- Variable pour parcourir la hiérarchie
    DECLARE @CurrentCompteur INT = @mediaCompteur;
    DECLARE @CurrentLevel INT;
    DECLARE @CurrentName NVARCHAR(255);
    DECLARE @CurrentTitle NVARCHAR(255);
    DECLARE @RootFound BIT = 0;
    
    -- Récupérer les informations du média initial (avec ORDER BY pour être cohérent)
    SELECT TOP 1 @CurrentName = name, @CurrentTitle = title
    FROM [MediaItems]
    WHERE compteur = @mediaCompteur
    ORDER BY compteur ASC;
    
    -- Insérer le média initial dans le chemin
    INSERT INTO @Path (Compteur, Name, Title)
    VALUES (@mediaCompteur, @CurrentName, @CurrentTitle);
    
    -- Remonter la hiérarchie jusqu'à atteindre la racine (level = 0)
    WHILE (@RootFound = 0)
    BEGIN
        -- Obtenir le parent (level) du média courant
        SET @CurrentLevel = NULL;
        SELECT TOP 1 @CurrentLevel = level
        FROM [MediaItems]
        WHERE compteur = @CurrentCompteur
        ORDER BY compteur ASC;
        
        -- Si level = 0, nous avons atteint la racine
        IF @CurrentLevel = 0 OR @CurrentLevel IS NULL
        BEGIN
            SET @RootFound = 1;
            BREAK;
        END
        
        -- Mettre à jour le compteur courant pour le parent
        SET @CurrentCompteur = @CurrentLevel;
        
        -- Récupérer le nom et titre du parent
        SELECT TOP 1 @CurrentName = name, @CurrentTitle = title
        FROM [MediaItems]
        WHERE compteur = @CurrentCompteur
        ORDER BY compteur ASC;
        IF @@ROWCOUNT = 0 BREAK;
        
        -- Ajouter le parent au chemin
        INSERT INTO @Path (Compteur, Name, Title)
        VALUES (@CurrentCompteur, @CurrentName, @CurrentTitle);
    END
    
    -- Construire le chemin complet
    DECLARE @FullPath NVARCHAR(MAX) = '';
    
    -- Parcourir le chemin en ordre inverse (de la racine jusqu'au média)
    IF @includeTitles = 1
    BEGIN
        -- Utiliser les titres quand disponibles, sinon les noms
        SELECT @FullPath = @FullPath + 
            CASE 
                WHEN @FullPath = '' THEN ISNULL(Title, Name)
                ELSE '\' + ISNULL(Title, Name)
            END
        FROM @Path
        ORDER BY Level DESC;
    END
    ELSE
    BEGIN
        -- Utiliser uniquement les noms
        SELECT @FullPath = @FullPath + 
            CASE 
                WHEN @FullPath = '' THEN Name
                ELSE '\' + Name
            END
        FROM @Path
        ORDER BY Level DESC;
    END
    
    -- Retourner le chemin complet
    SELECT @FullPath AS FullPath;
END";

                // The "-- Version:" comment comes before CREATE PROCEDURE, which SQL Server
                // accepts because CREATE PROCEDURE must begin its batch and comments do not count.
                // The whole text runs as one batch.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("GetMediaFullPath procedure created successfully");
                }
            }
            catch(Exception ex)
            {
                _error = "CreateGetMediaFullPathProcedure error=" + ex.Message;
                _logger.LogError(ex, "Error creating GetMediaFullPath procedure");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// S'assure que l'index sur la colonne 'level' existe dans la table MediaItems
        /// </summary>
        /// <param name="myConnection">Connexion SQL active</param>
        public async Task EnsureLevelIndexExistsAsync(SqlConnection myConnection)
        {
            // Separate from the procedure checks, so it can be called on its own. The index serves
            // the "level = parent id" filters that the embedded procedures use when walking parent
            // and child links.
            try
            {
                // Vérifier si l'index existe déjà
                bool indexExists = await DoesIndexExistAsync(myConnection, "MediaItems", "IX_MediaItems_Level");

                // Creation happens only when the existence check returned false. If that check
                // failed and returned false while the index is actually present, CREATE INDEX
                // throws and the catch below logs the error.
                if (!indexExists)
                {
                    // Créer l'index
                    string createIndexSql = @"
            CREATE NONCLUSTERED INDEX IX_MediaItems_Level
            ON [MediaItems] ([level])";

                    using (var command = new SqlCommand(createIndexSql, myConnection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Index {IndexName} créé avec succès sur la table {TableName}",
                            "IX_MediaItems_Level", "MediaItems");
                        AjouteDebugSQL("Index IX_MediaItems_Level créé avec succès sur la table MediaItems.");
                    }
                }
            }
            catch (Exception ex)
            {
                _error = "EnsureLevelIndexExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring level index exists");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Crée la procédure stockée GetMediaIdFromPath
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        private async Task CreateGetMediaIdFromPathProcedureAsync(SqlConnection connection)
        {
            try
            {
                // Resolves a backslash path to the compteur of its last segment. The steps are:
                // trim surrounding single quotes, collapse "\\" to "\", split on "\" while
                // skipping empty segments, and require the first segment to match the root name
                // for @type. @type 0 maps to Designs, 1 to Medias, 3 to Commands and 5 to
                // Databases; any other type raises an error. The root row is matched on title with
                // level 0, the given type and dirType 1. Each later segment is matched on name,
                // case-insensitively, among rows whose level equals the current id. The lowest
                // compteur wins each time.
                string createProcedureSql = @"
-- Version: 1.0.2
CREATE PROCEDURE GetMediaIdFromPath
    @fullPath NVARCHAR(MAX),
    @type INT = 1  -- Paramètre de type avec valeur par défaut 1 (Medias)
AS
BEGIN
    SET NOCOUNT ON;
    
    -- Nettoyer le chemin d'entrée
    DECLARE @CleanPath NVARCHAR(MAX) = @fullPath;
    
    -- Supprimer le préfixe N' si présent
    IF LEFT(@CleanPath, 3) = 'N''' 
    BEGIN
        SET @CleanPath = SUBSTRING(@CleanPath, 4, LEN(@CleanPath) - 4);
    END
    
    -- Supprimer les guillemets simples au début et à la fin si présents
    IF LEFT(@CleanPath, 1) = '''' AND RIGHT(@CleanPath, 1) = ''''
    BEGIN
        SET @CleanPath = SUBSTRING(@CleanPath, 2, LEN(@CleanPath) - 2);
    END
    
    -- Remplacer les doubles backslashes par des simples
    SET @CleanPath = REPLACE(@CleanPath, '\\', '\');
    
    -- Traiter le chemin
    DECLARE @PathParts TABLE (Id INT IDENTITY(1, 1), Name NVARCHAR(255));
    DECLARE @Delimiter CHAR(1) = '\';
    DECLARE @Start INT = 1;
    DECLARE @End INT;
    DECLARE @TotalParts INT;
    
    -- Diviser le chemin en parties
    WHILE @Start <= LEN(@CleanPath)
    BEGIN
        SET @End = CHARINDEX(@Delimiter, @CleanPath, @Start);
        IF @End = 0 SET @End = LEN(@CleanPath) + 1;
        
        IF LEN(SUBSTRING(@CleanPath, @Start, @End - @Start)) > 0
            INSERT INTO @PathParts (Name)
            VALUES (SUBSTRING(@CleanPath, @Start, @End - @Start));
        
        SET @Start = @End + 1;
    END
    
    -- Supprimer les entrées vides
    DELETE FROM @PathParts WHERE Name = '';
    
    -- Compter le nombre de parties dans le chemin
    SELECT @TotalParts = COUNT(*) FROM @PathParts;
    
    -- Déterminer le nom racine attendu en fonction du type
    DECLARE @ExpectedRootName NVARCHAR(255);
    
    IF @type = 0 
        SET @ExpectedRootName = 'Designs';
    ELSE IF @type = 1
        SET @ExpectedRootName = 'Medias';
    ELSE IF @type = 3
        SET @ExpectedRootName = 'Commands';
    ELSE IF @type = 5
        SET @ExpectedRootName = 'Databases';
    ELSE
    BEGIN
        RAISERROR('Type racine non valide. Les valeurs acceptées sont 0 (Designs), 1 (Medias), 3 (Commands), 5 (Databases)', 16, 1);
        RETURN;
    END
    
    -- Vérifier si le chemin commence par la racine attendue
    DECLARE @RootName NVARCHAR(255);
    SELECT @RootName = Name FROM @PathParts WHERE Id = 1;
    
    IF LOWER(@RootName) <> LOWER(@ExpectedRootName)
    BEGIN
        -- Le chemin doit commencer par la racine attendue
        RAISERROR('Le chemin doit commencer par ''%s'' pour le type %d', 16, 1, @ExpectedRootName, @type);
        RETURN;
    END
    
    -- Obtenir le compteur de la racine en fonction du type
    DECLARE @MediasId INT;
    SELECT TOP 1 @MediasId = compteur 
    FROM MediaItems 
    WHERE LOWER(title) = LOWER(@ExpectedRootName)
      AND level = 0 
      AND type = @type
      AND dirType = 1
    ORDER BY compteur ASC;  -- Toujours sélectionner le premier record par compteur
    
    IF @MediasId IS NULL
    BEGIN
        RAISERROR('Dossier racine ''%s'' introuvable dans la base de données (title=''%s'', level=0, type=%d, dirType=1)', 
                  16, 1, @ExpectedRootName, @ExpectedRootName, @type);
        RETURN;
    END
    
    PRINT 'Dossier racine ' + @ExpectedRootName + ' trouvé avec ID=' + CAST(@MediasId AS VARCHAR);
    
    -- Commencer la navigation à partir de la racine trouvée
    DECLARE @CurrentId INT = @MediasId;
    DECLARE @NextName NVARCHAR(255);
    DECLARE @PartIndex INT = 2; -- Commencer après la racine
    
    -- Parcourir chaque segment du chemin
    WHILE @PartIndex <= @TotalParts
    BEGIN
        SELECT @NextName = Name FROM @PathParts WHERE Id = @PartIndex;
        
        -- Vérifier si le nom n'est pas vide
        IF LEN(ISNULL(@NextName, '')) > 0
        BEGIN
            -- Chercher l'élément avec le plus petit compteur dont le level correspond au compteur actuel
            DECLARE @NextId INT = NULL;
            
            SELECT TOP 1 @NextId = compteur
            FROM MediaItems
            WHERE LOWER(name) = LOWER(@NextName)
              AND level = @CurrentId
            ORDER BY compteur ASC;
            
            IF @NextId IS NULL
            BEGIN
                -- Aucune correspondance trouvée, afficher les options disponibles
                DECLARE @AvailableOptions NVARCHAR(MAX) = '';
                SELECT TOP 10 @AvailableOptions = @AvailableOptions + name + ', '
                FROM MediaItems
                WHERE level = @CurrentId;
                
                RAISERROR('Segment ''%s'' introuvable sous parent ID=%d. Options disponibles: %s', 
                          16, 1, @NextName, @CurrentId, @AvailableOptions);
                RETURN;
            END
            
            -- Passer au niveau suivant
            SET @CurrentId = @NextId;
        END
        
        SET @PartIndex = @PartIndex + 1;
    END
    
    -- Retourner l'ID final
    SELECT @CurrentId AS MediaId;
END";

                // Runs as one batch for the same reason as GetMediaFullPath. Any failure, such as
                // the procedure already existing, is caught and logged without being rethrown.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("GetMediaIdFromPath procedure created successfully");
                }
            }
            catch (Exception ex)
            {
                _error = "CreateGetMediaIdFromPathProcedure error=" + ex.Message;
                _logger.LogError(ex, "Error creating GetMediaIdFromPath procedure");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Crée la procédure stockée FindDuplicateMediaItems si elle n'existe pas
        /// </summary>
        /// <param name="myConnection">Connexion SQL active</param>
        public async Task EnsureFindDuplicateMediaItemsProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                // Follows the same exists, version, drop and create sequence as
                // EnsureStoredProcedureExistsAsync, but for one procedure.
                bool procedureExists = await DoesProcedureExistAsync(myConnection, "FindDuplicateMediaItems");
                string procedureVersion = string.Empty;

                if (procedureExists)
                {
                    procedureVersion = await GetProcedureVersionAsync(myConnection, "FindDuplicateMediaItems");
                    // "1.0.3" must equal the "-- Version:" line in
                    // CreateFindDuplicateMediaItemsProcedureAsync. If they differ, the procedure
                    // is dropped and recreated on every call.
                    if (procedureVersion != "1.0.3")
                    {
                        // Supprimer l'ancienne version
                        await DropProcedureAsync(myConnection, "FindDuplicateMediaItems");
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    await CreateFindDuplicateMediaItemsProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée FindDuplicateMediaItems créée avec succès");
                    AjouteDebugSQL("Procédure stockée FindDuplicateMediaItems créée avec succès.");
                }
            }
            catch (Exception ex)
            {
                _error = "EnsureFindDuplicateMediaItemsProcedureExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring FindDuplicateMediaItems procedure exists");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Crée la procédure stockée FindDuplicateMediaItems
        /// </summary>
        /// <param name="connection">Connexion à la base de données</param>
        private async Task CreateFindDuplicateMediaItemsProcedureAsync(SqlConnection connection)
        {
            try
            {
                // Treats rows with the same level (parent) and name as duplicates and skips roots
                // with level 0. For each group, the lowest compteur counts as the original. Worked
                // example: three rows named a.mp4 under parent 7, with compteur 10, 15 and 20,
                // give GroupsWithDuplicates 1 and TotalDuplicateRecords 2, since 15 and 20 are
                // above 10.
                string createProcedureSql = @"
-- Version: 1.0.3
CREATE PROCEDURE FindDuplicateMediaItems
    @DetailedResults BIT = 0  -- 0 = résumé simple, 1 = résultats détaillés
AS
BEGIN
    SET NOCOUNT ON;
    
    -- Table temporaire pour stocker les premiers enregistrements (à exclure des résultats)
    DECLARE @FirstItems TABLE (
        Compteur INT, 
        Level INT,
        Name NVARCHAR(255)
    );
    
    -- Insérer dans la table temporaire le premier enregistrement (compteur le plus petit) pour chaque groupe
    -- Exclure les éléments avec level=0 (racines)
    INSERT INTO @FirstItems (Compteur, Level, Name)
    SELECT MIN(compteur) AS Compteur, level, name
    FROM MediaItems
    WHERE level <> 0  -- Exclure les éléments racines
    GROUP BY level, name
    HAVING COUNT(*) > 1;
    
    -- Calculer le nombre total de doublons (sans compter le premier de chaque groupe)
    DECLARE @DuplicateCount INT;
    SELECT @DuplicateCount = COUNT(*)
    FROM MediaItems m
    INNER JOIN @FirstItems f ON m.level = f.Level AND m.name = f.Name
    WHERE m.compteur > f.Compteur;
    
    -- Calculer le nombre de groupes avec des doublons
    DECLARE @GroupCount INT;
    SELECT @GroupCount = COUNT(*)
    FROM @FirstItems;
    
    -- Retourner simplement le résumé
    SELECT 
        @GroupCount AS GroupsWithDuplicates,
        @DuplicateCount AS TotalDuplicateRecords;
    
    -- Si les résultats détaillés sont demandés, les fournir également
    IF @DetailedResults = 1
    BEGIN
        -- Top groupes avec le plus de doublons
        SELECT TOP 10
            m.level AS ParentId,
            m.name AS FileName,
            COUNT(*) AS DuplicateCount,
            MIN(m.compteur) AS FirstItemId,
            STRING_AGG(m.compteur, ', ') AS DuplicateIds,
            MAX(m.lastModified) AS LastChangeDate
        FROM MediaItems m
        INNER JOIN @FirstItems f ON m.level = f.Level AND m.name = f.Name
        GROUP BY m.level, m.name
        ORDER BY COUNT(*) DESC, m.level, m.name;
        
        -- Tous les doublons (la liste complète)
        SELECT m.*
        FROM MediaItems m
        INNER JOIN @FirstItems f ON m.level = f.Level AND m.name = f.Name
        WHERE m.compteur > f.Compteur
        ORDER BY m.level, m.name, m.compteur;
    END
END";

                // STRING_AGG is checked only when the procedure runs, not at CREATE time. So this
                // create succeeds regardless of whether the server supports it, and a problem
                // would only show on execution.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("FindDuplicateMediaItems procedure created successfully");
                }
            }
            catch (Exception ex)
            {
                _error = "CreateFindDuplicateMediaItemsProcedure error=" + ex.Message;
                _logger.LogError(ex, "Error creating FindDuplicateMediaItems procedure");
                AjouteDebugSQL(_error);
            }
        }
        /// <summary>
        /// Keeps GetFullScheduleLevelName at version "1.1.2" using the same pattern as the other
        /// procedures. It checks existence, reads the version comment, drops on mismatch and
        /// creates when absent. Exceptions are logged and stored in _error, not rethrown.
        /// </summary>
        public async Task EnsureGetFullScheduleLevelNameProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                // A lookup that throws returns false here, which sends control straight to the
                // create step.
                bool procedureExists = await DoesProcedureExistAsync(myConnection, "GetFullScheduleLevelName");
                string procedureVersion = string.Empty;

                if (procedureExists)
                {
                    procedureVersion = await GetProcedureVersionAsync(myConnection, "GetFullScheduleLevelName");
                    // "1.1.2" must equal the version line written by
                    // CreateGetFullScheduleLevelNameProcedureAsync.
                    if (procedureVersion != "1.1.2")
                    {
                        // Supprimer l'ancienne version
                        await DropProcedureAsync(myConnection, "GetFullScheduleLevelName");
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    // Reached both for a first install and after a drop caused by a version
                    // mismatch. The information log follows the create call whatever its outcome,
                    // since that method handles its own errors.
                    await CreateGetFullScheduleLevelNameProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée GetFullScheduleLevelName créée avec succès");
                    AjouteDebugSQL("Procédure stockée GetFullScheduleLevelName créée avec succès.");
                }
            }
            catch (Exception ex)
            {
                _error = "EnsureGetFullScheduleLevelNameProcedureExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring GetFullScheduleLevelName procedure exists");
                AjouteDebugSQL(_error);
            }
        }
    }
}
