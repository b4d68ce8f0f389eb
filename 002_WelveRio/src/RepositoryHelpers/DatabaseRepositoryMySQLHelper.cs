using WelveRio.Models.IRepositoryHelpers;
using log4net;
using MySql.Data.MySqlClient;
using System;
using System.Configuration;

namespace WelveRio.RepositoryHelpers
{
    /// <summary>
    /// Checks the connection, database and schema for a MySQL target. No certificate step runs on
    /// this path.
    /// </summary>
    public class DatabaseRepositoryMySQLHelper : IDatabaseRepositoryMySQLHelper
    {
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
                // Split the server value into MySQL host and port
                string[] serverParts = server.Split(':');
                string mySqlHost = serverParts.Length > 0 ? serverParts[0] : string.Empty;
                string mySqlPort = serverParts.Length > 1 ? serverParts[1] : string.Empty;
                // The connection always opens the EQQuery database. The database argument only
                // labels the settings.
                connectionStr = new MySqlConnectionStringBuilder { Server = mySqlHost, Port = uint.TryParse(mySqlPort, out var mySqlPortNumber) ? mySqlPortNumber : 3306u, UserID = userid, Password = password, PersistSecurityInfo = true, Database = "EQQuery" }.ConnectionString;
                providerName = "MySql.Data.MySqlClient";

                var connectionStringSettings = new ConnectionStringSettings(database, connectionStr, providerName);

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
        /// Check Server Name
        /// </summary>
        /// <param name="connectionStringSettings">connectionStringSettings</param>
        /// <returns>boolean</returns>
        public bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings)
        {
            try
            {
                // Any error returns false, so credential and network failures look the same.
                var connection = new MySqlConnection(connectionStringSettings.ToString());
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
        /// Grant permission to the MySQL database
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="database"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool GrantPermissionToMySQLDatabase(string server, string port, string database, string userid, string password)
        {
            try
            {
                // server and port arrive already separated here, unlike in ExecuteCertificate.
                string connectionStr = new MySqlConnectionStringBuilder { Server = server, Port = uint.TryParse(port, out var portNumber) ? portNumber : 3306u, UserID = userid, Password = password, PersistSecurityInfo = true, Database = "EQQuery" }.ConnectionString;
                ConnectionStringSettings connectionStringSettings = new ConnectionStringSettings(database, connectionStr, "MySql.Data.MySqlClient");

                using (var connection = new MySqlConnection(connectionStringSettings.ToString()))
                {
                    connection.Open();

                    // Initialize Command Object
                    using (MySqlCommand cmd = connection.CreateCommand())
                    {
                        bool isEqQueryTarget = database.Equals("eqquery", StringComparison.OrdinalIgnoreCase);
                        string lookupDatabaseName = isEqQueryTarget ? "eqquery" : database;
                        string errorMessage = isEqQueryTarget ? "This database cannot being added because it is core database of the application." : "Database does not exist. Please check it again.";
                        string expectedDatabase = isEqQueryTarget ? "eqquery" : null;

                        cmd.CommandText = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name";
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Parameters.AddWithValue("@name", lookupDatabaseName);
                        var result = cmd.ExecuteScalar();

                        // For the core database, any letter case raises the core-database
                        // error. For any other name, no row (a null result) raises "does not
                        // exist".
                        if (isEqQueryTarget || string.Equals(result as string, expectedDatabase))
                        {
                            throw new Exception(errorMessage);
                        }

                        cmd.Parameters.Clear();
                        // Names cannot be parameters, so backticks are doubled. For example, a`b
                        // becomes `a``b`. The grant applies to PELRIMEXLogin from any host.
                        cmd.CommandText = string.Format("GRANT select,insert,update,delete ON `{0}`.* TO 'PELRIMEXLogin'@'%';", database.Replace("`", "``"));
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
        /// Check target database is exist
        /// </summary>
        /// <param name="connectionStringSettings">Connection String Settings</param>
        /// <param name="targetDatabase">Target Database</param>
        /// <returns>boolean</returns>
        private bool CheckTargetDatabaseExist(ConnectionStringSettings connectionStringSettings, string targetDatabase)
        {
            try
            {
                var query = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name";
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
                return ExecuteQuery(connectionStringSettings, query, targetDatabase);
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
            using (var con = new MySqlConnection(stringSettings.ToString()))
            {
                using (var cmd = new MySqlCommand(query, con))
                {
                    // A null name becomes DBNull and matches no row, so the result is false.
                    cmd.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);
                    con.Open();
                    // Only the presence of a row matters. The reader closes with the connection.
                    return cmd.ExecuteReader().HasRows;
                }
            }
        }
    }
}
