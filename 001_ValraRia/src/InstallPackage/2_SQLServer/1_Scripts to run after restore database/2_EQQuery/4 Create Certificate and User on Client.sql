-- EQQuery on SQL Server: pQQCreateCertificateAndUserOnClientDbSeparately, which the installer, the
-- licence utility and the back end (adding a client database, maintaining its permissions) call by
-- name. The installer runs this file again on every upgrade.
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

IF OBJECT_ID(N'dbo.pQQCreateCertificateAndUserOnClientDbSeparately', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQCreateCertificateAndUserOnClientDbSeparately;
GO

-- Copies EQQuery's signing certificate QQCrossDbCertificate into @TargetDatabaseName from the files
-- the installer exported (QQCrossDbCertificate.cer and .pvk in @CertificatePath, a folder on the
-- database server), and makes the user QQCertUser from it there with AUTHENTICATE and read access.
-- Procedures of EQQuery signed with the certificate then read that database for PELRIMEXLogin.
-- A copy or user made before is replaced.
CREATE PROCEDURE dbo.pQQCreateCertificateAndUserOnClientDbSeparately
    @CertificatePath NVARCHAR(1000),
    @TargetDatabaseName NVARCHAR(128),
    @DecryptionPassword NVARCHAR(128),
    @EncryptionPassword NVARCHAR(128)
AS
BEGIN
    SET NOCOUNT ON;
    IF DB_ID(@TargetDatabaseName) IS NULL
    BEGIN
        RAISERROR(N'Database %s does not exist.', 16, 1, @TargetDatabaseName);
        RETURN;
    END

    DECLARE @folder NVARCHAR(1000) = @CertificatePath;
    WHILE RIGHT(@folder, 1) = N'\'
        SET @folder = LEFT(@folder, LEN(@folder) - 1);

    DECLARE @cer NVARCHAR(1100) = N'''' + REPLACE(@folder + N'\QQCrossDbCertificate.cer', N'''', N'''''') + N'''';
    DECLARE @pvk NVARCHAR(1100) = N'''' + REPLACE(@folder + N'\QQCrossDbCertificate.pvk', N'''', N'''''') + N'''';
    DECLARE @decryption NVARCHAR(300) = N'''' + REPLACE(@DecryptionPassword, N'''', N'''''') + N'''';
    DECLARE @encryption NVARCHAR(300) = N'''' + REPLACE(@EncryptionPassword, N'''', N'''''') + N'''';

    DECLARE @sql NVARCHAR(MAX) = N'USE ' + QUOTENAME(@TargetDatabaseName) + N';
IF DATABASE_PRINCIPAL_ID(N''QQCertUser'') IS NOT NULL
    DROP USER QQCertUser;
IF EXISTS (SELECT 1 FROM sys.certificates WHERE name = N''QQCrossDbCertificate'')
    DROP CERTIFICATE QQCrossDbCertificate;
CREATE CERTIFICATE QQCrossDbCertificate
    FROM FILE = ' + @cer + N'
    WITH PRIVATE KEY (FILE = ' + @pvk + N',
                      DECRYPTION BY PASSWORD = ' + @decryption + N',
                      ENCRYPTION BY PASSWORD = ' + @encryption + N');
CREATE USER QQCertUser FROM CERTIFICATE QQCrossDbCertificate;
GRANT AUTHENTICATE TO QQCertUser;
GRANT SELECT, VIEW DEFINITION TO QQCertUser;';
    EXEC (@sql);
END
GO
