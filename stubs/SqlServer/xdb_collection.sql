-- The eight shard tables that the tool reads and writes, with the columns it names and plain keys,
-- for the SQLite database behind the SQL Server stand-in: sqlite3 shard.db < stubs/SqlServer/xdb_collection.sql
-- Ids compare without regard to case, as the tool writes them in lower case.
CREATE TABLE Contacts (
    ContactId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL PRIMARY KEY,
    ShardKey TINYINT NULL,
    Percentile FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE ContactFacets (
    ContactId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    FacetKey NVARCHAR(50) NOT NULL,
    ShardKey TINYINT NULL,
    PRIMARY KEY (ContactId, FacetKey)
);

CREATE TABLE ContactIdentifiers (
    ContactId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    Source NVARCHAR(50) NOT NULL,
    Identifier VARBINARY(700) NOT NULL,
    ShardKey TINYINT NULL,
    PRIMARY KEY (Source, Identifier)
);

CREATE TABLE ContactIdentifiersIndex (
    Identifier VARBINARY(700) NOT NULL,
    IdentifierHash INT NOT NULL,
    Source NVARCHAR(50) NOT NULL,
    ContactId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    ShardKey TINYINT NULL,
    PRIMARY KEY (IdentifierHash, Identifier, Source)
);

CREATE TABLE Interactions (
    InteractionId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL PRIMARY KEY,
    ContactId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    ShardKey TINYINT NULL,
    Percentile FLOAT NOT NULL DEFAULT 0
);

CREATE TABLE InteractionFacets (
    InteractionId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    FacetKey NVARCHAR(50) NOT NULL,
    ShardKey TINYINT NULL,
    PRIMARY KEY (InteractionId, FacetKey)
);

CREATE TABLE DeviceProfiles (
    DeviceProfileId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL PRIMARY KEY,
    ShardKey TINYINT NULL
);

CREATE TABLE DeviceProfileFacets (
    DeviceProfileId UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL,
    FacetKey NVARCHAR(50) NOT NULL,
    ShardKey TINYINT NULL,
    PRIMARY KEY (DeviceProfileId, FacetKey)
);
