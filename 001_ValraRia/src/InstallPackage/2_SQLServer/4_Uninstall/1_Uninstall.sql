-- Uninstall on SQL Server. The installer runs this file first (as the administrator, connected to
-- master), then drops EQQuery itself, then calls pQQDropDatabaseAndPELRIMEXLogin and
-- pQQDropCertificate by name on the same master connection: this file makes those two
-- procedures in master, since EQQuery is gone by the time they run.
-- The installer splits the file on its GO lines.

USE master;
GO

IF OBJECT_ID(N'dbo.pQQDropDatabaseAndPELRIMEXLogin', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQDropDatabaseAndPELRIMEXLogin;
GO

-- Drops the demo database PELRIMEXDemo and the login PELRIMEXLogin (ending its sessions first).
CREATE PROCEDURE dbo.pQQDropDatabaseAndPELRIMEXLogin
AS
BEGIN
    SET NOCOUNT ON;
    IF DB_ID(N'PELRIMEXDemo') IS NOT NULL
    BEGIN
        ALTER DATABASE PELRIMEXDemo SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
        DROP DATABASE PELRIMEXDemo;
    END

    DECLARE @sessions TABLE (Seq INT IDENTITY(1, 1), SessionId INT);
    INSERT INTO @sessions (SessionId)
    SELECT session_id FROM sys.dm_exec_sessions WHERE login_name = N'PELRIMEXLogin' AND session_id <> @@SPID;
    DECLARE @seq INT = 1, @kill NVARCHAR(50);
    WHILE @seq <= (SELECT COUNT(*) FROM @sessions)
    BEGIN
        SELECT @kill = N'KILL ' + CAST(SessionId AS NVARCHAR(20)) FROM @sessions WHERE Seq = @seq;
        EXEC (@kill);
        SET @seq = @seq + 1;
    END

    IF EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'PELRIMEXLogin')
        DROP LOGIN PELRIMEXLogin;
END
GO

IF OBJECT_ID(N'dbo.pQQDropCertificate', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQDropCertificate;
GO

-- In every other database of the server that still holds them: the user QQCertUser, the copy of
-- the certificate QQCrossDbCertificate (with any signature made with it) and the user
-- PELRIMEXUser the install made for PELRIMEXLogin. A database where one of these cannot be
-- dropped is reported and left as it is.
CREATE PROCEDURE dbo.pQQDropCertificate
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @databases TABLE (Seq INT IDENTITY(1, 1), Name NVARCHAR(128));
    INSERT INTO @databases (Name)
    SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = N'ONLINE' ORDER BY name;

    DECLARE @seq INT = 1, @name NVARCHAR(128), @sql NVARCHAR(MAX);
    WHILE @seq <= (SELECT COUNT(*) FROM @databases)
    BEGIN
        SELECT @name = Name FROM @databases WHERE Seq = @seq;
        SET @sql = N'USE ' + QUOTENAME(@name) + N';
IF DATABASE_PRINCIPAL_ID(N''QQCertUser'') IS NOT NULL
    DROP USER QQCertUser;
IF EXISTS (SELECT 1 FROM sys.certificates WHERE name = N''QQCrossDbCertificate'')
BEGIN
    DECLARE @drop NVARCHAR(MAX) = N'''';
    SELECT @drop = @drop + N''DROP SIGNATURE FROM '' + QUOTENAME(OBJECT_SCHEMA_NAME(cp.major_id)) + N''.''
                 + QUOTENAME(OBJECT_NAME(cp.major_id)) + N'' BY CERTIFICATE QQCrossDbCertificate; ''
      FROM sys.crypt_properties cp
      JOIN sys.certificates c ON c.thumbprint = cp.thumbprint
     WHERE c.name = N''QQCrossDbCertificate'' AND cp.class = 1;
    IF LEN(@drop) > 0
        EXEC (@drop);
    DROP CERTIFICATE QQCrossDbCertificate;
END
IF DATABASE_PRINCIPAL_ID(N''PELRIMEXUser'') IS NOT NULL
    DROP USER PELRIMEXUser;';
        BEGIN TRY
            EXEC (@sql);
        END TRY
        BEGIN CATCH
            PRINT @name + N': ' + ERROR_MESSAGE();
        END CATCH
        SET @seq = @seq + 1;
    END
END
GO
