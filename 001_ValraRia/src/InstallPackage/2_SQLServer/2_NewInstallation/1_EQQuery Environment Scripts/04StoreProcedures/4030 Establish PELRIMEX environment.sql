-- EQQuery on SQL Server: the environment step of the installer (pQQEstablishPELRIMEXEnvironment,
-- called by name before the Elmah procedures are made) and its repeat after an upgrade script
-- dropped the certificate (pQQEstablishPELRIMEXEnvironmentAfterDropCertificate).
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

IF OBJECT_ID(N'dbo.pQQEstablishPELRIMEXEnvironment', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQEstablishPELRIMEXEnvironment;
GO

-- Sets up what the back end needs to run as PELRIMEXLogin:
--   the login PELRIMEXLogin (made, or given @PasswordToAccessDatabase), EQQuery's role
--   PELRIMEXAdminRole (data, execute and the DDL the back end runs for saved queries, views and
--   functions) and its member PELRIMEXUser;
--   PELRIMEXUser in PELRIMEXDemo and in the client database @DatabaseName, reading its schema;
--   both databases registered on @ServerName (query types, administrators, recorded tables);
--   the control row and the Control:* settings pointed at the client database and @SavedSQLObjectsPath;
--   when the signing certificate already exists (a run again), its copy and QQCertUser in both
--   databases from the files in @CertificatePath.
CREATE PROCEDURE dbo.pQQEstablishPELRIMEXEnvironment
    @ServerName NVARCHAR(256),
    @SchemaName NVARCHAR(128),
    @DatabaseName NVARCHAR(128),
    @PasswordToAccessDatabase NVARCHAR(128),
    @CertificatePath NVARCHAR(1000),
    @SavedSQLObjectsPath NVARCHAR(1000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @schema NVARCHAR(128) = ISNULL(NULLIF(@SchemaName, N''), N'dbo');
    DECLARE @client NVARCHAR(128) = ISNULL(NULLIF(@DatabaseName, N''), N'PELRIMEXDemo');
    DECLARE @quoted NVARCHAR(300) = N'''' + REPLACE(@PasswordToAccessDatabase, N'''', N'''''') + N'''';
    DECLARE @sql NVARCHAR(MAX);

    -- The login.
    IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'PELRIMEXLogin')
        SET @sql = N'CREATE LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N', DEFAULT_DATABASE = EQQuery, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;';
    ELSE
        SET @sql = N'ALTER LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N';';
    EXEC (@sql);

    -- The role and the user in EQQuery.
    IF DATABASE_PRINCIPAL_ID(N'PELRIMEXAdminRole') IS NULL
        CREATE ROLE PELRIMEXAdminRole;
    GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE, ALTER, REFERENCES, VIEW DEFINITION ON SCHEMA::dbo TO PELRIMEXAdminRole;
    GRANT CREATE PROCEDURE, CREATE FUNCTION, CREATE VIEW, CREATE TABLE TO PELRIMEXAdminRole;
    IF DATABASE_PRINCIPAL_ID(N'PELRIMEXUser') IS NULL
        CREATE USER PELRIMEXUser FOR LOGIN PELRIMEXLogin;
    ELSE
        ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin;
    IF IS_ROLEMEMBER(N'PELRIMEXAdminRole', N'PELRIMEXUser') = 0
        ALTER ROLE PELRIMEXAdminRole ADD MEMBER PELRIMEXUser;

    -- PELRIMEXUser reads the demo and the client database.
    DECLARE @databases TABLE (Seq INT IDENTITY(1, 1), Name NVARCHAR(128), SchemaName NVARCHAR(128));
    INSERT INTO @databases (Name, SchemaName) VALUES (N'PELRIMEXDemo', N'dbo');
    IF @client <> N'PELRIMEXDemo'
        INSERT INTO @databases (Name, SchemaName) VALUES (@client, @schema);

    DECLARE @seq INT = 1, @name NVARCHAR(128), @dbSchema NVARCHAR(128), @databaseId INT;
    DECLARE @certPassword NVARCHAR(MAX) = (SELECT TOP 1 SettingValue FROM dbo.tQQAppSettings
                                            WHERE SettingKey = N'Cert:SigningPassword' AND IsActive = 1);
    WHILE @seq <= (SELECT COUNT(*) FROM @databases)
    BEGIN
        SELECT @name = Name, @dbSchema = SchemaName FROM @databases WHERE Seq = @seq;
        IF DB_ID(@name) IS NOT NULL
        BEGIN
            SET @sql = N'USE ' + QUOTENAME(@name) + N';
IF DATABASE_PRINCIPAL_ID(N''PELRIMEXUser'') IS NULL
    CREATE USER PELRIMEXUser FOR LOGIN PELRIMEXLogin;
ELSE
    ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin;
GRANT SELECT ON SCHEMA::' + QUOTENAME(@dbSchema) + N' TO PELRIMEXUser;';
            EXEC (@sql);

            SET @databaseId = (SELECT TOP 1 DatabaseId FROM dbo.tQQDatabase
                                WHERE ServerInstance = @ServerName AND [Database] = @name);
            IF @databaseId IS NULL
            BEGIN
                INSERT INTO dbo.tQQDatabase (ServerInstance, [Database], [Schema], IsActive)
                VALUES (@ServerName, @name, @dbSchema, 1);
                SET @databaseId = SCOPE_IDENTITY();
            END

            INSERT INTO dbo.tQQTypeQueryByDatabase (DatabaseId, QuickQueryTypeKey)
            SELECT @databaseId, q.QuickQueryTypeKey FROM dbo.tQQTypeQuery q
             WHERE q.IsActive = 1
               AND NOT EXISTS (SELECT 1 FROM dbo.tQQTypeQueryByDatabase x
                                WHERE x.DatabaseId = @databaseId AND x.QuickQueryTypeKey = q.QuickQueryTypeKey);

            INSERT INTO dbo.tQQUserDatabase (DatabaseId, UserId)
            SELECT DISTINCT @databaseId, ur.UserId FROM dbo.tQQAspNetUserRoles ur
             WHERE ur.RoleId IN (N'5', N'6')
               AND NOT EXISTS (SELECT 1 FROM dbo.tQQUserDatabase x WHERE x.DatabaseId = @databaseId AND x.UserId = ur.UserId);

            EXEC dbo.pQQFillOutTableInformation @ServerName, @name, @dbSchema;

            IF EXISTS (SELECT 1 FROM sys.certificates WHERE name = N'QQCrossDbCertificate') AND @certPassword IS NOT NULL
                EXEC dbo.pQQCreateCertificateAndUserOnClientDbSeparately
                    @CertificatePath = @CertificatePath, @TargetDatabaseName = @name,
                    @DecryptionPassword = @certPassword, @EncryptionPassword = @certPassword;
        END
        SET @seq = @seq + 1;
    END

    -- The control row and its settings.
    UPDATE dbo.tQQControl
       SET SourceServerName = @ServerName,
           SourceSchema = @schema,
           SourceDatabase = @client,
           SavedSQLObjectsFolderPath = @SavedSQLObjectsPath,
           DateLastChanged = GETDATE(),
           ChangedBy = N'Installer'
     WHERE IsDefault = 1;

    EXEC dbo.pQQSaveAppSetting N'Control:SourceServerName', @ServerName;
    EXEC dbo.pQQSaveAppSetting N'Control:SourceSchema', @schema;
    EXEC dbo.pQQSaveAppSetting N'Control:SourceDatabase', @client;
END
GO

IF OBJECT_ID(N'dbo.pQQEstablishPELRIMEXEnvironmentAfterDropCertificate', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQEstablishPELRIMEXEnvironmentAfterDropCertificate;
GO

-- After an upgrade script dropped and made the signing certificate again: its copy and QQCertUser
-- again in every registered database of this server, from the files in @certificatePath, with the
-- password kept in Cert:SigningPassword.
CREATE PROCEDURE dbo.pQQEstablishPELRIMEXEnvironmentAfterDropCertificate
    @certificatePath NVARCHAR(1000)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @certPassword NVARCHAR(MAX) = (SELECT TOP 1 SettingValue FROM dbo.tQQAppSettings
                                            WHERE SettingKey = N'Cert:SigningPassword' AND IsActive = 1);
    IF @certPassword IS NULL OR NOT EXISTS (SELECT 1 FROM sys.certificates WHERE name = N'QQCrossDbCertificate')
        RETURN;

    DECLARE @databases TABLE (Seq INT IDENTITY(1, 1), Name NVARCHAR(128));
    INSERT INTO @databases (Name)
    SELECT DISTINCT [Database] FROM dbo.tQQDatabase
     WHERE DB_ID([Database]) IS NOT NULL AND [Database] <> N'EQQuery';

    DECLARE @seq INT = 1, @name NVARCHAR(128);
    WHILE @seq <= (SELECT COUNT(*) FROM @databases)
    BEGIN
        SELECT @name = Name FROM @databases WHERE Seq = @seq;
        EXEC dbo.pQQCreateCertificateAndUserOnClientDbSeparately
            @CertificatePath = @certificatePath, @TargetDatabaseName = @name,
            @DecryptionPassword = @certPassword, @EncryptionPassword = @certPassword;
        SET @seq = @seq + 1;
    END
END
GO
