-- EQQuery on PostgreSQL: the routines the installer and the back end call by name.
-- Runs as PELRIMEXLogin, connected to EQQuery. The installer runs this file in pieces, one per
-- procedure (the function before the first procedure is the first piece), and calls
-- fQQ_SetupFDWConnection right after it, so the function lives here, not in a file of its own.

-- Links a client database into EQQuery through postgres_fdw: a foreign server named
-- <database>_server, a user mapping for p_username (and for the caller) that logs in to the client
-- server as its administrator postgres with p_password, and the client schema p_schema imported as
-- foreign tables into the local schema "<database>_FDW" (the name the saved views and queries read
-- from). Running it again updates the server and password and imports only tables not yet there.
CREATE OR REPLACE FUNCTION public."fQQ_SetupFDWConnection"(
    p_username text, p_password text, p_target_db text, p_host text, p_port text, p_schema text)
RETURNS boolean
LANGUAGE plpgsql
AS $$
DECLARE
    v_server text := p_target_db || '_server';
    v_local  text := p_target_db || '_FDW';
    v_port   text := COALESCE(NULLIF(p_port, ''), '5432');
    v_role   text;
    v_except text;
BEGIN
    IF EXISTS (SELECT 1 FROM pg_foreign_server WHERE srvname = v_server) THEN
        EXECUTE format('ALTER SERVER %I OPTIONS (SET host %L, SET port %L, SET dbname %L)',
                       v_server, p_host, v_port, p_target_db);
    ELSE
        EXECUTE format('CREATE SERVER %I FOREIGN DATA WRAPPER postgres_fdw OPTIONS (host %L, port %L, dbname %L)',
                       v_server, p_host, v_port, p_target_db);
    END IF;

    FOR v_role IN SELECT DISTINCT r FROM unnest(ARRAY[p_username, current_user::text]) AS r LOOP
        IF EXISTS (SELECT 1 FROM pg_user_mappings WHERE srvname = v_server AND usename = v_role) THEN
            EXECUTE format('ALTER USER MAPPING FOR %I SERVER %I OPTIONS (SET user %L, SET password %L)',
                           v_role, v_server, 'postgres', p_password);
        ELSE
            EXECUTE format('CREATE USER MAPPING FOR %I SERVER %I OPTIONS (user %L, password %L)',
                           v_role, v_server, 'postgres', p_password);
        END IF;
    END LOOP;

    EXECUTE format('CREATE SCHEMA IF NOT EXISTS %I', v_local);

    SELECT string_agg(quote_ident(foreign_table_name), ', ')
      INTO v_except
      FROM information_schema.foreign_tables
     WHERE foreign_table_schema = v_local;

    IF v_except IS NULL THEN
        EXECUTE format('IMPORT FOREIGN SCHEMA %I FROM SERVER %I INTO %I', p_schema, v_server, v_local);
    ELSE
        EXECUTE format('IMPORT FOREIGN SCHEMA %I EXCEPT (%s) FROM SERVER %I INTO %I',
                       p_schema, v_except, v_server, v_local);
    END IF;

    RETURN true;
END;
$$;

-- Records the tables and columns of a registered client database (tQQTable, tQQTableColumn) from
-- its foreign tables in "<database>_FDW". Adds only what is not recorded yet, so views built on
-- the recorded ids keep them.
CREATE OR REPLACE PROCEDURE public."pQQFillOutTableInformation"(p_serverinstance text, p_databasename text)
LANGUAGE plpgsql
AS $$
DECLARE
    v_database_id integer;
    v_schema text := p_databasename || '_FDW';
