-- Standard-backup route on SQL Server: the master procedure pQQAlterPELRIMEXLoginPassword, which the
-- installer calls by name with the PELRIMEXLogin password right after running this file (the
-- restored EQQuery keeps the user PELRIMEXUser of the server it was backed up on).
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE master;
GO

-- The installer calls this (by name, on its master connection) before any script runs, and again
-- after a restore: it creates the login PELRIMEXLogin with the given password, or gives the
-- existing login that password, and maps EQQuery's PELRIMEXUser to the login when both exist.
IF OBJECT_ID(N'dbo.pQQAlterPELRIMEXLoginPassword', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQAlterPELRIMEXLoginPassword;
GO

CREATE PROCEDURE dbo.pQQAlterPELRIMEXLoginPassword
    @password NVARCHAR(128)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @quoted NVARCHAR(300) = N'''' + REPLACE(@password, N'''', N'''''') + N'''';
    DECLARE @sql NVARCHAR(MAX);

    IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'PELRIMEXLogin')
        SET @sql = N'CREATE LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;';
    ELSE
        SET @sql = N'ALTER LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N';';
    EXEC (@sql);

    IF DB_ID(N'EQQuery') IS NOT NULL
        EXEC (N'USE EQQuery;
IF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N''PELRIMEXUser'')
    ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin;');
END
GO
