-- EQQuery on SQL Server: the control row and the users' default database, as the installer sets
-- them after the databases are made (pQQUpdatetQQControl, pQQUpdateUser; both called by name).
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

IF OBJECT_ID(N'dbo.pQQUpdatetQQControl', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQUpdatetQQControl;
GO

-- Points the default control row and the Control:* app settings at the server, schema (kept when
-- none is given) and saved-objects folder. Registered databases of the control row's former server
-- move to the new server name (a restore on another server keeps their rows).
CREATE PROCEDURE dbo.pQQUpdatetQQControl
    @ServerName NVARCHAR(256),
    @SchemaName NVARCHAR(128) = NULL,
    @SavedSQLObjectsPath NVARCHAR(1000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @oldServer NVARCHAR(MAX) = (SELECT TOP 1 SourceServerName FROM dbo.tQQControl WHERE IsDefault = 1 ORDER BY ControlId);

    IF @oldServer IS NOT NULL AND @oldServer <> @ServerName
        UPDATE dbo.tQQDatabase SET ServerInstance = @ServerName WHERE ServerInstance = @oldServer;

    UPDATE dbo.tQQControl
       SET SourceServerName = @ServerName,
           SourceSchema = COALESCE(NULLIF(@SchemaName, N''), SourceSchema, N'dbo'),
           SavedSQLObjectsFolderPath = @SavedSQLObjectsPath,
           DateLastChanged = GETDATE(),
           ChangedBy = N'Installer'
     WHERE IsDefault = 1;

    EXEC dbo.pQQSaveAppSetting N'Control:SourceServerName', @ServerName;
    IF ISNULL(@SchemaName, N'') <> N''
        EXEC dbo.pQQSaveAppSetting N'Control:SourceSchema', @SchemaName;
    EXEC dbo.pQQSaveAppSetting N'Control:SavedSQLObjectsFolderPath', @SavedSQLObjectsPath;
END
GO

IF OBJECT_ID(N'dbo.pQQSaveAppSetting', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQSaveAppSetting;
GO

-- Writes one Control setting of tQQAppSettings (insert or update).
CREATE PROCEDURE dbo.pQQSaveAppSetting
    @SettingKey NVARCHAR(256),
    @SettingValue NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM dbo.tQQAppSettings WHERE SettingKey = @SettingKey)
        UPDATE dbo.tQQAppSettings
           SET SettingValue = @SettingValue, LastModifiedDate = GETUTCDATE(), ModifiedBy = N'Installer'
         WHERE SettingKey = @SettingKey;
    ELSE
        INSERT INTO dbo.tQQAppSettings (SettingKey, SettingValue, Category, DataType, ModifiedBy)
        VALUES (@SettingKey, @SettingValue, N'Control', N'string', N'Installer');
END
GO

IF OBJECT_ID(N'dbo.pQQUpdateUser', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQUpdateUser;
GO

-- Gives every administrator (roles 5 and 6) the client database on @ServerName (PELRIMEXDemo when
-- @DatabaseName is NULL), and makes it the default database of users that have none or one that
-- is no longer registered.
CREATE PROCEDURE dbo.pQQUpdateUser
    @ServerName NVARCHAR(256),
    @DatabaseName NVARCHAR(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @name NVARCHAR(128) = ISNULL(NULLIF(@DatabaseName, N''), N'PELRIMEXDemo');
    DECLARE @databaseId INT = (SELECT TOP 1 DatabaseId FROM dbo.tQQDatabase
                                WHERE [Database] = @name
                                ORDER BY CASE WHEN ServerInstance = @ServerName THEN 0 ELSE 1 END, DatabaseId);
    IF @databaseId IS NULL
        RETURN;

    INSERT INTO dbo.tQQUserDatabase (DatabaseId, UserId)
    SELECT DISTINCT @databaseId, ur.UserId
      FROM dbo.tQQAspNetUserRoles ur
     WHERE ur.RoleId IN (N'5', N'6')
       AND NOT EXISTS (SELECT 1 FROM dbo.tQQUserDatabase x WHERE x.DatabaseId = @databaseId AND x.UserId = ur.UserId);

    UPDATE u
       SET DatabaseId = @databaseId
      FROM dbo.tQQAspNetUsers u
     WHERE (u.DatabaseId IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.tQQDatabase d WHERE d.DatabaseId = u.DatabaseId))
       AND EXISTS (SELECT 1 FROM dbo.tQQUserDatabase x WHERE x.DatabaseId = @databaseId AND x.UserId = u.Id);
END
GO
