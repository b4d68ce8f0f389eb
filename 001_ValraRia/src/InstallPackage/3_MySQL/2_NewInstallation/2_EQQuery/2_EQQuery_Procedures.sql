-- EQQuery on MariaDB/MySQL: the procedures the installer and the back end call by name.
-- Runs as the database administrator after 1_EQQuery_Tables.sql.
USE EQQuery;

DROP PROCEDURE IF EXISTS pQQFillOutTableInformation;
DROP PROCEDURE IF EXISTS pQQRemoveViewAndQuery;
DROP PROCEDURE IF EXISTS pQQSetUpClientData;

DELIMITER $$

-- Records the tables and columns of a registered client database (tqqtable, tqqtablecolumn) from
-- its information_schema. Adds only what is not recorded yet, so views built on the recorded ids
-- keep them.
CREATE PROCEDURE pQQFillOutTableInformation(IN pServerInstance varchar(255), IN pDatabaseName varchar(128))
BEGIN
    DECLARE v_database_id int DEFAULT NULL;
    DECLARE v_message varchar(400);

    SELECT d.DatabaseId INTO v_database_id
      FROM tqqdatabase d
     WHERE d.`Database` = pDatabaseName
     ORDER BY (d.ServerInstance = pServerInstance) DESC, d.DatabaseId
     LIMIT 1;

    IF v_database_id IS NULL THEN
        SET v_message = CONCAT('Database ', pDatabaseName, ' on ', pServerInstance, ' is not registered.');
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = v_message;
    END IF;

    INSERT INTO tqqtable (DatabaseId, TableName, TableDescription, IsActive)
    SELECT v_database_id, t.TABLE_NAME, NULL, 1
      FROM information_schema.TABLES t
     WHERE LOWER(t.TABLE_SCHEMA) = LOWER(pDatabaseName)
       AND NOT EXISTS (SELECT 1 FROM tqqtable x WHERE x.DatabaseId = v_database_id AND x.TableName = t.TABLE_NAME)
     ORDER BY t.TABLE_NAME;

    INSERT INTO tqqtablecolumn (TableId, ColumnName, ISDataType, ISMaxChar, ISPrecision, ISScale)
    SELECT tt.TableId, c.COLUMN_NAME, c.DATA_TYPE, LEAST(c.CHARACTER_MAXIMUM_LENGTH, 2147483647),
           c.NUMERIC_PRECISION, c.NUMERIC_SCALE
      FROM information_schema.COLUMNS c
      JOIN tqqtable tt ON tt.DatabaseId = v_database_id AND tt.TableName = c.TABLE_NAME
     WHERE LOWER(c.TABLE_SCHEMA) = LOWER(pDatabaseName)
       AND NOT EXISTS (SELECT 1 FROM tqqtablecolumn x WHERE x.TableId = tt.TableId AND x.ColumnName = c.COLUMN_NAME)
     ORDER BY tt.TableId, c.ORDINAL_POSITION;
END$$

