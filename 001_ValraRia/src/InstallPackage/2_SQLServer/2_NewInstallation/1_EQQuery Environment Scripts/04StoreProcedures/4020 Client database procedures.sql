-- EQQuery on SQL Server: the procedures over registered client databases (pQQFillOutTableInformation,
-- pQQRemoveViewAndQuery; the back end and the installer call them by name).
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

IF OBJECT_ID(N'dbo.pQQFillOutTableInformation', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQFillOutTableInformation;
GO

-- Records the tables and columns of a registered client database (tQQTable, tQQTableColumn) from its
-- INFORMATION_SCHEMA, for the schema given (else the one it is registered with). Adds only what is
-- not recorded yet, so views built on the recorded ids keep them. Signed with the cross-database
-- certificate, so PELRIMEXLogin can run it without a user of its own in the client database.
CREATE PROCEDURE dbo.pQQFillOutTableInformation
    @ServerInstance NVARCHAR(256),
    @Database NVARCHAR(128),
    @Schema NVARCHAR(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @databaseId INT, @registeredSchema NVARCHAR(128);

    SELECT TOP 1 @databaseId = DatabaseId, @registeredSchema = [Schema]
      FROM dbo.tQQDatabase
     WHERE [Database] = @Database
     ORDER BY CASE WHEN ServerInstance = @ServerInstance THEN 0 ELSE 1 END, DatabaseId;

    IF @databaseId IS NULL
    BEGIN
        RAISERROR(N'Database %s on %s is not registered.', 16, 1, @Database, @ServerInstance);
        RETURN;
    END
    IF DB_ID(@Database) IS NULL
    BEGIN
        RAISERROR(N'Database %s does not exist.', 16, 1, @Database);
        RETURN;
    END

    DECLARE @schemaName NVARCHAR(128) = ISNULL(NULLIF(@Schema, N''), ISNULL(NULLIF(@registeredSchema, N''), N'dbo'));
    DECLARE @columns TABLE (TableName NVARCHAR(128), ColumnName NVARCHAR(128), DataType NVARCHAR(128),
                            MaxChar INT, NumPrecision INT, NumScale INT, Position INT);
    DECLARE @sql NVARCHAR(MAX) = N'SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH,
       c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.ORDINAL_POSITION
  FROM ' + QUOTENAME(@Database) + N'.INFORMATION_SCHEMA.COLUMNS c
  JOIN ' + QUOTENAME(@Database) + N'.INFORMATION_SCHEMA.TABLES t
    ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
 WHERE c.TABLE_SCHEMA = @schemaName';

    INSERT INTO @columns (TableName, ColumnName, DataType, MaxChar, NumPrecision, NumScale, Position)
    EXEC sys.sp_executesql @sql, N'@schemaName NVARCHAR(128)', @schemaName = @schemaName;

    INSERT INTO dbo.tQQTable (DatabaseId, TableName)
    SELECT DISTINCT @databaseId, c.TableName
      FROM @columns c
     WHERE NOT EXISTS (SELECT 1 FROM dbo.tQQTable x WHERE x.DatabaseId = @databaseId AND x.TableName = c.TableName);

    INSERT INTO dbo.tQQTableColumn (TableId, ColumnName, ISDataType, ISMaxChar, ISPrecision, ISScale)
    SELECT tt.TableId, c.ColumnName, c.DataType, c.MaxChar, c.NumPrecision, c.NumScale
      FROM @columns c
      JOIN dbo.tQQTable tt ON tt.DatabaseId = @databaseId AND tt.TableName = c.TableName
     WHERE NOT EXISTS (SELECT 1 FROM dbo.tQQTableColumn x WHERE x.TableId = tt.TableId AND x.ColumnName = c.ColumnName)
     ORDER BY tt.TableId, c.Position;
END
GO

IF OBJECT_ID(N'dbo.pQQRemoveViewAndQuery', N'P') IS NOT NULL
    DROP PROCEDURE dbo.pQQRemoveViewAndQuery;
GO

-- Removes a client database from EQQuery: its saved views and queries (with their generated
-- objects), recorded tables and columns, query types, user links, login history and export jobs,
-- and finally its tQQDatabase row.
CREATE PROCEDURE dbo.pQQRemoveViewAndQuery
    @DatabaseId INT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @name NVARCHAR(MAX) = (SELECT [Database] FROM dbo.tQQDatabase WHERE DatabaseId = @DatabaseId);
    DECLARE @views TABLE (Id INT PRIMARY KEY);
    DECLARE @execs TABLE (Id INT PRIMARY KEY);
    DECLARE @drops TABLE (Seq INT IDENTITY(1, 1), DropStatement NVARCHAR(MAX));
    DECLARE @seq INT = 1, @drop NVARCHAR(MAX);

    INSERT INTO @views (Id)
    SELECT v.SQLViewId FROM dbo.tQQSQLView v
     WHERE v.SQLCatalog = @name
        OR EXISTS (SELECT 1 FROM dbo.tQQSQLViewTable vt
                     JOIN dbo.tQQTable t ON t.TableId = vt.TableId
                    WHERE vt.SQLViewId = v.SQLViewId AND t.DatabaseId = @DatabaseId);
    INSERT INTO @execs (Id)
    SELECT e.SQLExecId FROM dbo.tQQSQLExec e WHERE e.SQLCatalog = @name;

    -- The generated procedures and views go first; one that is already gone does not stop the rest.
    INSERT INTO @drops (DropStatement)
    SELECT DropStatement FROM dbo.tQQSQLExec WHERE SQLExecId IN (SELECT Id FROM @execs)
    UNION ALL
    SELECT DropStatement FROM dbo.tQQSQLView WHERE SQLViewId IN (SELECT Id FROM @views);

    WHILE @seq <= (SELECT COUNT(*) FROM @drops)
    BEGIN
        SELECT @drop = DropStatement FROM @drops WHERE Seq = @seq;
        IF ISNULL(@drop, N'') <> N''
        BEGIN
            BEGIN TRY
                EXEC (@drop);
            END TRY
            BEGIN CATCH
                PRINT ERROR_MESSAGE();
            END CATCH
        END
        SET @seq = @seq + 1;
    END

    DELETE FROM dbo.tQQSQLFunctionRelation
     WHERE SQLViewId IN (SELECT Id FROM @views) OR SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLViewColumn WHERE SQLViewId IN (SELECT Id FROM @views);
    DELETE FROM dbo.tQQSQLViewCondition WHERE SQLViewId IN (SELECT Id FROM @views);
    DELETE FROM dbo.tQQSQLViewJoinColumn WHERE SQLViewId IN (SELECT Id FROM @views);
    DELETE FROM dbo.tQQSQLViewTable WHERE SQLViewId IN (SELECT Id FROM @views);
    DELETE FROM dbo.tQQSQLView WHERE SQLViewId IN (SELECT Id FROM @views);

    DELETE FROM dbo.tQQSQLExecParam WHERE SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLCreatorColumn WHERE SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLCreatorParam WHERE SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLCreatorSortBy WHERE SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLCreatorStaticWhere WHERE SQLExecId IN (SELECT Id FROM @execs);
    DELETE FROM dbo.tQQSQLExec WHERE SQLExecId IN (SELECT Id FROM @execs);

    DELETE FROM dbo.tQQTableColumn
     WHERE TableId IN (SELECT TableId FROM dbo.tQQTable WHERE DatabaseId = @DatabaseId);
    DELETE FROM dbo.tQQTable WHERE DatabaseId = @DatabaseId;
    DELETE FROM dbo.tQQTypeQueryByDatabase WHERE DatabaseId = @DatabaseId;
    DELETE FROM dbo.tQQUserDatabase WHERE DatabaseId = @DatabaseId;
    DELETE FROM dbo.tQQLoginHistory WHERE DatabaseId = @DatabaseId;
    DELETE FROM dbo.tQQBackgroundJob WHERE DatabaseId = @DatabaseId;
    UPDATE dbo.tQQAspNetUsers SET DatabaseId = NULL WHERE DatabaseId = @DatabaseId;
    DELETE FROM dbo.tQQDatabase WHERE DatabaseId = @DatabaseId;
END
GO
