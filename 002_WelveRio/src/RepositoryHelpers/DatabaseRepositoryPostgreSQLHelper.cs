/*
 * Validates PostgreSQL access and grants a login rights on a database through Npgsql.
 * ExecuteCertificate splits a host:port value and connects to the EQQuery database as a probe. It
 * then checks that the target database exists in pg_database and that the schema exists inside it,
 * throwing on any failed check and otherwise returning true. GrantPermissionToPostgreSQLDatabase
 * refuses the EQQuery core database and unknown databases, then issues GRANT statements to
 * PELRIMEXLogin. Every existence check goes through ExecuteQuery, which opens its own connection
 * per call.
 */
using WelveRio.Models.IRepositoryHelpers;
using System;
using System.Configuration;
using Npgsql;

namespace WelveRio.RepositoryHelpers
{
    public class DatabaseRepositoryPostgreSQLHelper : IDatabaseRepositoryPostgreSQLHelper
    {
        /// <summary>
        /// Check Server Name
        /// </summary>
        /// <param name="connectionStringSettings">connectionStringSettings</param>
        /// <returns>boolean</returns>
        public bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings)
        {
            try
            {
                // Any exception during the probe, including one from a null argument or bad
                // credentials, becomes false.
                var connection = new NpgsqlConnection(connectionStringSettings.ToString());
                connection.Open();
                connection.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Execute query certificate
        /// </summary>
        /// <param name="server">Server Name</param>
        /// <param name="schema">Schema Name</param>
        /// <param name="database">Database Name</param>
        /// <param name="userid">Login userid</param>
        /// <param name="password">Login password</param>
        /// <param name="spCertificate">Stored Procedure Certificate Name</param>
        /// <param name="targetDatabase">Target Database Name</param>
        /// <param name="path">Certificate file folder path</param>
        /// <returns>boolean</returns>
        public bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate, string targetDatabase, string path)
        {
            try
            {
                string connectionStr = string.Empty;
                string providerName = string.Empty;
                // Split the server value into PostgreSQL host and port
                string[] serverParts = server.Split(':');
                // Only the first two colon-separated parts are read. db.local:5433 gives host
                // db.local and port 5433, while db.local alone leaves the port empty. A null
                // server throws at Split, and the outer catch rethrows it.
                string pgHost = serverParts.Length > 0 ? serverParts[0] : string.Empty;
                string pgPort = serverParts.Length > 1 ? serverParts[1] : string.Empty;
                // An empty or non-numeric port fails TryParse and falls back to 5432. The
                // connection always opens EQQuery, and the database argument only names the
                // settings object.
                connectionStr = new NpgsqlConnectionStringBuilder { Host = pgHost, Port = int.TryParse(pgPort, out var pgPortNumber) ? pgPortNumber : 5432, Username = userid, Password = password, Database = "EQQuery" }.ConnectionString;
                providerName = "Npgsql";

                var connectionStringSettings = new ConnectionStringSettings(database, connectionStr, providerName);

                // The checks run in order and each failure throws its own message, so a later
                // check never runs after the login was refused or the database was found absent.
                if (CheckConnectionStringSettings(connectionStringSettings))
                {
                    //Check database is exist
                    var existDatabase = CheckTargetDatabaseExist(connectionStringSettings, targetDatabase);
                    if (!existDatabase)
                    {
                        throw new Exception("Database does not exist. Please check it again.");
                    }

                    //Check schema is exist
                    var existSchema = CheckSchemaExist(connectionStringSettings, schema, targetDatabase);
                    if (!existSchema)
                    {
                        throw new Exception("Schema does not exist. Please check it again.");
                    }
                }
                else
                {
                    throw new Exception("Cannot connect to database. Please make sure username or password entered correctly or database exists.");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Grant permission to the PostgreSQL database
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="database"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool GrantPermissionToPostgreSQLDatabase(string server, string port, string database, string userid, string password)
        {
            try
            {
                string connectionStr = new NpgsqlConnectionStringBuilder { Host = server, Port = int.TryParse(port, out var portNumber) ? portNumber : 5432, Username = userid, Password = password, Database = "EQQuery" }.ConnectionString;
                ConnectionStringSettings connectionStringSettings = new ConnectionStringSettings(database, connectionStr, "Npgsql");

                using (var connection = new NpgsqlConnection(connectionStringSettings.ToString()))
                {
                    connection.Open();

                    // Initialize Command Object
                    using (var cmd = connection.CreateCommand())
                    {
                        // The comparison is ordinal and case-sensitive, so only the exact name
                        // EQQuery counts as the core database.
                        bool isEqQueryTarget = database.Equals("EQQuery");
                        string errorMessage = isEqQueryTarget ? "This database cannot being added because it is core database of the application." : "Database does not exist. Please check it again.";
                        string expectedDatabase = isEqQueryTarget ? "EQQuery" : null;

                        cmd.CommandText = "SELECT datname FROM pg_database WHERE datname = @name";
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Parameters.AddWithValue("@name", database);
                        var result = cmd.ExecuteScalar();

                        // One comparison covers both cases. For EQQuery the expected value is
                        // EQQuery, so finding it raises the core-database error. For any other
                        // name the expected value is null, so a missing row, where ExecuteScalar
                        // returns null, raises the not-exist error. A found name differs from
                        // null, and the grant proceeds. If EQQuery itself is absent, its null
                        // result differs from EQQuery, and the grant also proceeds.
                        if (string.Equals(result as string, expectedDatabase))
                        {
                            throw new Exception(errorMessage);
                        }

                        const string schema = "public";
                        cmd.Parameters.Clear();
                        // Identifiers cannot be parameters, so the database name is double-quoted
                        // with embedded quotes doubled: a"b becomes "a""b". The two schema grants
                        // apply to tables of the database this connection opened, EQQuery, while
                        // the first grant names the requested database.
                        cmd.CommandText = string.Format(@"GRANT ALL PRIVILEGES ON DATABASE ""{0}"" TO ""PELRIMEXLogin"";GRANT SELECT ON ALL TABLES IN SCHEMA ""{1}"" TO ""PELRIMEXLogin"";GRANT SELECT ON ALL TABLES IN SCHEMA information_schema TO ""PELRIMEXLogin"";", database.Replace("\"", "\"\""), schema);
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Check targetDatabase is exist
        /// </summary>
        /// <param name="connectionStringSettings">connectionStringSettings</param>
        /// <param name="targetDatabase">targetDatabase</param>
        /// <returns>boolean</returns>
        private bool CheckTargetDatabaseExist(ConnectionStringSettings connectionStringSettings, string targetDatabase)
        {
            try
            {
                // pg_database is a shared catalog that lists every database in the cluster, so
                // this query works from the EQQuery connection.
                var query = "SELECT datname FROM pg_database WHERE datname = @name";
                return ExecuteQuery(connectionStringSettings, query, targetDatabase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check schema is exist
        /// </summary>
        /// <param name="connectionStringSettings">connection string settings</param>
        /// <param name="schema">schema</param>
        /// <param name="targetDatabase">targetDatabase</param>
        /// <returns>boolean</returns>
        private bool CheckSchemaExist(ConnectionStringSettings connectionStringSettings, string schema, string targetDatabase)
        {
            try
            {
                var query = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name";
                // information_schema.schemata lists only the connected database's schemas, so a
                // copy of the settings with Database set to the target is used for this one query.
                // For target sales and schema public, the query runs on a connection to sales.
                var targetBuilder = new NpgsqlConnectionStringBuilder(connectionStringSettings.ConnectionString) { Database = targetDatabase };
                var targetSettings = new ConnectionStringSettings(connectionStringSettings.Name, targetBuilder.ConnectionString, connectionStringSettings.ProviderName);
                return ExecuteQuery(targetSettings, query, schema);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Execute query to database
        /// </summary>
        /// <param name="stringSettings">connection string setting</param>
        /// <param name="query">Query</param>
        /// <param name="name">Value of the @name parameter</param>
        /// <returns>boolean</returns>
        private bool ExecuteQuery(ConnectionStringSettings stringSettings, string query, string name)
        {
            // Returns true when the query yields at least one row. A null name is sent as DBNull,
            // which matches no row, so the result is false.
            using (var con = new NpgsqlConnection(stringSettings.ToString()))
            {
                using (var cmd = new NpgsqlCommand(query, con))
                {
                    cmd.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);
                    con.Open();
                    return cmd.ExecuteReader().HasRows;
                }
            }
        }
    }
}
