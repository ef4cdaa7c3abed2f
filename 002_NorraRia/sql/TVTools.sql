-- Base schema of the main database ({prefix}_TVTools): the tables the code uses but the migration never creates.
-- Applied once to an empty database before the migration (UpdateDatabaseStructure), which adds its own tables and columns.

CREATE TABLE [databaseVersion] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [version] INT
);

CREATE TABLE [mainOptions] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [company_ID] INT,
    [tvtoolsLocalDir] NVARCHAR(255),
    [bufSX1] NVARCHAR(255), [bufSX2] NVARCHAR(255), [bufSX3] NVARCHAR(255), [bufSX4] NVARCHAR(255), [bufSX5] NVARCHAR(255),
    [bufSX6] NVARCHAR(255), [bufSX7] NVARCHAR(255), [bufSX8] NVARCHAR(255), [bufSX9] NVARCHAR(255), [bufSX10] NVARCHAR(255),
    [bufSX11] NVARCHAR(255), [bufSX12] NVARCHAR(255), [bufSX13] NVARCHAR(255), [bufSX14] NVARCHAR(255), [bufSX15] NVARCHAR(255),
    [bufSX16] NVARCHAR(255), [bufSX17] NVARCHAR(255), [bufSX18] NVARCHAR(255), [bufSX19] NVARCHAR(255), [bufSX20] NVARCHAR(255),
    [bufSX21] NVARCHAR(255), [bufSX22] NVARCHAR(255), [bufSX23] NVARCHAR(255), [bufSX24] NVARCHAR(255), [bufSX25] NVARCHAR(255),
    [bufSX26] NVARCHAR(255), [bufSX27] NVARCHAR(255), [bufSX28] NVARCHAR(255), [bufSX29] NVARCHAR(255), [bufSX30] NVARCHAR(255),
    [bufVX1] INT, [bufVX2] INT, [bufVX3] INT, [bufVX4] INT, [bufVX5] INT, [bufVX6] INT, [bufVX7] INT, [bufVX8] INT, [bufVX9] INT, [bufVX10] INT,
    [bufVX11] INT, [bufVX12] INT, [bufVX13] INT, [bufVX14] INT, [bufVX15] INT, [bufVX16] INT, [bufVX17] INT, [bufVX18] INT, [bufVX19] INT, [bufVX20] INT,
    [bufVX21] INT, [bufVX22] INT, [bufVX23] INT, [bufVX24] INT, [bufVX25] INT, [bufVX26] INT, [bufVX27] INT, [bufVX28] INT, [bufVX29] INT, [bufVX30] INT,
    [bufMemo1] NVARCHAR(MAX),
    [bufMemo2] NVARCHAR(MAX)
);

CREATE TABLE [usersOptions] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [bufMemo1] NVARCHAR(MAX)
);

-- key1 is read by the configuration before the migration runs (the migration adds it to older databases).
CREATE TABLE [Companies] (
    [companyID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(255),
    [password] NVARCHAR(255),
    [key] NVARCHAR(4000),
    [key1] INT
);

-- Columns 0-12 as TVTUserRepository reads them; the migration appends flag ... AIApiKey.
CREATE TABLE [users] (
    [Compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(50),
    [password] NVARCHAR(50),
    [Groupe] INT,
    [email] NVARCHAR(50),
    [info] NVARCHAR(512),
    [company_ID] INT,
    [startingLevel] INT,
    [rightString] NVARCHAR(MAX),
    [startingLevelDesigns] INT,
    [startingLevelVideos] INT,
    [startingLevelGroups] INT,
    [startingLevelTemplates] INT
);

-- Columns 0-19 as MediaItemRepository reads them; the migration appends encoded ... nameForSearch.
CREATE TABLE [MediaItems] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [type] INT,
    [level] INT,
    [name] NVARCHAR(255),
    [dirType] INT,
    [title] NVARCHAR(255),
    [description] NVARCHAR(255),
    [subtype] NVARCHAR(255),
    [sizex] INT,
    [sizey] INT,
    [lastModified] DATETIME,
    [company_ID] INT,
    [flag] BIT,
    [Duration] INT,
    [paramSEI] NVARCHAR(MAX),
    [condSEI] NVARCHAR(MAX),
    [descriptionRTF] NVARCHAR(MAX),
    [typeIDRens] INT,
    [realName] NVARCHAR(255),
    [created] DATETIME
);

CREATE TABLE [RensDate] ([compteur] INT IDENTITY(1,1) PRIMARY KEY, [numId] INT);
CREATE TABLE [RensNum] ([compteur] INT IDENTITY(1,1) PRIMARY KEY, [numId] INT);
CREATE TABLE [RensString] ([compteur] INT IDENTITY(1,1) PRIMARY KEY, [numId] INT);
CREATE TABLE [RensMemo] ([compteur] INT IDENTITY(1,1) PRIMARY KEY, [numId] INT);

-- The migration appends ParamSL1, masterLevel, FlagsWA.
CREATE TABLE [ScheduleLevels] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [level] INT,
    [name] NVARCHAR(255),
    [description] NVARCHAR(255),
    [company_ID] INT,
    [paramSL] NVARCHAR(MAX)
);

-- The migration appends lastModifiedDate.
CREATE TABLE [Schedules] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [SLevel] INT
);

-- The migration appends lastModified.
CREATE TABLE [ScheduleGroups] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY
);

CREATE TABLE [ScheduleElements] (
    [CompteurSE] INT IDENTITY(1,1) PRIMARY KEY
);

-- The migration appends FlagsWA.
CREATE TABLE [ScheduleElementItems] (
    [CompteurSEI] INT IDENTITY(1,1) PRIMARY KEY,
    [SEID] INT,
    [MediaItemID] INT,
    [typeSEI] INT,
    [order1] INT,
    [condSEI] NVARCHAR(MAX),
    [duration] INT,
    [paramSEI] NVARCHAR(MAX)
);

CREATE TABLE [JournalModif] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [IDMachine] INT,
    [type] INT,
    [numID] INT,
    [lockDate] DATETIME,
    [unlockDate] DATETIME,
    [done] INT,
    [user] NVARCHAR(255)
);

-- Columns 0-22 as JournalModifRepository reads them; the migration appends user.
CREATE TABLE [jobs] (
    [compteur] INT IDENTITY(1,1) PRIMARY KEY,
    [typeJob] INT,
    [doneJob] INT,
    [errorJob] NVARCHAR(255),
    [numID] INT,
    [creationDate] DATETIME,
    [effectiveDate] DATETIME,
    [s1] NVARCHAR(255), [s2] NVARCHAR(255), [s3] NVARCHAR(255), [s4] NVARCHAR(255),
    [s5] NVARCHAR(255), [s6] NVARCHAR(255), [s7] NVARCHAR(255), [s8] NVARCHAR(255),
    [v1] INT, [v2] INT, [v3] INT, [v4] INT, [v5] INT, [v6] INT, [v7] INT, [v8] INT
);
