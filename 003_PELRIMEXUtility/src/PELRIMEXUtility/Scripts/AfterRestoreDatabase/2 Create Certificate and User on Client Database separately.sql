-- After Restore Databases (licence utility, SQL Server): the signing certificate of the restored
-- EQQuery copied again into PELRIMEXDemo and the client database @TargetDatabaseName, with the user
-- QQCertUser made from it there (EQQuery.dbo.pQQCreateCertificateAndUserOnClientDbSeparately), so
-- EQQuery's signed procedures read them again. The certificate is first exported to
-- @CertificatePath (QQCrossDbCertificate.cer and .pvk) unless files of that name are already
-- there. The password is the one EQQuery keeps in Cert:SigningPassword; nothing is done without it.
-- One batch: the utility sends the file as it is, with @TargetDatabaseName and @CertificatePath as
-- parameters, as the profile's administrator; the connection may be in any database.
DECLARE @password NVARCHAR(MAX);
IF DB_ID(N'EQQuery') IS NOT NULL
    EXEC EQQuery.sys.sp_executesql
        N'SELECT TOP 1 @password = SettingValue FROM dbo.tQQAppSettings WHERE SettingKey = N''Cert:SigningPassword'' AND IsActive = 1;',
        N'@password NVARCHAR(MAX) OUTPUT', @password = @password OUTPUT;

IF @password IS NOT NULL
BEGIN
    DECLARE @folder NVARCHAR(1000) = @CertificatePath;
    WHILE RIGHT(@folder, 1) = N'\'
        SET @folder = LEFT(@folder, LEN(@folder) - 1);
    DECLARE @quotedPassword NVARCHAR(300) = N'''' + REPLACE(@password, N'''', N'''''') + N'''';
    DECLARE @sql NVARCHAR(MAX) = N'USE EQQuery;
BACKUP CERTIFICATE QQCrossDbCertificate
    TO FILE = N''' + REPLACE(@folder + N'\QQCrossDbCertificate.cer', N'''', N'''''') + N'''
    WITH PRIVATE KEY (FILE = N''' + REPLACE(@folder + N'\QQCrossDbCertificate.pvk', N'''', N'''''') + N''',
                      DECRYPTION BY PASSWORD = ' + @quotedPassword + N',
                      ENCRYPTION BY PASSWORD = ' + @quotedPassword + N');';
    BEGIN TRY
        EXEC (@sql);
    END TRY
    BEGIN CATCH
        PRINT ERROR_MESSAGE();
    END CATCH

    EXEC EQQuery.dbo.pQQCreateCertificateAndUserOnClientDbSeparately
        @CertificatePath = @folder, @TargetDatabaseName = N'PELRIMEXDemo',
        @DecryptionPassword = @password, @EncryptionPassword = @password;

    IF ISNULL(@TargetDatabaseName, N'') NOT IN (N'', N'PELRIMEXDemo', N'EQQuery')
        EXEC EQQuery.dbo.pQQCreateCertificateAndUserOnClientDbSeparately
            @CertificatePath = @folder, @TargetDatabaseName = @TargetDatabaseName,
            @DecryptionPassword = @password, @EncryptionPassword = @password;
END
