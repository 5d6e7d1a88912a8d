-- The QuavadorDb tables that QuavadorStart reads: the builds of each type, and the files of each build.
CREATE TABLE [Build] (
    [Type] nvarchar(10) NOT NULL,
    [VersionNr] nvarchar(50) NOT NULL
);

CREATE TABLE [BuildDetail] (
    [BuildType] nvarchar(10) NOT NULL,
    [AssemblyName] nvarchar(260) NOT NULL,
    [AssemblyVersion] nvarchar(50) NOT NULL,
    [CreationDate] datetime NOT NULL,
    [Content] varbinary(max) NOT NULL,
    [Forced] bit NOT NULL DEFAULT 0
);