BEGIN
    SELECT "DatabaseId" INTO v_database_id
      FROM public."tQQDatabase"
     WHERE "Database" = p_databasename
     ORDER BY ("ServerInstance" = p_serverinstance) DESC, "DatabaseId"
     LIMIT 1;

    IF v_database_id IS NULL THEN
        RAISE EXCEPTION 'Database % on % is not registered.', p_databasename, p_serverinstance;
    END IF;

    INSERT INTO public."tQQTable" ("DatabaseId", "TableName", "TableDescription", "IsActive")
    SELECT v_database_id, t.table_name, NULL, true
      FROM information_schema.tables t
     WHERE t.table_schema = v_schema
       AND NOT EXISTS (SELECT 1 FROM public."tQQTable" x
                        WHERE x."DatabaseId" = v_database_id AND x."TableName" = t.table_name)
     ORDER BY t.table_name;

    INSERT INTO public."tQQTableColumn" ("TableId", "ColumnName", "ISDataType", "ISMaxChar", "ISPrecision", "ISScale")
    SELECT tt."TableId", c.column_name, c.data_type, c.character_maximum_length, c.numeric_precision, c.numeric_scale
      FROM information_schema.columns c
      JOIN public."tQQTable" tt ON tt."DatabaseId" = v_database_id AND tt."TableName" = c.table_name
     WHERE c.table_schema = v_schema
       AND NOT EXISTS (SELECT 1 FROM public."tQQTableColumn" x
                        WHERE x."TableId" = tt."TableId" AND x."ColumnName" = c.column_name)
     ORDER BY tt."TableId", c.ordinal_position;
END;
$$;

-- Removes a client database from EQQuery: its saved views and queries (with their generated
-- objects), recorded tables and columns, query types, user links, login history and export jobs,
-- and finally its tQQDatabase row.
CREATE OR REPLACE PROCEDURE public."pQQRemoveViewAndQuery"(p_databaseid integer)
LANGUAGE plpgsql
AS $$
DECLARE
    v_name text;
    v_drop text;
BEGIN
    SELECT "Database" INTO v_name FROM public."tQQDatabase" WHERE "DatabaseId" = p_databaseid;

    CREATE TEMP TABLE IF NOT EXISTS tmp_qq_views (id integer) ON COMMIT DROP;
    CREATE TEMP TABLE IF NOT EXISTS tmp_qq_execs (id integer) ON COMMIT DROP;
    DELETE FROM tmp_qq_views;
    DELETE FROM tmp_qq_execs;

    INSERT INTO tmp_qq_views
    SELECT v."SQLViewId" FROM public."tQQSQLView" v
     WHERE v."SQLCatalog" = v_name
        OR EXISTS (SELECT 1 FROM public."tQQSQLViewTable" vt
                     JOIN public."tQQTable" t ON t."TableId" = vt."TableId"
                    WHERE vt."SQLViewId" = v."SQLViewId" AND t."DatabaseId" = p_databaseid);
    INSERT INTO tmp_qq_execs
    SELECT e."SQLExecId" FROM public."tQQSQLExec" e WHERE e."SQLCatalog" = v_name;

    -- The generated functions and views go first; one that is already gone does not stop the rest.
    FOR v_drop IN
        SELECT "DropStatement" FROM public."tQQSQLExec" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs)
        UNION ALL
        SELECT "DropStatement" FROM public."tQQSQLView" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views)
    LOOP
        IF COALESCE(v_drop, '') <> '' THEN
            BEGIN
                EXECUTE v_drop;
            EXCEPTION WHEN OTHERS THEN
                NULL;
            END;
        END IF;
    END LOOP;

    DELETE FROM public."tQQSQLFunctionRelation"
     WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views) OR "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLViewColumn" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views);
    DELETE FROM public."tQQSQLViewCondition" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views);
    DELETE FROM public."tQQSQLViewJoinColumn" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views);
    DELETE FROM public."tQQSQLViewTable" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views);
    DELETE FROM public."tQQSQLView" WHERE "SQLViewId" IN (SELECT id FROM tmp_qq_views);

    DELETE FROM public."tQQSQLExecParam" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLCreatorColumn" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLCreatorParam" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLCreatorSortBy" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLCreatorStaticWhere" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);
    DELETE FROM public."tQQSQLExec" WHERE "SQLExecId" IN (SELECT id FROM tmp_qq_execs);

    DELETE FROM public."tQQTableColumn"
     WHERE "TableId" IN (SELECT "TableId" FROM public."tQQTable" WHERE "DatabaseId" = p_databaseid);
    DELETE FROM public."tQQTable" WHERE "DatabaseId" = p_databaseid;
    DELETE FROM public."tQQTypeQueryByDatabase" WHERE "DatabaseId" = p_databaseid;
    DELETE FROM public."tQQUserDatabase" WHERE "DatabaseId" = p_databaseid;
    DELETE FROM public."tQQLoginHistory" WHERE "DatabaseId" = p_databaseid;
    DELETE FROM public."tQQBackgroundJob" WHERE "DatabaseId" = p_databaseid;
    UPDATE public."tQQAspNetUser" SET "DatabaseId" = NULL WHERE "DatabaseId" = p_databaseid;
    DELETE FROM public."tQQDatabase" WHERE "DatabaseId" = p_databaseid;
