-- After Restore Databases (licence utility, SQL Server): the control row of the restored EQQuery
-- pointed at this server @ServerName and the saved-objects folder @SavedSQLObjectsPath
-- (EQQuery.dbo.pQQUpdatetQQControl; the registered databases of the former server move with it).
-- One batch: the utility sends the file as it is, with @ServerName and @SavedSQLObjectsPath as
-- parameters, as the profile's administrator; the connection may be in any database.
IF DB_ID(N'EQQuery') IS NOT NULL
    EXEC EQQuery.dbo.pQQUpdatetQQControl @ServerName = @ServerName, @SavedSQLObjectsPath = @SavedSQLObjectsPath;
