/*
 * Creates and versions SQL Server schema objects: a recursive stored procedure that walks the
 * MediaItems tree, an index that supports it, and helpers that add tables, columns, indexes,
 * foreign keys and default constraints only when a catalog check finds them missing. The helpers
 * take an already open SqlConnection. UpdateDatabaseDefinitionSQLAsync() is the one that opens its
 * own connection, passes it to the overload that takes a connection, and then closes it. Most
 * helpers catch their own exceptions, write the message to the shared _error field and log it, so
 * a run continues past a failed step. DoesTableExistSQLAsync and the private CreateIndexSQLAsync
 * overload let exceptions reach their caller instead.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        /// <summary>
        /// Crée la procédure stockée GetMediaItemsHierarchy pour récupérer récursivement les MediaItems
        /// </summary>
        private async Task CreateGetMediaItemsHierarchyProcedureAsync(SqlConnection connection)
        {
            // The CTE starts at the row whose compteur is @startingItemId, at depth 0, and keeps
            // adding rows of the same company whose level equals a parent's compteur. path holds
            // the comma-joined chain of compteur values, and a row is skipped when ",id," already
            // occurs in ",path,". With path "5,12" and row 12 reached again, ',12,' is found in
            // ',5,12,', so the cycle stops. A parent at depth @maxDepth - 1 still yields children,
            // so returned depths run from 0 to @maxDepth.
            try
            {
                // The text is sent as its own command because CREATE PROCEDURE must be the only
                // statement in its batch. Rows come back grouped by generation, then by type and
                // name, not in tree order, and path is not returned, so callers rebuild parentage
                // from level. Keep the version marker equal to the "1.0.0" literal checked by
                // EnsureGetMediaItemsHierarchyProcedureExistsAsync.
                string sql = @"
-- Version: 1.0.0
CREATE PROCEDURE GetMediaItemsHierarchy
    @companyId INT,
    @startingItemId INT,
    @maxDepth INT = 100
AS
BEGIN
    SET NOCOUNT ON;
    
    -- CTE récursive pour parcourir la hiérarchie des MediaItems
    WITH MediaItemsCTE AS (
        -- Point de départ (anchor)
        SELECT 
            compteur, type, level, name, dirType, title, description,
            subtype, sizex, sizey, lastModified, company_ID, flag,
            Duration, paramSEI, condSEI, descriptionRTF, typeIDRens,
            realName, created, encoded, masterLevel, Param6, canvaId,
            createdBy, lastModifiedBy, nameForSearch,
            0 as depth,
            CAST(compteur AS NVARCHAR(MAX)) as path
        FROM MediaItems 
        WHERE company_ID = @companyId 
          AND compteur = @startingItemId
        
        UNION ALL
        
        -- Récursion pour récupérer tous les enfants
        SELECT 
            mi.compteur, mi.type, mi.level, mi.name, mi.dirType, mi.title, mi.description,
            mi.subtype, mi.sizex, mi.sizey, mi.lastModified, mi.company_ID, mi.flag,
            mi.Duration, mi.paramSEI, mi.condSEI, mi.descriptionRTF, mi.typeIDRens,
            mi.realName, mi.created, mi.encoded, mi.masterLevel, mi.Param6, mi.canvaId,
            mi.createdBy, mi.lastModifiedBy, mi.nameForSearch,
            cte.depth + 1,
            cte.path + ',' + CAST(mi.compteur AS NVARCHAR(MAX))
        FROM MediaItems mi
        INNER JOIN MediaItemsCTE cte ON mi.level = cte.compteur
        WHERE mi.company_ID = @companyId
          AND mi.compteur != mi.level  -- Éviter les auto-références
          AND cte.depth < @maxDepth
          AND CHARINDEX(',' + CAST(mi.compteur AS NVARCHAR(MAX)) + ',', ',' + cte.path + ',') = 0
    )
    SELECT 
        compteur, type, level, name, dirType, title, description,
        subtype, sizex, sizey, lastModified, company_ID, flag,
        Duration, paramSEI, condSEI, descriptionRTF, typeIDRens,
        realName, created, encoded, masterLevel, Param6, canvaId,
        createdBy, lastModifiedBy, nameForSearch, depth
    FROM MediaItemsCTE
    ORDER BY depth, type, name;
END";

                // This only creates the procedure, and CREATE PROCEDURE fails if the name already
                // exists, so the existence and version check in the method below must run first.
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("Procédure stockée GetMediaItemsHierarchy créée");
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the prefixed message stays in _error for the
                // top-level caller to return.
                _error = "CreateGetMediaItemsHierarchyProcedure error=" + ex.Message;
                _logger.LogError(ex, "Error creating GetMediaItemsHierarchy procedure");
            }
        }

        /// <summary>
        /// When the procedure exists, its version is read, and any value other than "1.0.0", an
        /// empty string included, causes a drop followed by a create. A missing procedure is
        /// created, and a matching one is left untouched with nothing sent.
        /// </summary>
        public async Task EnsureGetMediaItemsHierarchyProcedureExistsAsync(SqlConnection myConnection)
        {
            try
            {
                var procedureExists = await DoesProcedureExistAsync(myConnection, "GetMediaItemsHierarchy");
                string currentVersion = string.Empty;
                if (procedureExists)
                {
                    var currentVersionString = await GetProcedureVersionAsync(myConnection, "GetMediaItemsHierarchy");
                    currentVersion = currentVersionString;
                    if (currentVersion != "1.0.0")
                    {
                        await DropProcedureAsync(myConnection, "GetMediaItemsHierarchy");
                        // Clearing the flag lets the create branch below run in the same call, so
                        // a drop is always followed by a create attempt.
                        procedureExists = false;
                    }
                }

                if (!procedureExists)
                {
                    await CreateGetMediaItemsHierarchyProcedureAsync(myConnection);
                    _logger.LogInformation("Procédure stockée GetMediaItemsHierarchy créée avec succès");
                }
            }
            catch (Exception ex)
            {
                _error = "EnsureGetMediaItemsHierarchyProcedureExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring GetMediaItemsHierarchy procedure exists");
            }
        }

        /// <summary>
        /// Crée un index sur company_ID, level, compteur de MediaItems pour optimiser les requêtes récursives
        /// </summary>
        private async Task EnsureMediaItemsHierarchyIndexExistsAsync(SqlConnection connection)
        {
            // IF NOT EXISTS runs inside the batch, so checking and creating take one round trip,
            // and later runs do nothing once the index exists. The key order company_ID, level,
            // compteur matches the recursive join, which filters by company and finds children by
            // level. INCLUDE keeps type, name, dirType, title and masterLevel in the index leaf.
            try
            {
                string sql = @"
                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_MediaItems_Hierarchy' AND object_id = OBJECT_ID('MediaItems'))
                    BEGIN
                        CREATE NONCLUSTERED INDEX IX_MediaItems_Hierarchy
                        ON MediaItems(company_ID, level, compteur)
                        INCLUDE (type, name, dirType, title, masterLevel);
                    END";

                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    await command.ExecuteNonQueryAsync();
                    _logger.LogInformation("Index IX_MediaItems_Hierarchy créé ou vérifié");
                }
            }
            catch (Exception ex)
            {
                _error = "EnsureMediaItemsHierarchyIndexExists error=" + ex.Message;
                _logger.LogError(ex, "Error ensuring MediaItems hierarchy index exists");
            }
        }

        /// <summary>
        /// _error is reset to null first, so the return value is null when no step recorded a
        /// failure. Otherwise it is the message written last, because each failing helper
        /// overwrites the same field. force is always false here.
        /// </summary>
        public async Task<string> UpdateDatabaseDefinitionSQLAsync()
        {
            _error = null;
            bool force = false;
            SqlConnection? myConnection = null;
            try
            {
                myConnection = new SqlConnection(_connectionString);
                if (myConnection != null)
                {
                    await myConnection.OpenAsync();
                    await UpdateDatabaseDefinitionSQLAsync(myConnection, force);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                {
                    AjouteDebugSQL("Connect SQL error:" + ex.Message);
                }
                _error = ex.Message;
                _logger.LogError(ex, "Error updating database definition");
            }
            finally
            {
                // The state is checked because OpenAsync may have thrown before the connection
                // opened; DisposeAsync runs in either case.
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        await myConnection.CloseAsync();
                    }
                    await myConnection.DisposeAsync();
                }
            }
            return _error;
        }

        /// <summary>
        /// Uses the ADO.NET "Tables" schema collection, whose restrictions are catalog, owner,
        /// table name and table type. Only slot 2 is set, so a table of that name under any owner
        /// counts. GetSchema is synchronous, hence Task.Run. Nothing is caught here, so callers
        /// such as CreateTableSQLAsync handle errors.
        /// </summary>
        public async Task<bool> DoesTableExistSQLAsync(SqlConnection connection, string tableName)
        {
            bool result = false;

            string[] restrictions = new string[3];
            restrictions[2] = tableName;

            var dbTableTmp = await Task.Run(() => connection.GetSchema("Tables", restrictions));
            DataTable dbTbl = dbTableTmp;
            if (dbTbl.Rows.Count == 0)
                result = false;
            else
                result = true;
            dbTbl.Dispose();

            return result;
        }

        /// <summary>
        /// SELECT TOP 1 * only serves to get the column set, and the adapter adds the column
        /// definitions even when the table has no rows. Any error, a missing table for example, is
        /// logged and returned as false, so callers treat it as an absent field.
        /// </summary>
        public async Task<bool> DoesFieldExistSQLAsync(SqlConnection connection, string tableName, string fieldName)
        {
            bool result = false;

            try
            {
                DataTable dbTbl = new DataTable();
                var sqlsc = "SELECT TOP 1 * FROM " + tableName;
                using (SqlDataAdapter dbAdapter = new SqlDataAdapter(sqlsc, connection))
                {
                    await Task.Run(() => dbAdapter.Fill(dbTbl));

                    var col = dbTbl.Columns.IndexOf(fieldName);

                    if (col == -1)
                        result = false;
                    else
                        result = true;

                    dbTbl.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if field {FieldName} exists in table {TableName}", fieldName, tableName);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// The new table holds only an integer identity primary key that starts at 1 and steps by
        /// 1; CreateFieldSQLAsync adds the other columns. For example, ("Users", "UserId") sends
        /// CREATE TABLE Users ([UserId] INTEGER IDENTITY(1,1) PRIMARY KEY);.
        /// </summary>
        public async Task CreateTableSQLAsync(SqlConnection connection, string tableName, string indexName)
        {
            try
            {
                bool tableExists = await DoesTableExistSQLAsync(connection, tableName);
                if (!tableExists)
                {
                    string sql = $"CREATE TABLE {tableName} ([{indexName}] INTEGER IDENTITY(1,1) PRIMARY KEY);";
                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Created table {TableName} with index {IndexName}", tableName, indexName);
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error creating table {TableName}", tableName);
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// fieldType and constraints are appended as raw SQL, so they carry their own syntax.
        /// ("Users", "Age", "INT", "NOT NULL DEFAULT 0") gives ALTER TABLE Users ADD [Age] INT NOT
        /// NULL DEFAULT 0, while null or blank constraints add nothing. SQL Server rejects a NOT
        /// NULL column without a default on a table that has rows.
        /// </summary>
        public async Task CreateFieldSQLAsync(SqlConnection connection, string tableName, string fieldName, string fieldType, string constraints = null)
        {
            try
            {
                bool fieldExists = await DoesFieldExistSQLAsync(connection, tableName, fieldName);
                if (!fieldExists)
                {
                    string sql = $"ALTER TABLE {tableName} ADD [{fieldName}] {fieldType}";
                    if (!string.IsNullOrWhiteSpace(constraints))
                    {
                        sql += $" {constraints}";
                    }

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Created field {FieldName} in table {TableName} with type {FieldType} and constraints { Constraints}", fieldName, tableName, fieldType, constraints ?? "none");
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error creating field {FieldName} in table {TableName}: {Error}", fieldName, tableName, ex.Message);
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Counts the indexes whose own name and owning object's name match, matching the object by
        /// name only, so a same-named table under another schema also counts. On error it returns
        /// false after recording _error, which leads callers to attempt a creation or to skip a
        /// drop.
        /// </summary>
        private async Task<bool> DoesIndexExistSQLAsync(SqlConnection connection, string tableName, string indexName)
        {
            bool exists = false;
            try
            {
                string sql = @"
            SELECT COUNT(1)
            FROM sys.indexes i
            INNER JOIN sys.objects o ON i.object_id = o.object_id
            WHERE o.name = @TableName
            AND i.name = @IndexName";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@TableName", tableName);
                    command.Parameters.AddWithValue("@IndexName", indexName);

                    var result = await command.ExecuteScalarAsync();
                    exists = Convert.ToInt32(result) > 0;
                }
            }
            catch (Exception ex)
            {
                _error = "DoesIndexExistSQL error=" + ex.Message;
                _logger.LogError(ex, "Error checking if index {IndexName} exists on table {TableName}", indexName, tableName);
                AjouteDebugSQL(_error);
            }

            return exists;
        }

        /// <summary>
        /// Runs the IF NOT EXISTS test on the server and takes columns before indexName. With
        /// unique false the text reads CREATE  INDEX, which is valid. A call with four strings
        /// binds to the public overload below, because C# prefers the candidate that needs no
        /// default argument, so this one is reached only when the bool is passed. It has no catch.
        /// </summary>
        private async Task CreateIndexSQLAsync(SqlConnection connection, string tableName, string columns, string indexName, bool unique = false)
        {
            string uniqueClause = unique ? "UNIQUE" : "";
            string sql = $@"
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = '{indexName}' AND object_id = OBJECT_ID('{tableName}'))
                BEGIN
                    CREATE {uniqueClause} INDEX {indexName} ON {tableName} ({columns})
                END";

            using (var command = new SqlCommand(sql, connection))
            {
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// columnName is inserted as written, so a list such as "company_ID, level" gives a
        /// composite index.
        /// </summary>
        public async Task CreateIndexSQLAsync(SqlConnection connection, string tableName, string indexName, string columnName)
        {
            try
            {
                bool indexExists = await DoesIndexExistSQLAsync(connection, tableName, indexName);
                if (!indexExists)
                {
                    string sql = $"CREATE INDEX {indexName} ON {tableName} ({columnName});";
                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Created index {IndexName} on table {TableName}", indexName, tableName);
                        AjouteDebugSQL($"Created index {indexName} on table {tableName}");
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error creating index {IndexName} on table {TableName}", indexName, tableName);
                AjouteDebugSQL($"Error creating index {indexName}: {_error}");
            }
        }

        /// <summary>
        /// whereClause is appended verbatim, so it must include the WHERE keyword. ("Users",
        /// "UX_Users_Email", "Email", "WHERE Email IS NOT NULL") builds a filtered unique index
        /// that allows many null emails. If the table already holds duplicate rows, creation fails
        /// and _error keeps the message.
        /// </summary>
        public async Task CreateUniqueIndexSQLAsync(SqlConnection connection, string tableName, string indexName, string columnName, string whereClause = null)
        {
            try
            {
                bool indexExists = await DoesIndexExistSQLAsync(connection, tableName, indexName);
                if (!indexExists)
                {
                    string sql = $"CREATE UNIQUE INDEX {indexName} ON {tableName} ({columnName})";
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        sql += $" {whereClause}";
                    }
                    sql += ";";

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Created unique index {IndexName} on table {TableName}", indexName, tableName);
                        AjouteDebugSQL($"Created unique index {indexName} on table {tableName}");
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error creating unique index {IndexName} on table {TableName}", indexName, tableName);
                AjouteDebugSQL($"Error creating unique index {indexName}: {_error}");
            }
        }

        /// <summary>
        /// The drop happens only after DoesIndexExistSQLAsync confirms the index, so a repeated
        /// call just logs and returns.
        /// </summary>
        public async Task DropIndexSQLAsync(SqlConnection connection, string tableName, string indexName)
        {
            try
            {
                bool indexExists = await DoesIndexExistSQLAsync(connection, tableName, indexName);
                if (indexExists)
                {
                    string sql = $"DROP INDEX {indexName} ON {tableName};";
                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        await command.ExecuteNonQueryAsync();
                        _logger.LogInformation("Dropped index {IndexName} from table {TableName}", indexName, tableName);
                        AjouteDebugSQL($"Dropped index {indexName} from table {tableName}");
                    }
                }
                else
                {
                    _logger.LogInformation("Index {IndexName} does not exist on table {TableName}, skipping drop", indexName, tableName);
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error dropping index {IndexName} from table {TableName}", indexName, tableName);
                AjouteDebugSQL($"Error dropping index {indexName}: {_error}");
            }
        }

        /// <summary>
        /// ("Orders", "CustomerId", "Customers", "Id") produces the constraint name
        /// FK_Orders_Customers_CustomerId.
        /// </summary>
        public async Task CreateForeignKeySQLAsync(SqlConnection connection, string tableName, string columnName, string referencedTable, string referencedColumn)
        {
            try
            {
                // Construire le nom de la contrainte
                string constraintName = $"FK_{tableName}_{referencedTable}_{columnName}";

                // Vérifier si la contrainte existe déjà
                string checkSql = @"
            SELECT COUNT(*)
            FROM sys.foreign_keys
            WHERE name = @ConstraintName";

                using (var checkCommand = new SqlCommand(checkSql, connection))
                {
                    checkCommand.Parameters.AddWithValue("@ConstraintName", constraintName);
                    // Existence is judged by constraint name alone, across the whole database, and
                    // not by the columns the key covers. By default the ALTER fails when existing
                    // rows hold values absent from the referenced column.
                    var exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync()) > 0;

                    if (!exists)
                    {
                        // Créer la contrainte de clé étrangère
                        string sql = $@"ALTER TABLE {tableName} 
                           ADD CONSTRAINT {constraintName} 
                           FOREIGN KEY ({columnName}) REFERENCES {referencedTable}({referencedColumn});";

                        using (var command = new SqlCommand(sql, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                            _logger.LogInformation("Created foreign key {ConstraintName} on table {TableName}",
                                constraintName, tableName);
                            AjouteDebugSQL($"Created foreign key {constraintName} on table {tableName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error creating foreign key on table {TableName}", tableName);
                AjouteDebugSQL($"Error creating foreign key on table {tableName}: {_error}");
            }
        }

        /// <summary>
        /// The check looks for any default on the column, whatever its name, since SQL Server
        /// allows one default per column; the DF_&lt;table&gt;_&lt;column&gt; name is used only
        /// when creating one. defaultValue goes in verbatim: ("Users", "Active", "1") gives ALTER
        /// TABLE Users ADD CONSTRAINT DF_Users_Active DEFAULT 1 FOR Active;, and text defaults
        /// carry their quotes, as in "'N'".
        /// </summary>
        public async Task AddDefaultConstraintSQLAsync(SqlConnection connection, string tableName, string columnName, string defaultValue)
        {
            try
            {
                string constraintName = "DF_" + tableName + "_" + columnName;
                // First check if the constraint already exists
                string checkSql = @"
            SELECT COUNT(*)
            FROM sys.default_constraints
            WHERE parent_object_id = OBJECT_ID(@TableName)
            AND COL_NAME(parent_object_id, parent_column_id) = @ColumnName";

                using (var checkCommand = new SqlCommand(checkSql, connection))
                {
                    checkCommand.Parameters.AddWithValue("@TableName", tableName);
                    checkCommand.Parameters.AddWithValue("@ColumnName", columnName);

                    var exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync()) > 0;

                    if (!exists)
                    {
                        string sql = $"ALTER TABLE {tableName} ADD CONSTRAINT {constraintName} DEFAULT {defaultValue} FOR {columnName};";
                        using (var command = new SqlCommand(sql, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                            _logger.LogInformation("Added default constraint for {ColumnName} in table {TableName}",
                                columnName, tableName);
                            AjouteDebugSQL($"Added default constraint for {columnName} in table {tableName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _logger.LogError(ex, "Error adding default constraint for {ColumnName} in table {TableName}",
                    columnName, tableName);
                AjouteDebugSQL($"Error adding default constraint for {columnName}: {_error}");
            }
        }
    }
}
