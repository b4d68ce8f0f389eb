-- Standard-backup route on SQL Server: the procedure pQQRestoreBackUpFile the installer calls by name
-- (on its master connection) for each Databases\Backup\v10|v13\*.bak file of the database it makes.
-- The installer restores right after running this file. Runs as the SQL Server administrator; the
-- installer splits the file on its GO lines.

USE master;
GO

IF OBJECT_ID(N'dbo.pQQRestoreBackUpFile', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQRestoreBackUpFile;
GO

-- Restores the backup file @path as the database @dbName, over any database of that name, with
-- its files moved to the server's default data and log folders (<dbName>_<logical name>.mdf,
-- .ndf, .ldf).
CREATE PROCEDURE dbo.pQQRestoreBackUpFile
    @path NVARCHAR(1000),
    @dbName NVARCHAR(128)
AS
BEGIN
    SET NOCOUNT ON;
    -- The columns RESTORE FILELISTONLY returns; SQL Server 2016 (13) and later add SnapshotUrl.
    CREATE TABLE #files (
        LogicalName NVARCHAR(128), PhysicalName NVARCHAR(260), [Type] CHAR(1), FileGroupName NVARCHAR(128),
        Size NUMERIC(20, 0), MaxSize NUMERIC(20, 0), FileId BIGINT, CreateLSN NUMERIC(25, 0),
        DropLSN NUMERIC(25, 0), UniqueId UNIQUEIDENTIFIER, ReadOnlyLSN NUMERIC(25, 0),
        ReadWriteLSN NUMERIC(25, 0), BackupSizeInBytes BIGINT, SourceBlockSize INT, FileGroupId INT,
        LogGroupGUID UNIQUEIDENTIFIER, DifferentialBaseLSN NUMERIC(25, 0),
        DifferentialBaseGUID UNIQUEIDENTIFIER, IsReadOnly BIT, IsPresent BIT, TDEThumbprint VARBINARY(32));
    IF CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)), 4) AS INT) >= 13
        ALTER TABLE #files ADD SnapshotUrl NVARCHAR(360);

    DECLARE @quotedPath NVARCHAR(1100) = N'''' + REPLACE(@path, N'''', N'''''') + N'''';
    INSERT INTO #files EXEC (N'RESTORE FILELISTONLY FROM DISK = ' + @quotedPath);

    DECLARE @dataFolder NVARCHAR(512) = CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(512));
    DECLARE @logFolder NVARCHAR(512) = CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(512));
    IF @dataFolder IS NULL
        SELECT @dataFolder = LEFT(physical_name, LEN(physical_name) - CHARINDEX(N'\', REVERSE(physical_name)) + 1)
          FROM sys.master_files WHERE database_id = 1 AND file_id = 1;
    IF @logFolder IS NULL
        SET @logFolder = @dataFolder;

    DECLARE @moves NVARCHAR(MAX) = N'';
    SELECT @moves = @moves + N', MOVE N''' + REPLACE(LogicalName, N'''', N'''''') + N''' TO N'''
        + REPLACE(CASE WHEN [Type] = 'L' THEN @logFolder ELSE @dataFolder END
                  + @dbName + N'_' + LogicalName
                  + CASE WHEN [Type] = 'L' THEN N'.ldf' WHEN FileId = 1 THEN N'.mdf' ELSE N'.ndf' END, N'''', N'''''') + N''''
      FROM #files;

    DECLARE @sql NVARCHAR(MAX);
    IF DB_ID(@dbName) IS NOT NULL
    BEGIN
        SET @sql = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';
        EXEC (@sql);
    END

    SET @sql = N'RESTORE DATABASE ' + QUOTENAME(@dbName) + N' FROM DISK = ' + @quotedPath + N' WITH REPLACE' + @moves + N';';
    EXEC (@sql);

    SET @sql = N'ALTER DATABASE ' + QUOTENAME(@dbName) + N' SET MULTI_USER;';
    EXEC (@sql);
END
GO