-- Removes a client database from EQQuery: its saved views and queries (with their generated
-- objects), recorded tables and columns, query types, user links, login history and export jobs,
-- and finally its tqqdatabase row.
CREATE PROCEDURE pQQRemoveViewAndQuery(IN pDatabaseId int)
BEGIN
    DECLARE v_name varchar(128);
    DECLARE v_drop longtext;
    DECLARE v_done int DEFAULT 0;
    DECLARE c_drop CURSOR FOR SELECT q.DropStatement FROM tmp_qq_drops q;
    DECLARE CONTINUE HANDLER FOR NOT FOUND SET v_done = 1;

    SELECT d.`Database` INTO v_name FROM tqqdatabase d WHERE d.DatabaseId = pDatabaseId;

    DROP TEMPORARY TABLE IF EXISTS tmp_qq_views;
    DROP TEMPORARY TABLE IF EXISTS tmp_qq_execs;
    DROP TEMPORARY TABLE IF EXISTS tmp_qq_drops;
    CREATE TEMPORARY TABLE tmp_qq_views (id int PRIMARY KEY);
    CREATE TEMPORARY TABLE tmp_qq_execs (id int PRIMARY KEY);
    CREATE TEMPORARY TABLE tmp_qq_drops (DropStatement longtext);

    INSERT IGNORE INTO tmp_qq_views SELECT v.SQLViewId FROM tqqsqlview v WHERE v.SQLCatalog = v_name;
    INSERT IGNORE INTO tmp_qq_views
    SELECT vt.SQLViewId FROM tqqsqlviewtable vt JOIN tqqtable t ON t.TableId = vt.TableId WHERE t.DatabaseId = pDatabaseId;
    INSERT IGNORE INTO tmp_qq_execs SELECT e.SQLExecId FROM tqqsqlexec e WHERE e.SQLCatalog = v_name;

    INSERT INTO tmp_qq_drops SELECT e.DropStatement FROM tqqsqlexec e JOIN tmp_qq_execs x ON x.id = e.SQLExecId;
    INSERT INTO tmp_qq_drops SELECT v.DropStatement FROM tqqsqlview v JOIN tmp_qq_views x ON x.id = v.SQLViewId;

    -- The generated procedures and views go first; one that is already gone does not stop the rest.
    OPEN c_drop;
    drop_loop: LOOP
        FETCH c_drop INTO v_drop;
        IF v_done = 1 THEN
            LEAVE drop_loop;
        END IF;
        IF COALESCE(v_drop, '') <> '' THEN
            BEGIN
                DECLARE CONTINUE HANDLER FOR SQLEXCEPTION BEGIN END;
                SET @qq_drop = v_drop;
                PREPARE qq_stmt FROM @qq_drop;
                EXECUTE qq_stmt;
                DEALLOCATE PREPARE qq_stmt;
            END;
        END IF;
    END LOOP;
    CLOSE c_drop;

    DELETE r FROM tqqsqlfunctionrelation r JOIN tmp_qq_views x ON x.id = r.SQLViewId;
    DELETE r FROM tqqsqlfunctionrelation r JOIN tmp_qq_execs x ON x.id = r.SQLExecId;
    DELETE c FROM tqqsqlviewcolumn c JOIN tmp_qq_views x ON x.id = c.SQLViewId;
    DELETE c FROM tqqsqlviewcondition c JOIN tmp_qq_views x ON x.id = c.SQLViewId;
    DELETE j FROM tqqsqlviewjoincolumn j JOIN tmp_qq_views x ON x.id = j.SQLViewId;
    DELETE t FROM tqqsqlviewtable t JOIN tmp_qq_views x ON x.id = t.SQLViewId;
    DELETE v FROM tqqsqlview v JOIN tmp_qq_views x ON x.id = v.SQLViewId;

    DELETE p FROM tqqsqlexecparam p JOIN tmp_qq_execs x ON x.id = p.SQLExecId;
    DELETE c FROM tqqsqlcreatorcolumn c JOIN tmp_qq_execs x ON x.id = c.SQLExecId;
    DELETE c FROM tqqsqlcreatorparam c JOIN tmp_qq_execs x ON x.id = c.SQLExecId;
    DELETE c FROM tqqsqlcreatorsortby c JOIN tmp_qq_execs x ON x.id = c.SQLExecId;
    DELETE c FROM tqqsqlcreatorstaticwhere c JOIN tmp_qq_execs x ON x.id = c.SQLExecId;
    DELETE e FROM tqqsqlexec e JOIN tmp_qq_execs x ON x.id = e.SQLExecId;

    DELETE c FROM tqqtablecolumn c JOIN tqqtable t ON t.TableId = c.TableId WHERE t.DatabaseId = pDatabaseId;
    DELETE FROM tqqtable WHERE DatabaseId = pDatabaseId;
    DELETE FROM tqqtypequerybydatabase WHERE DatabaseId = pDatabaseId;
    DELETE FROM tqquserdatabase WHERE DatabaseId = pDatabaseId;
    DELETE FROM tqqloginhistory WHERE DatabaseId = pDatabaseId;
    DELETE FROM tqqbackgroundjob WHERE DatabaseId = pDatabaseId;
    UPDATE tqqaspnetusers SET DatabaseId = NULL WHERE DatabaseId = pDatabaseId;
    DELETE FROM tqqdatabase WHERE DatabaseId = pDatabaseId;

    DROP TEMPORARY TABLE tmp_qq_views;
    DROP TEMPORARY TABLE tmp_qq_execs;
    DROP TEMPORARY TABLE tmp_qq_drops;
