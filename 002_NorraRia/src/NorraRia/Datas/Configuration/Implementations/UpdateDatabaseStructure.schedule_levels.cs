/*
 * Installs and versions SQL Server objects for the ScheduleLevels tree, in which each row's level
 * column holds its parent's compteur and level 0 marks a company's root. The objects are
 * procedures that build a backslash path from a level id, resolve such a path back to an id, list
 * a subtree and batch-fill Computers.ScheduleLevelFullPath, plus two indexes. Each Ensure method
 * checks existence, reads the stored version, drops the procedure on any mismatch and calls its
 * private Create method. Methods given a SqlConnection use it as passed and never dispose it.
 * Every method catches its own exceptions, records a message in _error and logs it.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Configuration.Implementations
{
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        #region GetFullScheduleLevelName
        /// <summary>
        /// Crée la procédure stockée GetFullScheduleLevelName 
        /// </summary>
        private async Task CreateGetFullScheduleLevelNameProcedureAsync(SqlConnection connection)
        {
            // The procedure climbs from @LevelId to the root through the level column. It stores
            // each name in @Path under an identity Level that grows at each step up, then joins
            // the names from the highest stored Level down with '\'. An unknown id or a root id
            // (level = 0) yields one row with an empty FullName. With a non-zero @UserHeadLevel,
            // an ancestor whose masterLevel differs is left out of the path, but the climb still
            // continues through it. The climb stops at a level of 0 or NULL, or when a parent id
            // has no row.
            try
            {
                // SQL complet pour créer la procédure stockée
                string createProcedureSql = @"
-- Version: 1.1.2
CREATE PROCEDURE GetFullScheduleLevelName
    @LevelId INT,
    @CompanyId INT = NULL,
    @UserHeadLevel INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    
    -- Table temporaire pour stocker le chemin
    DECLARE @Path TABLE (Level INT IDENTITY(1,1), Compteur INT, Name NVARCHAR(255));
    
    -- Variables pour parcourir la hiérarchie
    DECLARE @CurrentId INT = @LevelId;
    DECLARE @CurrentLevel INT;
    DECLARE @CurrentName NVARCHAR(255);
    DECLARE @IsRootLevel BIT = 0;
    
    -- Vérifier si le niveau existe
    IF NOT EXISTS (SELECT 1 FROM ScheduleLevels WHERE compteur = @LevelId)
    BEGIN
        SELECT '' AS FullName;
        RETURN;
    END
    
    -- Vérifier si c'est un niveau racine (master level)
    SELECT @IsRootLevel = CASE WHEN level = 0 THEN 1 ELSE 0 END
    FROM ScheduleLevels 
    WHERE compteur = @LevelId;
    
    -- Si c'est un niveau racine, retourner une chaîne vide comme dans le code original
    IF @IsRootLevel = 1
    BEGIN
        SELECT '' AS FullName;
        RETURN;
    END
    
    -- Récupérer les informations du niveau initial
    SELECT TOP 1 @CurrentName = name
    FROM ScheduleLevels
    WHERE compteur = @LevelId
    ORDER BY compteur ASC;
    
    -- Insérer le niveau initial dans le chemin
    INSERT INTO @Path (Compteur, Name)
    VALUES (@LevelId, @CurrentName);
    
    -- Monter dans la hiérarchie jusqu'à atteindre la racine (level = 0)
    WHILE (1=1)
    BEGIN
        -- Obtenir le parent (level) du niveau courant
        SET @CurrentLevel = NULL;
        SELECT TOP 1 @CurrentLevel = level
        FROM ScheduleLevels
        WHERE compteur = @CurrentId
        ORDER BY compteur ASC;
        
        -- Si level = 0, nous avons atteint la racine ou si le level n'existe pas, sortir
        IF @CurrentLevel = 0 OR @CurrentLevel IS NULL
        BEGIN
            BREAK;
        END
        
        -- Mettre à jour l'ID courant pour le parent
        SET @CurrentId = @CurrentLevel;
        
        -- Vérifier si ce niveau est accessible pour l'utilisateur
        -- Appliquer la logique de filtrage par masterLevel si @UserHeadLevel est spécifié
        IF @UserHeadLevel IS NOT NULL AND @UserHeadLevel <> 0
        BEGIN
            DECLARE @MasterLevel INT;
            SELECT @MasterLevel = masterLevel FROM ScheduleLevels WHERE compteur = @CurrentId;
            
            IF @MasterLevel <> @UserHeadLevel
            BEGIN
                -- Si le masterLevel ne correspond pas, on ignore ce niveau
                CONTINUE;
            END
        END
        
        -- Récupérer le nom du parent
        SELECT TOP 1 @CurrentName = name
        FROM ScheduleLevels
        WHERE compteur = @CurrentId
        ORDER BY compteur ASC;
        IF @@ROWCOUNT = 0 BREAK;
        
        -- Ajouter le parent au chemin
        INSERT INTO @Path (Compteur, Name)
        VALUES (@CurrentId, @CurrentName);
    END
    
    -- Construire le chemin complet en partant du plus haut niveau (sauf racine)
    DECLARE @FullPath NVARCHAR(MAX) = '';

    -- Parcourir le chemin en ordre inverse
    SELECT @FullPath = @FullPath +
        CASE
            WHEN Id = MAX(Id) OVER() THEN Name
            ELSE Name + '\'
        END
    FROM (
        SELECT ROW_NUMBER() OVER (ORDER BY Level DESC) AS Id, Name
        FROM @Path
    ) AS SortedPath
    ORDER BY Id;

    -- Retirer le préfixe Master Level si présent (utiliser LEFT au lieu de LIKE pour éviter les problèmes d'échappement)
    IF LEFT(@FullPath, 13) = 'Master Level\'
    BEGIN
        SET @FullPath = SUBSTRING(@FullPath, 14, LEN(@FullPath) - 13);
    END

    -- Retourner le chemin complet
    SELECT @FullPath AS FullName;
END";

                // Example: rows 1 (level 0, "Master Level"), 5 (level 1, "A") and 9 (level 5,
                // "B"). Calling with 9 stores B, A and Master Level at Levels 1, 2 and 3. Reading
                // by Level descending gives "Master Level\A\B", and the 13-character prefix check
                // cuts it to "A\B". A root with any other name stays at the front. CREATE fails if
                // a procedure of that name already exists, and the catch below records that
                // failure.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    // CREATE PROCEDURE has to be the first statement of its batch; the leading
                    // version comment is not a statement, so the whole string stays a valid single
                    // batch.
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("GetFullScheduleLevelName procedure created successfully");
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. The message goes to _error, the log and
                // AjouteDebugSQL, and the caller carries on whether or not the procedure now
                // exists.
                _error = $"CreateGetFullScheduleLevelNameProcedure error={ex.Message}";
                _logger.LogError(ex, "Error creating GetFullScheduleLevelName procedure");
                AjouteDebugSQL(_error);
            }
        }
        #endregion

        #region ConsolidateComputersScheduleLevelPath
        /// <summary>
        /// Vérifie l'existence de la procédure stockée ConsolidateComputersScheduleLevelPath
        /// </summary>
        public async Task EnsureConsolidateComputersScheduleLevelPathProcedureExistsAsync(SqlConnection myConnection)
        {
            // Drop and create run as separate commands. If creation fails after the drop, the
            // procedure is absent, and the next call finds it missing and creates it again.
            try
            {
                // The version is read only when the procedure is present.
                bool procedureExists = await DoesProcedureExistAsync(myConnection, "ConsolidateComputersScheduleLevelPath");
                string procedureVersion = string.Empty;

                if (procedureExists)
                {
                    procedureVersion = await GetProcedureVersionAsync(myConnection, "ConsolidateComputersScheduleLevelPath");

                    // This is an exact string comparison with the header written by
                    // CreateConsolidateComputersScheduleLevelPathProcedureAsync. Any other value,
                    // empty included, triggers a drop and rebuild, so the two strings must change
                    // together.
                    if (procedureVersion != "1.0.2")
                    {
                        await DropProcedureAsync(myConnection, "ConsolidateComputersScheduleLevelPath");
                        // Clearing the flag sends a dropped procedure down the same creation
                        // branch as a missing one.
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    // The created procedure executes GetFullScheduleLevelName for each level, so
                    // that procedure must exist by the time this one runs.
                    await CreateConsolidateComputersScheduleLevelPathProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée ConsolidateComputersScheduleLevelPath créée avec succès");
                    AjouteDebugSQL("Procédure stockée ConsolidateComputersScheduleLevelPath créée avec succès.");
                }
            }
            catch (Exception ex)
            {
                _error = $"EnsureConsolidateComputersScheduleLevelPathProcedureExists error={ex.Message}";
                _logger.LogError(ex, "Error ensuring ConsolidateComputersScheduleLevelPath procedure exists");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Crée la procédure stockée ConsolidateComputersScheduleLevelPath
        /// </summary>
        private async Task CreateConsolidateComputersScheduleLevelPathProcedureAsync(SqlConnection connection)
        {
            // The procedure collects each distinct Computers.level above 0 whose stored path is
            // NULL, contains 'schedules\' or starts with 'Master Level\'. In T-SQL LIKE without
            // ESCAPE the backslash is literal. It then calls GetFullScheduleLevelName once per
            // level through a cursor, capturing the result set with INSERT ... EXEC into
            // #TempResult, which is emptied before each call. Finally it updates every computer on
            // those levels, not only the flagged ones, and returns UpdatedCount from @@ROWCOUNT of
            // that UPDATE.
            try
            {
                string createProcedureSql = @"
-- Version: 1.0.2
CREATE PROCEDURE ConsolidateComputersScheduleLevelPath
AS
BEGIN
    SET NOCOUNT ON;

    -- Table temporaire : level → path
    CREATE TABLE #LevelPaths (
        LevelId INT PRIMARY KEY,
        FullPath NVARCHAR(500)
    );

    -- Étape 1 : Identifier les devices nécessitant une correction
    INSERT INTO #LevelPaths (LevelId, FullPath)
    SELECT DISTINCT c.level, NULL
    FROM Computers c
    WHERE c.level > 0
      AND (
          c.ScheduleLevelFullPath IS NULL
          OR c.ScheduleLevelFullPath LIKE '%schedules\%'  -- Paths malformés
          OR c.ScheduleLevelFullPath LIKE 'Master Level\%'  -- Paths avec préfixe Master Level à retirer
      );

    -- Étape 2 : Pour chaque level distinct, appeler GetFullScheduleLevelName
    DECLARE @LevelId INT;

    -- Table temporaire pour récupérer le résultat de GetFullScheduleLevelName
    CREATE TABLE #TempResult (
        FullName NVARCHAR(500)
    );

    DECLARE level_cursor CURSOR FOR
    SELECT LevelId FROM #LevelPaths;

    OPEN level_cursor;
    FETCH NEXT FROM level_cursor INTO @LevelId;

    WHILE @@FETCH_STATUS = 0
    BEGIN
        -- Nettoyer la table temporaire
        DELETE FROM #TempResult;

        -- Appeler la procédure GetFullScheduleLevelName (retourne un SELECT, pas OUTPUT)
        INSERT INTO #TempResult (FullName)
        EXEC GetFullScheduleLevelName @LevelId = @LevelId;

        -- Mettre à jour la table temporaire avec le résultat
        UPDATE #LevelPaths
        SET FullPath = (SELECT TOP 1 FullName FROM #TempResult)
        WHERE LevelId = @LevelId;

        FETCH NEXT FROM level_cursor INTO @LevelId;
    END

    CLOSE level_cursor;
    DEALLOCATE level_cursor;
    DROP TABLE #TempResult;

    -- Étape 3 : Bulk update de Computers
    UPDATE c
    SET c.ScheduleLevelFullPath = lp.FullPath
    FROM Computers c
    INNER JOIN #LevelPaths lp ON c.level = lp.LevelId
    WHERE lp.FullPath IS NOT NULL AND lp.FullPath <> '';

    -- Retourner le nombre de devices mis à jour
    DECLARE @UpdatedCount INT = @@ROWCOUNT;

    -- Cleanup
    DROP TABLE #LevelPaths;

    SELECT @UpdatedCount AS UpdatedCount;
END";

                // Levels whose computed path is empty, such as a root or an id missing from
                // ScheduleLevels, are excluded from the final UPDATE, so their computers keep the
                // old value. Example: two computers on level 9 with NULL paths and one already
                // holding "A\B" all receive "A\B", and UpdatedCount is 3.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    // Only the definition is created here; this method never runs the
                    // consolidation.
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("ConsolidateComputersScheduleLevelPath procedure created successfully");
                }
            }
            catch (Exception ex)
            {
                // Handled like the other Create methods: recorded in _error, logged and sent to
                // AjouteDebugSQL, never rethrown.
                _error = $"CreateConsolidateComputersScheduleLevelPathProcedure error={ex.Message}";
                _logger.LogError(ex, "Error creating ConsolidateComputersScheduleLevelPath procedure");
                AjouteDebugSQL(_error);
            }
        }
        #endregion

        #region Level Index
        /// <summary>
        /// Vérifie l'existence de l'index sur la colonne 'level' de la table ScheduleLevels
        /// et le crée s'il n'existe pas.
        /// </summary>
        public async Task EnsureScheduleLevelIndexExistsAsync()
        {
            // This method opens its own connection from _connectionString rather than taking one.
            // The variable is declared outside the try so the finally block can dispose it even
            // when OpenAsync throws.
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(_connectionString);
                await myConnection.OpenAsync();

                // The lookup is by table and index name. When it reports the index present,
                // nothing is created or altered.
                bool isIndexExistant = await DoesIndexExistAsync(myConnection, "ScheduleLevels", "IX_ScheduleLevels_Level");

                if (!isIndexExistant)
                {
                    // Créer l'index
                    string createIndexSql = @"
        CREATE NONCLUSTERED INDEX IX_ScheduleLevels_Level
        ON [ScheduleLevels] ([level])";

                    // An index on level supports the lookups by parent id that the procedures in
                    // this file run as WHERE level = ....
                    using (var command = new SqlCommand(createIndexSql, myConnection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Index {IndexName} créé avec succès sur la table {TableName}",
                            "IX_ScheduleLevels_Level", "ScheduleLevels");
                        AjouteDebugSQL("Index IX_ScheduleLevels_Level créé avec succès sur la table ScheduleLevels.");
                    }
                }
            }
            catch (Exception ex)
            {
                _error = $"EnsureScheduleLevelIndexExists error={ex.Message}";
                _logger.LogError(ex, "Error ensuring level index exists on ScheduleLevels table");
                AjouteDebugSQL(_error);
            }
            finally
            {
                // The null-conditional call covers the case where the constructor threw and
                // myConnection was never assigned.
                myConnection?.Dispose();
            }
        }
        #endregion

        #region GetScheduleLevelIdFromPath
        /// <summary>
        /// Crée la procédure stockée GetScheduleLevelIdFromPath
        /// </summary>
        private async Task CreateGetScheduleLevelIdFromPathProcedureAsync(SqlConnection connection)
        {
            // The procedure turns a backslash path into a ScheduleLevels compteur for @companyId.
            // It strips one pair of enclosing single quotes, collapses '\\' to '\', and splits on
            // '\', dropping empty segments. It then walks down from the company's root (lowest
            // compteur with level = 0), matching each segment case-insensitively against children
            // whose level is the current id and taking the lowest compteur. A non-zero
            // @userHeadLevel also requires masterLevel to match. An empty path returns the root
            // id.
            try
            {
                // SQL complet pour créer la procédure stockée
                string createProcedureSql = @"
-- Version: 1.0.1
CREATE PROCEDURE GetScheduleLevelIdFromPath
    @fullPath NVARCHAR(MAX),
    @companyId INT,
    @userHeadLevel INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    
    -- Nettoyer le chemin d'entrée
    DECLARE @CleanPath NVARCHAR(MAX) = @fullPath;
    
    -- Supprimer les guillemets simples au début et à la fin si présents
    IF LEFT(@CleanPath, 1) = '''' AND RIGHT(@CleanPath, 1) = ''''
    BEGIN
        SET @CleanPath = SUBSTRING(@CleanPath, 2, LEN(@CleanPath) - 2);
    END
    
    -- Remplacer les doubles backslashes par des simples
    SET @CleanPath = REPLACE(@CleanPath, '\\', '\');
    
    -- Traiter le chemin vide
    IF LEN(@CleanPath) = 0
    BEGIN
        -- Retourner le niveau maître (level=0) pour le companyId spécifié
        SELECT TOP 1 compteur
        FROM ScheduleLevels
        WHERE company_ID = @companyId AND level = 0
        ORDER BY compteur ASC;
        RETURN;
    END
    
    -- Diviser le chemin en parties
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
    
    -- Si le chemin est vide après nettoyage, retourner le niveau maître
    IF @TotalParts = 0
    BEGIN
        SELECT TOP 1 compteur
        FROM ScheduleLevels
        WHERE company_ID = @companyId AND level = 0
        ORDER BY compteur ASC;
        RETURN;
    END
    
    -- Trouver le niveau racine (master level) pour la compagnie spécifiée
    DECLARE @MasterId INT;
    SELECT TOP 1 @MasterId = compteur 
    FROM ScheduleLevels 
    WHERE company_ID = @companyId
      AND level = 0
    ORDER BY compteur ASC;
    
    IF @MasterId IS NULL
    BEGIN
        RAISERROR('Niveau racine introuvable pour la compagnie %d', 16, 1, @companyId);
        RETURN;
    END
    
    -- Commencer la navigation à partir du niveau racine
    DECLARE @CurrentId INT = @MasterId;
    DECLARE @NextName NVARCHAR(255);
    DECLARE @PartIndex INT = 1;
    
    -- Parcourir chaque segment du chemin
    WHILE @PartIndex <= @TotalParts
    BEGIN
        SELECT @NextName = Name FROM @PathParts WHERE Id = @PartIndex;
        
        -- Vérifier si le nom n'est pas vide
        IF LEN(ISNULL(@NextName, '')) > 0
        BEGIN
            -- Chercher le niveau avec le plus petit compteur dont le level correspond au compteur actuel
            DECLARE @NextId INT = NULL;
            
            -- Si un userHeadLevel est spécifié, ajouter la contrainte de masterLevel
            IF @userHeadLevel IS NOT NULL AND @userHeadLevel <> 0
            BEGIN
                SELECT TOP 1 @NextId = compteur
                FROM ScheduleLevels
                WHERE LOWER(name) = LOWER(@NextName)
                  AND level = @CurrentId
                  AND company_ID = @companyId
                  AND masterLevel = @userHeadLevel
                ORDER BY compteur ASC;
            END
            ELSE
            BEGIN
                SELECT TOP 1 @NextId = compteur
                FROM ScheduleLevels
                WHERE LOWER(name) = LOWER(@NextName)
                  AND level = @CurrentId
                  AND company_ID = @companyId
                ORDER BY compteur ASC;
            END
            
            IF @NextId IS NULL
            BEGIN
                -- Aucune correspondance trouvée, afficher les options disponibles
                DECLARE @AvailableOptions NVARCHAR(MAX) = '';
                SELECT TOP 10 @AvailableOptions = @AvailableOptions + name + ', '
                FROM ScheduleLevels
                WHERE level = @CurrentId
                  AND company_ID = @companyId;
                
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
    SELECT @CurrentId AS ScheduleLevelId;
END";

                // Example: with root 1, child 5 "A" and grandchild 9 "B", the input "'a\\b'"
                // becomes "a\b". It splits into a and b, moves 1 → 5 → 9 and returns
                // ScheduleLevelId 9. Segments start below the root, so the root's own name is
                // never part of the path. A missing root, or a segment with no matching child,
                // raises a severity 16 error; the latter lists up to ten names found under the
                // current parent.
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("GetScheduleLevelIdFromPath procedure created successfully");
                }
            }
            catch (Exception ex)
            {
                // This Create method records and logs the error but, unlike the two above, does
                // not call AjouteDebugSQL.
                _error = $"CreateGetScheduleLevelIdFromPathProcedure error={ex.Message}";
                _logger.LogError(ex, "Error creating GetScheduleLevelIdFromPath procedure");
            }
        }

        /// <summary>
        /// Vérifie l'existence de la procédure stockée GetScheduleLevelIdFromPath
        /// </summary>
        public async Task EnsureGetScheduleLevelIdFromPathProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                bool procedureExists = await DoesProcedureExistAsync(myConnection, "GetScheduleLevelIdFromPath");
                string procedureVersion = string.Empty;

                if (procedureExists)
                {
                    procedureVersion = await GetProcedureVersionAsync(myConnection, "GetScheduleLevelIdFromPath");

                    // Only an exact "1.0.1" header keeps the existing procedure; anything else is
                    // dropped and recreated.
                    if (procedureVersion != "1.0.1")
                    {
                        await DropProcedureAsync(myConnection, "GetScheduleLevelIdFromPath");
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    await CreateGetScheduleLevelIdFromPathProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée GetScheduleLevelIdFromPath créée avec succès");
                }
            }
            catch (Exception ex)
            {
                // Failures here reach only _error and the log.
                _error = $"EnsureGetScheduleLevelIdFromPathProcedureExists error={ex.Message}";
                _logger.LogError(ex, "Error ensuring GetScheduleLevelIdFromPath procedure exists");
            }
        }
        #endregion

        #region GetScheduleLevelsHierarchy
        /// <summary>
        /// Crée la procédure stockée GetScheduleLevelsHierarchy
        /// </summary>
        private async Task CreateGetScheduleLevelsHierarchyProcedureAsync(SqlConnection connection)
        {
            // The procedure returns @startingLevelId and all its descendants in @companyId through
            // a recursive CTE that joins each child's level to its parent's compteur. With a
            // non-zero @userHeadLevel, the anchor and every child must have that masterLevel or a
            // level of 0. Recursion skips rows whose compteur equals their own level and stops
            // below depth 100. It also drops any row whose id already appears in the
            // comma-separated id path, so a cycle ends instead of repeating.
            try
            {
                // SQL complet pour créer la procédure stockée
                string createProcedureSql = @"
-- Version: 1.0.1
CREATE PROCEDURE GetScheduleLevelsHierarchy
    @companyId INT,
    @startingLevelId INT,
    @userHeadLevel INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    
    -- CTE récursive pour parcourir la hiérarchie
    WITH ScheduleLevelsCTE AS (
        -- Niveau de départ (anchor)
        SELECT 
            compteur,
            level,
            name,
            description,
            company_ID,
            paramSL,
            ParamSL1,
            masterLevel,
            FlagsWA,
            0 as depth,
            CAST(compteur AS NVARCHAR(MAX)) as path
        FROM ScheduleLevels 
        WHERE company_ID = @companyId 
          AND compteur = @startingLevelId
          AND (@userHeadLevel IS NULL OR @userHeadLevel = 0 OR masterLevel = @userHeadLevel OR level = 0)
        
        UNION ALL
        
        -- Récursion pour récupérer tous les enfants
        SELECT 
            sl.compteur,
            sl.level,
            sl.name,
            sl.description,
            sl.company_ID,
            sl.paramSL,
            sl.ParamSL1,
            sl.masterLevel,
            sl.FlagsWA,
            cte.depth + 1,
            cte.path + ',' + CAST(sl.compteur AS NVARCHAR(MAX))
        FROM ScheduleLevels sl
        INNER JOIN ScheduleLevelsCTE cte ON sl.level = cte.compteur
        WHERE sl.company_ID = @companyId
          AND sl.compteur != sl.level  -- Éviter les auto-références
          AND (@userHeadLevel IS NULL OR @userHeadLevel = 0 OR sl.masterLevel = @userHeadLevel OR sl.level = 0)
          AND cte.depth < 100  -- Limite de profondeur pour éviter les boucles infinies
          -- Éviter les cycles en vérifiant que le compteur n'est pas déjà dans le chemin
          AND CHARINDEX(',' + CAST(sl.compteur AS NVARCHAR(MAX)) + ',', ',' + cte.path + ',') = 0
    )
    -- Retourner les colonnes dans l'ordre attendu par MapReaderToScheduleLevel
    SELECT 
        compteur,     -- 0: GetInt32(0)
        level,        -- 1: GetInt32(1) 
        name,         -- 2: GetString(2)
        ISNULL(description, '') AS description, -- 3: GetString(3)
        company_ID,   -- 4: GetInt32(4)
        ISNULL(paramSL, '') AS paramSL,      -- 5: GetString(5)
        ISNULL(ParamSL1, '') AS ParamSL1,    -- 6: GetString(6)
        ISNULL(masterLevel, 0) AS masterLevel,  -- 7: GetInt32(7)
        ISNULL(FlagsWA, 0) AS FlagsWA        -- 8: GetInt32(8)
    FROM ScheduleLevelsCTE
    ORDER BY depth, level, compteur;
END";

                // If the starting row fails the filter, the result is empty. A child that fails it
                // hides its whole subtree, because recursion continues only from rows already in
                // the CTE. Rows come out by depth, then parent id, then id. NULL text columns
                // become '' and NULL masterLevel and FlagsWA become 0, keeping the nine-column
                // order tied to reader ordinals 0 to 8. Example: start 5 with child 9 gives 5
                // (depth 0), then 9 (depth 1).
                using (var command = new SqlCommand(createProcedureSql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("Procédure stockée GetScheduleLevelsHierarchy créée");
                }
            }
            catch (Exception ex)
            {
                // Recorded in _error and logged, never rethrown.
                _error = $"CreateGetScheduleLevelsHierarchyProcedure error={ex.Message}";
                _logger.LogError(ex, "Error creating GetScheduleLevelsHierarchy procedure");
            }
        }

        /// <summary>
        /// Vérifie l'existence de la procédure stockée GetScheduleLevelsHierarchy
        /// </summary>
        public async Task EnsureGetScheduleLevelsHierarchyProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                bool procedureExists = await DoesProcedureExistAsync(myConnection, "GetScheduleLevelsHierarchy");
                string procedureVersion = string.Empty;

                if (procedureExists)
                {
                    procedureVersion = await GetProcedureVersionAsync(myConnection, "GetScheduleLevelsHierarchy");

                    // The same exact-match rule applies against the "1.0.1" header of
                    // CreateGetScheduleLevelsHierarchyProcedureAsync.
                    if (procedureVersion != "1.0.1")
                    {
                        await DropProcedureAsync(myConnection, "GetScheduleLevelsHierarchy");
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    await CreateGetScheduleLevelsHierarchyProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée GetScheduleLevelsHierarchy créée avec succès");
                }
            }
            catch (Exception ex)
            {
                _error = $"EnsureGetScheduleLevelsHierarchyProcedureExists error={ex.Message}";
                _logger.LogError(ex, "Error ensuring GetScheduleLevelsHierarchy procedure exists");
            }
        }

        /// <summary>
        /// Crée un index optimisé pour les performances de GetScheduleLevelsHierarchy
        /// </summary>
        private async Task EnsureScheduleLevelsHierarchyIndexExistsAsync(SqlConnection connection)
        {
            // The IF NOT EXISTS guard sits in the SQL itself, querying sys.indexes by name and
            // table, so the command can run repeatedly without a separate existence check. The key
            // order company_ID, level, compteur matches the CTE's child lookup by company and
            // parent id. The INCLUDE columns let name, paramSL and masterLevel be read from the
            // index, while description, ParamSL1 and FlagsWA still come from the table.
            try
            {
                // Index optimal pour les requêtes hiérarchiques
                string createIndexSql = @"
                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_ScheduleLevels_Hierarchy' AND object_id = OBJECT_ID('ScheduleLevels'))
                    BEGIN
                        CREATE NONCLUSTERED INDEX IX_ScheduleLevels_Hierarchy
                        ON ScheduleLevels(company_ID, level, compteur)
                        INCLUDE (name, paramSL, masterLevel);
                    END";

                using (var command = new SqlCommand(createIndexSql, connection))
                {
                    // This log line is written both when the index is created and when it already
                    // existed, because the command does not report which happened.
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("Index IX_ScheduleLevels_Hierarchy créé ou vérifié");
                }
            }
            catch (Exception ex)
            {
                // Recorded in _error and logged, never rethrown.
                _error = $"EnsureScheduleLevelsHierarchyIndexExists error={ex.Message}";
                _logger.LogError(ex, "Error ensuring ScheduleLevels hierarchy index exists");
            }
        }
        #endregion
    }
}
