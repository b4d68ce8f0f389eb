-- After Restore Databases (licence utility, SQL Server): the login PELRIMEXLogin made, or given the
-- password @Password (the installed profile's), and the user PELRIMEXUser of EQQuery, PELRIMEXDemo
-- and every registered client database mapped to it again (restored databases keep the users of the
-- server they were backed up on).
-- One batch: the utility sends the file as it is, with @Password as a parameter, as the profile's
-- administrator; the connection may be in any database.
DECLARE @quoted NVARCHAR(300) = N'''' + REPLACE(@Password, N'''', N'''''') + N'''';
DECLARE @sql NVARCHAR(MAX);
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'PELRIMEXLogin')
    SET @sql = N'CREATE LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;';
ELSE
    SET @sql = N'ALTER LOGIN PELRIMEXLogin WITH PASSWORD = ' + @quoted + N';';
EXEC (@sql);

DECLARE @databases TABLE (Seq INT IDENTITY(1, 1), Name NVARCHAR(128));
INSERT INTO @databases (Name) VALUES (N'EQQuery'), (N'PELRIMEXDemo');
IF DB_ID(N'EQQuery') IS NOT NULL
    INSERT INTO @databases (Name)
    EXEC EQQuery.sys.sp_executesql N'SELECT DISTINCT [Database] FROM dbo.tQQDatabase
                                      WHERE [Database] NOT IN (N''EQQuery'', N''PELRIMEXDemo'')';

DECLARE @seq INT = 1, @name NVARCHAR(128);
WHILE @seq <= (SELECT COUNT(*) FROM @databases)
BEGIN
    SELECT @name = Name FROM @databases WHERE Seq = @seq;
    IF DB_ID(@name) IS NOT NULL
    BEGIN
        SET @sql = N'USE ' + QUOTENAME(@name) + N';
IF DATABASE_PRINCIPAL_ID(N''PELRIMEXUser'') IS NOT NULL
    ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin;';
        EXEC (@sql);
    END
    SET @seq = @seq + 1;
END