END;
$$;

-- The installer's client-data step: registers PELRIMEXDemo and the chosen client database (server
-- "host:port"), gives them the query types, opens them to the administrators, records their
-- tables, and points the control row and the Control:* app settings at the client database and
-- the saved-objects folder. Safe to run again (upgrade).
CREATE OR REPLACE PROCEDURE public."pQQSetUpClientData"(
    servername text, schemaname text, databasename text, savedsqlobjectspath text)
LANGUAGE plpgsql
AS $$
DECLARE
    v_name text;
    v_database_id integer;
    v_client_id integer;
BEGIN
    FOR v_name IN SELECT DISTINCT n FROM unnest(ARRAY['PELRIMEXDemo', databasename]) AS n WHERE n IS NOT NULL AND n <> '' LOOP
        SELECT "DatabaseId" INTO v_database_id
          FROM public."tQQDatabase" WHERE "ServerInstance" = servername AND "Database" = v_name;

        IF v_database_id IS NULL THEN
            INSERT INTO public."tQQDatabase" ("ServerInstance", "Database", "Schema", "IsActive")
            VALUES (servername, v_name, CASE WHEN v_name = databasename THEN COALESCE(NULLIF(schemaname, ''), 'public') ELSE 'public' END, true)
            RETURNING "DatabaseId" INTO v_database_id;
        END IF;

        INSERT INTO public."tQQTypeQueryByDatabase" ("DatabaseId", "QuickQueryTypeKey")
        SELECT v_database_id, q."QuickQueryTypeKey" FROM public."tQQTypeQuery" q
         WHERE q."IsActive"
           AND NOT EXISTS (SELECT 1 FROM public."tQQTypeQueryByDatabase" x
                            WHERE x."DatabaseId" = v_database_id AND x."QuickQueryTypeKey" = q."QuickQueryTypeKey");

        INSERT INTO public."tQQUserDatabase" ("DatabaseId", "UserId")
        SELECT DISTINCT v_database_id, ur."UserId" FROM public."tQQAspNetUserRole" ur
         WHERE ur."RoleId" IN ('5', '6')
           AND NOT EXISTS (SELECT 1 FROM public."tQQUserDatabase" x
                            WHERE x."DatabaseId" = v_database_id AND x."UserId" = ur."UserId");

        CALL public."pQQFillOutTableInformation"(servername, v_name);

        IF v_name = databasename THEN
            v_client_id := v_database_id;
        END IF;
    END LOOP;

    UPDATE public."tQQAspNetUser" SET "DatabaseId" = v_client_id
     WHERE "DatabaseId" IS NULL AND "Id" IN (SELECT "UserId" FROM public."tQQUserDatabase" WHERE "DatabaseId" = v_client_id);

    UPDATE public."tQQControl"
       SET "SourceServerName" = servername,
           "SourceSchema" = COALESCE(NULLIF(schemaname, ''), 'public'),
           "SourceDatabase" = databasename,
           "SavedSQLObjectsFolderPath" = savedsqlobjectspath,
           "DateLastChanged" = now(),
           "ChangedBy" = 'Installer'
     WHERE "IsDefault";

    INSERT INTO public."tQQAppSettings" ("SettingKey", "SettingValue", "Category", "DataType", "ModifiedBy")
    SELECT s.k, s.v, 'Control', 'string', 'Installer'
      FROM (VALUES ('Control:SourceServerName', servername),
                   ('Control:SourceSchema', COALESCE(NULLIF(schemaname, ''), 'public')),
                   ('Control:SourceDatabase', databasename),
                   ('Control:SavedSQLObjectsFolderPath', savedsqlobjectspath),
                   ('Control:InstalledBuildLevel', (SELECT "InstalledBuildLevel" FROM public."tQQControl" WHERE "IsDefault" LIMIT 1))) AS s(k, v)
    ON CONFLICT ("SettingKey") DO UPDATE
       SET "SettingValue" = EXCLUDED."SettingValue", "LastModifiedDate" = now(), "ModifiedBy" = 'Installer';
END;
$$;
