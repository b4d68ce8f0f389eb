/*
 * Runs the installer's PostgreSQL lookups and setup statements through one PostgreSQLConnector,
 * and most calls also pass a connection string through to it. Reads return DataTables or a value
 * taken from their first cell, while writes build SQL text with quotes doubled and send it as a
 * script, a non-query or a procedure call. CreateUser drops and recreates the PELRIMEXLogin role,
 * and GrantUserToDatabase then grants rights to that role, so the role must exist before the
 * grants run. GetDatabaseNameAndSchemaName does not use the connector and opens its own Npgsql
 * connections.
 */
using ValraRia.Helpers;
using ValraRia.Model;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace ValraRia.DataAccess
{
    /// <summary>
    /// Wraps a PostgreSQL connector with the installer's fixed object names: the "EQQuery" and
    /// "PELRIMEXDemo" databases, the "PELRIMEXLogin" role and the public "tQQControl" and "tQQAppSettings"
    /// tables.
    /// </summary>
    public class PostgreSQLDataAccess
    {
        /// <summary>
        /// Set once by whichever constructor runs and shared by every connector-based member, so
        /// LastError reflects the most recent call made through it.
        /// </summary>
        PostgreSQLConnector connector;

        public PostgreSQLDataAccess(string connectionString)
        {
            connector = new PostgreSQLConnector(connectionString);
        }

        public PostgreSQLDataAccess(string connectionString, System.Windows.Forms.IWin32Window window, bool isMetroUI)
        {
            connector = new PostgreSQLConnector(connectionString, window, isMetroUI);
        }

        public bool CheckConnection(bool showMessage = true)
        {
            return connector.CheckConnection(showMessage);
        }

        public bool CloseConnection()
        {
            return connector.CloseConnectionString();
        }

        public string GetPostgreSQLVersion(string connString)
        {
            DataTable dt = new DataTable();
            var strQuery = "SELECT version();";
            dt = connector.ExecuteQuery(strQuery, connString);
            // version() yields one row whose single column holds the full server description text;
            // an empty table gives null.
            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return null;
        }

        public DataTable GetDatabaseList(string connString)
        {
            DataTable dt = new DataTable();
            // Only these three names are filtered out; unlike GetDatabaseNameAndSchemaName,
            // datistemplate is not checked here.
            var strQuery = @"SELECT datname FROM pg_database WHERE datname NOT IN ('postgres', 'template0', 'template1');";
            return connector.ExecuteQuery(strQuery, connString);
        }

        public bool IsExistEQQuery(string connString)
        {
            DataTable dt = new DataTable();
            // LIKE with no wildcard compares the whole name, and PostgreSQL compares it
            // case-sensitively, so a database named "eqquery" is not counted.
            var strExist = @"SELECT datname FROM pg_database WHERE datname LIKE 'EQQuery';";
            int result = connector.ExecuteQuery(strExist, connString).Rows.Count;
            return result > 0;
        }

        public bool IsExistPELRIMEXDemo(string connString)
        {
            DataTable dt = new DataTable();
            var strExist = @"SELECT datname FROM pg_database WHERE datname LIKE 'PELRIMEXDemo'";
            int result = connector.ExecuteQuery(strExist, connString).Rows.Count;
            return result > 0;
        }

        public string LastError => connector.LastError;

        public bool RunScriptFile(string content, string connString)
        {
            return connector.ExecuteScriptFile(content, connString);
        }

        public bool CreateUser(string password, string clientDbName, string connString)
        {
            // Doubling single quotes keeps the password inside its string literal, e.g. a'b is
            // sent as 'a''b'.
            var safePassword = password?.Replace("'", "''");
            // Doubling double quotes keeps the name inside its quoted identifier, e.g. my"db
            // becomes "my""db".
            var safeDbName = clientDbName?.Replace("\"", "\"\"");
            // The role is dropped first so that CREATE ROLE does not fail on an existing one, and
            // the grant comes last because it needs the new role.
            var strPasswordByteCode = $"DROP USER IF EXISTS \"PELRIMEXLogin\";" + $"CREATE ROLE \"PELRIMEXLogin\" WITH LOGIN PASSWORD '{safePassword}';" + $"GRANT ALL PRIVILEGES ON DATABASE \"{safeDbName}\" TO \"PELRIMEXLogin\";";
            return RunScriptFile(strPasswordByteCode, connString);
        }

        public bool GrantUserToDatabase(string dbName, string schema, string connString)
        {
            string grantUserStr = string.Empty;
            schema = schema?.Replace("\"", "\"\"");
            // The C# comparison is exact and case-sensitive. EQQuery gets ownership, schema create
            // rights, the postgres_fdw extension and use of it; any other database gets only
            // SELECT on the schema and on information_schema.
            if (dbName == "EQQuery")
            {
                 grantUserStr = $"ALTER DATABASE \"EQQuery\" OWNER TO \"PELRIMEXLogin\";" +
                $"GRANT USAGE, CREATE ON SCHEMA \"{schema}\" TO \"PELRIMEXLogin\";" +
                $"GRANT ALL ON ALL TABLES IN SCHEMA \"{schema}\" TO \"PELRIMEXLogin\";" +
                $"CREATE EXTENSION IF NOT EXISTS postgres_fdw;" +
                $"GRANT ALL ON DATABASE \"EQQuery\" TO \"PELRIMEXLogin\";" +
                $"GRANT USAGE ON FOREIGN DATA WRAPPER postgres_fdw TO \"PELRIMEXLogin\";";

                return RunScriptFile(grantUserStr, connString);
            }

            grantUserStr = $"GRANT SELECT ON ALL TABLES IN SCHEMA \"{schema}\" TO \"PELRIMEXLogin\";" +
                $"GRANT SELECT ON ALL TABLES IN SCHEMA information_schema TO \"PELRIMEXLogin\";";
            return RunScriptFile(grantUserStr, connString);
        }

        public bool UpdateVersion(string version, string connString)
        {
            var safeVersion = version?.Replace("'", "''");
            // Only rows with IsDefault true are changed, and success needs at least one updated
            // row, so a table without a default row returns false.
            return connector.ExecuteNonQuery($"UPDATE public.\"tQQControl\" SET \"InstalledBuildLevel\"='{safeVersion}' WHERE \"IsDefault\"=true", connString, null, true) > 0;
        }

        public bool SetUpClientData(string serverName, string databaseName, string savedObjectPath, string schemaName, string connString)
        {
            var procedure = new ProcedureModel();
            procedure.Name = "public.\"pQQSetUpClientData\"";
            procedure.Params.Add(new ParameterModel() { Label = "servername", Value = serverName });
            procedure.Params.Add(new ParameterModel() { Label = "schemaname", Value = schemaName });
            procedure.Params.Add(new ParameterModel() { Label = "databasename", Value = databaseName });
            procedure.Params.Add(new ParameterModel() { Label = "savedsqlobjectspath", Value = savedObjectPath });
            // Success is read as a connector result above zero.
            return connector.ExecuteProcedure(procedure, connString) > 0;
        }

        public bool SaveAppSetting(string key, string value, string connString)
        {
            // Unlike CreateUser, key and value are not null-checked, so a null argument throws
            // here before any SQL runs.
            var safeKey = key.Replace("'", "''");
            var safeValue = value.Replace("'", "''");

            // ON CONFLICT needs a unique index or constraint on SettingKey. An insert and an
            // update each report one row, so either outcome returns true.
            string script = $"INSERT INTO public.\"tQQAppSettings\" (\"SettingKey\", \"SettingValue\") " +
                $"VALUES ('{safeKey}', '{safeValue}') " +
                $"ON CONFLICT (\"SettingKey\") DO UPDATE SET \"SettingValue\" = EXCLUDED.\"SettingValue\";";

            return connector.ExecuteNonQuery(script, connString) > 0;
        }

        public DataTable GetInstalledVersion(string connString)
        {
            DataTable dt = new DataTable();
            // With no ORDER BY, LIMIT 1 returns whichever row the server yields first.
            var str = @"SELECT * FROM public.""tQQControl"" LIMIT 1";
            return connector.ExecuteQuery(str, connString);
        }

        public List<Item> GetDatabaseNameAndSchemaName(string host, string userName, string password, string port, string databaseName)
        {
            try
            {
                List<Item> result = new List<Item>();
                var connectionString = $"Host={host};Username={userName};Password={password};Port={port};Database={databaseName}";
                using (var connection = new NpgsqlConnection(connectionString))
                {
                    connection.Open();
                    var dbCmd = "SELECT datname FROM pg_database WHERE datname <> 'EQQuery' AND datistemplate = false;";
                    using (var dbCommand = new NpgsqlCommand(dbCmd, connection))
                    using (var dbReader = dbCommand.ExecuteReader())
                    {
                        while (dbReader.Read())
                        {
                            string dbName = dbReader.GetString(0);
                            using (var dbConnection = new NpgsqlConnection($"Host={host};Username={userName};Password={password};Port={port};Database={dbName}"))
                            {
                                dbConnection.Open();
                                // POSITION(...) = 0 means "pg_" appears nowhere in the name, so a
                                // schema such as app_pg_data is skipped as well as pg_catalog.
                                var schemaCmd = "SELECT schema_name FROM information_schema.schemata WHERE POSITION('pg_' IN schema_name) = 0 AND schema_name <> 'information_schema';";
                                using (var schemaCommand = new NpgsqlCommand(schemaCmd, dbConnection))
                                using (var schemaReader = schemaCommand.ExecuteReader())
                                {
                                    while (schemaReader.Read())
                                    {
                                        // Name holds the database and Value holds schema then
                                        // database, e.g. schema public in Sales gives Name "Sales"
                                        // and Value "public.Sales".
                                        string schemaName = schemaReader.GetString(0) + "." + dbName;
                                        result.Add(new Item() { Name = dbName, Value = schemaName });
                                    }
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // A failure on any single database discards the items already collected and
                // returns an empty list.
                return new List<Item>();
            }
        }

    }
}
