/*
 * Wraps a MySQLConnector in methods that each send one fixed or formatted MySQL statement and turn
 * the result into a string, bool or DataTable. A constructor creates the connector once and every
 * method goes through it, so connection state lives there; CheckConnection and CloseConnection
 * just pass through. Values put into SQL text are escaped by hand: single quotes are doubled,
 * backslashes are doubled in CreateUser and SaveAppSetting, and backticks are doubled inside
 * identifiers. UpdateProcedureDefiner chains several steps: list routines, drop and recreate each
 * under the PELRIMEXLogin@'%' definer, drop that login on every other host, then flush privileges.
 */
using System;
using System.Data;
using System.Windows.Forms;
using ValraRia.Helpers;

namespace ValraRia.DataAccess
{
    public class MySQLDataAccess
    {
        /// <summary>
        /// Set only in the constructors and used by every method, so all calls on one instance
        /// share its connection.
        /// </summary>
        private MySQLConnector connector;
        public MySQLDataAccess(string connectionString)
        {
            connector = new MySQLConnector(connectionString);
        }

        public MySQLDataAccess(string connectionString, IWin32Window window, bool isMetroUI)
        {
            connector = new MySQLConnector(connectionString, window, isMetroUI);
        }

        public bool CheckConnection(bool showMessage = true)
        {
            return connector.CheckConnection(showMessage);
        }

        public bool CloseConnection()
        {
            return connector.CloseConnectionString();
        }

        /// <summary>
        /// Returns the first cell of the first row, or null when the query returns no rows.
        /// </summary>
        public string GetMySQLVersion()
        {
            DataTable dt = new DataTable();
            string query = "select @@version";
            dt = connector.ExecuteQuery(query, null, true);
            if(dt.Rows.Count > 0)
            {
                return dt.Rows[0][0].ToString();
            }
            return null;
        }

        public DataTable GetDatabaseList()
        {
            DataTable dt = new DataTable();
            string query = "SELECT schema_name FROM information_schema.schemata  where schema_name not in ('mysql','information_schema','performance_schema','sys')";
            // The local DataTable is never filled. The method returns the connector's table of
            // user schema names directly.
            return connector.ExecuteQuery(query, null, true);
        }

        public bool IsExistEQQuery()
        {
            DataTable dt = new DataTable();
            string query = "SELECT schema_name FROM information_schema.schemata  where schema_name like 'EQQuery'";
            // True when at least one schema row matches.
            return connector.ExecuteQuery(query, null, true).Rows.Count > 0;
        }

        public bool IsExistPELRIMEXDemo()
        {
            DataTable dt = new DataTable();
            string query = "SELECT schema_name FROM information_schema.schemata  where schema_name like 'PELRIMEXDemo'";
            return connector.ExecuteQuery(query, null, true).Rows.Count > 0;
        }

        public bool RunScriptFile(string content)
        {
            // The whole text goes to the connector as one script, so it may hold several
            // statements.
            return connector.ExecuteScriptFile(content);
        }

        public bool CreateUser(string password, string clientDbName)
        {
            // Backslashes are doubled because MySQL treats a backslash in a string literal as an
            // escape, and quotes are doubled to stay inside the literal. For example, a\'b becomes
            // a\\''b. A null password stays null, and string.Format writes it as empty text.
            string safePassword = password?.Replace("\\", "\\\\").Replace("'", "''");
            // Backticks inside the name are doubled before wrapping. For example, my`db becomes
            // `my``db`.
            string safeDbName = "`" + clientDbName?.Replace("`", "``") + "`";
            // The grants are full rights on EQQuery and row-level rights only on PELRIMEXDemo and the
            // client database.
            string query = string.Format("DROP USER IF EXISTS 'PELRIMEXLogin'@'%';" +
                "CREATE USER IF NOT EXISTS 'PELRIMEXLogin'@'%' IDENTIFIED BY '{0}';" +
                "GRANT ALL PRIVILEGES ON EQQuery.* TO 'PELRIMEXLogin'@'%';" +
                "GRANT select,insert,update,delete ON PELRIMEXDemo.* TO 'PELRIMEXLogin'@'%';" +
                "GRANT select,insert,update,delete ON {1}.* TO 'PELRIMEXLogin'@'%';" +
                "FLUSH PRIVILEGES;", safePassword, safeDbName);
            // Runs as a script rather than through ExecuteNonQuery because the text holds six
            // statements.
            return RunScriptFile(query);
        }

        public bool UpdateVersion(string version)
        {
            string safeVersion = version?.Replace("'", "''");
            string query = string.Format("UPDATE EQQuery.tqqcontrol SET InstalledBuildLevel='{0}' WHERE IsDefault=true", safeVersion);
            // Returns true only when at least one row with IsDefault set was changed.
            return connector.ExecuteNonQuery(query, null, true) > 0;
        }

        public bool SetUpClientData(string serverName, string databaseName, string savedObjectPath)
        {
            ProcedureModel model = new ProcedureModel();
            // The labels below carry no @ prefix and are added in the order ServerName,
            // SavedSQLObjectsPath, DatabaseName. The call succeeds when the connector returns a
            // count above zero.
            model.Name = "`eqquery`.`pQQSetUpClientData`";
            model.Params.Add(new ParameterModel()
            {
                Label = "ServerName",
                Value = serverName,
            });
            model.Params.Add(new ParameterModel()
            {
                Label = "SavedSQLObjectsPath",
                Value = savedObjectPath,
            });
            model.Params.Add(new ParameterModel()
            {
                Label = "DatabaseName",
                Value = databaseName,
            });
            return connector.ExecuteProcedure(model, true)>0;
        }