END$$

-- The installer's client-data step: registers PELRIMEXDemo and the chosen client database (server
-- "host:port"), gives them the query types, opens them to the administrators, records their
-- tables, and points the control row and the Control:* app settings at the client database and
-- the saved-objects folder. Safe to run again (upgrade). The installer binds the parameters by
-- name.
CREATE PROCEDURE pQQSetUpClientData(IN ServerName varchar(255), IN SavedSQLObjectsPath varchar(1000), IN DatabaseName varchar(128))
BEGIN
    DECLARE v_step int DEFAULT 0;
    DECLARE v_name varchar(128);
    DECLARE v_database_id int;
    DECLARE v_client_id int DEFAULT NULL;

    WHILE v_step < 2 DO
        SET v_name = IF(v_step = 0, 'PELRIMEXDemo', DatabaseName);
        IF COALESCE(v_name, '') <> '' AND NOT (v_step = 1 AND v_name = 'PELRIMEXDemo') THEN
            SET v_database_id = NULL;
            SELECT d.DatabaseId INTO v_database_id
              FROM tqqdatabase d WHERE d.ServerInstance = ServerName AND d.`Database` = v_name LIMIT 1;

            IF v_database_id IS NULL THEN
                INSERT INTO tqqdatabase (ServerInstance, `Database`, `Schema`, IsActive)
                VALUES (ServerName, v_name, v_name, 1);
                SET v_database_id = LAST_INSERT_ID();
            END IF;

            INSERT INTO tqqtypequerybydatabase (DatabaseId, QuickQueryTypeKey)
            SELECT v_database_id, q.QuickQueryTypeKey FROM tqqtypequery q
             WHERE q.IsActive = 1
               AND NOT EXISTS (SELECT 1 FROM tqqtypequerybydatabase x
                                WHERE x.DatabaseId = v_database_id AND x.QuickQueryTypeKey = q.QuickQueryTypeKey);

            INSERT INTO tqquserdatabase (DatabaseId, UserId)
            SELECT DISTINCT v_database_id, ur.UserId FROM tqqaspnetuserroles ur
             WHERE ur.RoleId IN ('5', '6')
               AND NOT EXISTS (SELECT 1 FROM tqquserdatabase x WHERE x.DatabaseId = v_database_id AND x.UserId = ur.UserId);

            CALL pQQFillOutTableInformation(ServerName, v_name);

            IF v_name = DatabaseName THEN
                SET v_client_id = v_database_id;
            END IF;
        END IF;
        SET v_step = v_step + 1;
    END WHILE;

    UPDATE tqqaspnetusers u JOIN tqquserdatabase ud ON ud.UserId = u.Id AND ud.DatabaseId = v_client_id
       SET u.DatabaseId = v_client_id
     WHERE u.DatabaseId IS NULL;

    UPDATE tqqcontrol c
       SET c.SourceServerName = ServerName,
           c.SourceSchema = DatabaseName,
           c.SourceDatabase = DatabaseName,
           c.SavedSQLObjectsFolderPath = SavedSQLObjectsPath,
           c.DateLastChanged = NOW(),
           c.ChangedBy = 'Installer'
     WHERE c.IsDefault = 1;

    INSERT INTO tqqappsettings (SettingKey, SettingValue, Category, DataType, ModifiedBy)
    SELECT s.k, s.v, 'Control', 'string', 'Installer'
      FROM (SELECT 'Control:SourceServerName' AS k, ServerName AS v
            UNION ALL SELECT 'Control:SourceSchema', DatabaseName
            UNION ALL SELECT 'Control:SourceDatabase', DatabaseName
            UNION ALL SELECT 'Control:SavedSQLObjectsFolderPath', SavedSQLObjectsPath
            UNION ALL SELECT 'Control:InstalledBuildLevel', (SELECT c.InstalledBuildLevel FROM tqqcontrol c WHERE c.IsDefault = 1 LIMIT 1)) AS s
    ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue), LastModifiedDate = NOW(), ModifiedBy = 'Installer';
END$$

DELIMITER ;
