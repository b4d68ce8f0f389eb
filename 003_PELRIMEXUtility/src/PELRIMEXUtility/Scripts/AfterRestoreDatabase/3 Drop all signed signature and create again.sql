-- EQQuery on SQL Server: signs again, with the certificate QQCrossDbCertificate, the procedures that
-- read client databases for PELRIMEXLogin (pQQFillOutTableInformation), every module already signed
-- with it and the imported functions of tQQSQLFunction: each signature is dropped, then added.
-- The installer puts the certificate password in place of the placeholder on the first line of code;
-- where it did not (the first pass of a new install, the licence utility), the password kept in
-- Cert:SigningPassword is used. Nothing is done while the certificate or a password is missing.
-- Inline table-valued functions cannot be signed and are left out.
-- One batch (no GO), so the licence utility can send it as it is; the connection may be in any
-- database.
DECLARE @password NVARCHAR(MAX) = N'<CERT_DEFAULT_PASSWORD>';
IF @password = N'<CERT_DEFAULT_' + N'PASSWORD>'
    SET @password = NULL;
IF DB_ID(N'EQQuery') IS NOT NULL AND @password IS NULL
    EXEC EQQuery.sys.sp_executesql
        N'SELECT TOP 1 @password = SettingValue FROM dbo.tQQAppSettings WHERE SettingKey = N''Cert:SigningPassword'' AND IsActive = 1;',
        N'@password NVARCHAR(MAX) OUTPUT', @password = @password OUTPUT;

IF DB_ID(N'EQQuery') IS NOT NULL AND @password IS NOT NULL
    EXEC EQQuery.sys.sp_executesql N'
IF EXISTS (SELECT 1 FROM sys.certificates WHERE name = N''QQCrossDbCertificate'')
BEGIN
    DECLARE @modules TABLE (ObjectId INT PRIMARY KEY, IsSigned BIT);
    INSERT INTO @modules (ObjectId, IsSigned)
    SELECT o.object_id,
           CASE WHEN EXISTS (SELECT 1 FROM sys.crypt_properties cp
                               JOIN sys.certificates c ON c.thumbprint = cp.thumbprint
                              WHERE cp.class = 1 AND cp.major_id = o.object_id AND c.name = N''QQCrossDbCertificate'')
                THEN 1 ELSE 0 END
      FROM sys.objects o
     WHERE o.schema_id = SCHEMA_ID(N''dbo'')
       AND o.type IN (''P'', ''FN'', ''TF'')
       AND (o.name IN (N''pQQFillOutTableInformation'')
            OR o.name IN (SELECT FunctionName FROM dbo.tQQSQLFunction)
            OR EXISTS (SELECT 1 FROM sys.crypt_properties cp
                         JOIN sys.certificates c ON c.thumbprint = cp.thumbprint
                        WHERE cp.class = 1 AND cp.major_id = o.object_id AND c.name = N''QQCrossDbCertificate''));

    DECLARE @sql NVARCHAR(MAX) = N'''';
    SELECT @sql = @sql
        + CASE WHEN m.IsSigned = 1
               THEN N''DROP SIGNATURE FROM dbo.'' + QUOTENAME(OBJECT_NAME(m.ObjectId)) + N'' BY CERTIFICATE QQCrossDbCertificate; ''
               ELSE N'''' END
        + N''ADD SIGNATURE TO dbo.'' + QUOTENAME(OBJECT_NAME(m.ObjectId))
        + N'' BY CERTIFICATE QQCrossDbCertificate WITH PASSWORD = N'''''' + REPLACE(@password, N'''''''', N'''''''''''') + N''''''; ''
      FROM @modules m;
    IF LEN(@sql) > 0
        EXEC (@sql);
END', N'@password NVARCHAR(MAX)', @password = @password;