        public bool SaveAppSetting(string key, string value)
        {
            // Unlike CreateUser, there is no null check here, so a null key or value throws before
            // any query runs.
            string safeKey = key.Replace("\\", "\\\\").Replace("'", "''");
            string safeValue = value.Replace("\\", "\\\\").Replace("'", "''");
            // With ON DUPLICATE KEY UPDATE, MySQL reports 1 affected row for an insert, 2 for a
            // changed update and 0 when the stored value is already the same. Re-saving an
            // identical value therefore returns false.
            string query = "INSERT INTO EQQuery.tqqappsettings (SettingKey, SettingValue) VALUES ('" + safeKey + "', '" + safeValue + "') " +
                            "ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue);";

            return connector.ExecuteNonQuery(query,null,true)>0;
        }

        public DataTable GetInstalledVersion()
        {
            DataTable dt = new DataTable();
            string query = "SELECT * FROM EQQuery.tQQControl LIMIT 1";
            return connector.ExecuteQuery(query, null, true);
        }

        /// <summary>
        /// Recreates each routine whose definer is a host-qualified PELRIMEXLogin so that it is defined
        /// by PELRIMEXLogin@'%'; after that, PELRIMEXLogin accounts on other hosts are dropped.
        /// </summary>
        public void UpdateProcedureDefiner()
        {
            // The DEFINER column holds user@host without quotes, so the pattern matches PELRIMEXLogin
            // on any host.
            string getListProcedure = "SELECT routine_name, definer FROM INFORMATION_SCHEMA.ROUTINES WHERE DEFINER like 'PELRIMEXLogin@%'";
            // The LIKE pattern also matches routines already defined by PELRIMEXLogin@%, so those
            // are dropped and recreated too.
            DataTable dt = connector.ExecuteQuery(getListProcedure, null, true);
            if(dt != null)
            {
                foreach(DataRow row in dt.Rows)
                {
                    //routine name
                    var routineName = row["routine_name"].ToString();
                    //definer
                    var definer = row["definer"].ToString();

                    // Convert the definer to a backtick-wrapped string
                    string routineDefiner = string.Empty;
                    // "PELRIMEXLogin@localhost" becomes `PELRIMEXLogin`@`localhost`, the form in which SHOW
                    // CREATE PROCEDURE writes the definer.
                    var definerArr = definer.Split('@');
                    // For example, "PELRIMEXLogin@localhost" splits into two parts and becomes
                    // `PELRIMEXLogin`@`localhost`, the form SHOW CREATE PROCEDURE prints.
                    if(definerArr.Length == 2)
                    {
                        routineDefiner = $"`{definerArr[0]}`@`{definerArr[1]}`";
                    }

                    // Doubling backticks keeps the routine name inside its quoted identifier.
                    string safeRoutineName = routineName.Replace("`", "``");

                    //drop the current procedure
                    string dropProcedure = $"DROP PROCEDURE `eqquery`.`{safeRoutineName}`;";

                    //get create procedure statement
                    string getProcedureStatement = $"SHOW CREATE PROCEDURE `eqquery`.`{safeRoutineName}`;";
                    // The result has a "Create Procedure" column with the full statement and a
                    // "sql_mode" column with the mode it was saved under.
                    DataTable result = connector.ExecuteQuery(getProcedureStatement, null, true);
                    if(result != null)
                    {
                        foreach(DataRow createRow in result.Rows)
                        {
                            string createProcedureStatement = createRow["Create Procedure"].ToString();
                            string originalStatement = createProcedureStatement;
                            //replace double quote with backtick when the routine was saved with ANSI_QUOTES
                            if(createRow["sql_mode"].ToString().Contains("ANSI_QUOTES"))
                            {
                                // Under ANSI_QUOTES, SHOW CREATE prints identifiers in double
                                // quotes. Switching them to backticks lets the text parse on a
                                // session without that mode.
                                createProcedureStatement = createProcedureStatement.Replace("\"", "`");
                            }
                            //replace definer with new login name
                            createProcedureStatement = createProcedureStatement.Replace(routineDefiner, "`PELRIMEXLogin`@`%`");
                            // The DELIMITER $$ wrapper stops semicolons inside the procedure body
                            // from ending the CREATE statement early.
                            createProcedureStatement = "USE eqquery;\r\n DELIMITER $$\r\n" + createProcedureStatement + "$$\r\nDELIMITER ;";
                            //execute drop statement
                            connector.ExecuteNonQuery(dropProcedure, null, true);
                            //create procedure again
                            if(!connector.ExecuteScriptFile(createProcedureStatement))
                            {
                                // If the rewritten statement fails, the unchanged statement is
                                // run, so the routine dropped just before is created again.
                                connector.ExecuteScriptFile("USE eqquery;\r\n DELIMITER $$\r\n" + originalStatement + "$$\r\nDELIMITER ;");
                            }
                        }
                    }
                }
            }

            //ensure sql user without host 
            string allUsers = "select * from mysql.user where User ='PELRIMEXLogin' and Host<>'%'";
            // This runs after the routines are moved to the % host, so the accounts dropped below
            // no longer define any of them.
            DataTable data = connector.ExecuteQuery(allUsers, null, true);
            foreach(DataRow user in data.Rows)
            {
                // User and host are each backtick-quoted, with embedded backticks doubled.
                string dropUser = "DROP USER IF EXISTS `" + user["User"]?.ToString()?.Replace("`", "``") + "`@`" + user["Host"]?.ToString()?.Replace("`", "``") + "`";
                connector.ExecuteNonQuery(dropUser, null, true);
            }

            //flush privileges
            string flushPrivileges = "FLUSH PRIVILEGES;";
            // Reloads the grant tables so the dropped accounts take effect immediately.
            connector.ExecuteNonQuery(flushPrivileges, null, true);
        }
    }
}
