/*
 * Prepares and maintains the PostgreSQL databases behind an installer screen. It lists the
 * server's databases, drops and recreates the PELRIMEXDemo and EQQuery databases while removing
 * the PELRIMEXLogin role, and runs create, upgrade and uninstall script folders through PostgreSQL
 * data access objects. It also rewrites the Web.config connection string and validates the
 * settings typed into the model. The class holds two dependencies: `_common` supplies script
 * folder paths, subfolder listings and version comparison, and `_notifier` receives log lines and
 * error dialogs. Scripts for EQQuery versions connect as PELRIMEXLogin, so that role must exist
 * before they run, after `CreateNewDatabase` has dropped it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Windows.Forms;
using ValraRia.DataAccess;
using ValraRia.Model;
using ValraRia.Properties;
using Npgsql;

namespace ValraRia.Helpers
{ 
    /// <summary>
    /// The class keeps no state between calls apart from the two injected helpers. Each method
    /// builds its own connection strings from the model, the installed profile or the caller's
    /// arguments.
    /// </summary>
    public class ValraRiaPostgreSQL
    {
        #region Private Fields
        /// <summary>
        /// Supplies the script folder paths, subfolder listings and version comparison used by the
        /// create and upgrade methods.
        /// </summary>
        private readonly Common _common;
        /// <summary>
        /// Receives log entries and error dialogs. The script and database methods report through
        /// it, while their callers only see a bool result or an exception.
        /// </summary>
        private readonly IUserNotifier _notifier;

        /// <summary>
        /// Both dependencies are stored exactly as given, and every later call reaches them through
        /// these fields.
        /// </summary>
        public ValraRiaPostgreSQL(Common common, IUserNotifier notifier)
        {
            _common = common;
            _notifier = notifier;
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Execute get all postgreSQL database names
        /// </summary>
        /// <param name="postgreSQLDa">PostgreSQL data access</param>
        /// <param name="postgreModel">PostgreSQL's content.</param>
        /// <returns>The database and schema names.</returns>
        public List<Item> GetAllPostgreSQLDatabaseName(PostgreSQLDataAccess postgreSQLDa, ValraRiaPostgreModel postgreModel)
        {
            Helper.GetPostgreSQLConnectionString(postgreModel.txtPostgreServer, postgreModel.txtPostgrePort, "postgres", postgreModel.txtPostgreUser, postgreModel.txtPostgrePassword);
            // The lookup connects to the "postgres" maintenance database, which exists on a
            // standard server, so names can be listed before any application database exists.
            List<Item> dbNames = postgreSQLDa.GetDatabaseNameAndSchemaName(postgreModel.txtPostgreServer, postgreModel.txtPostgreUser, postgreModel.txtPostgrePassword, postgreModel.txtPostgrePort, "postgres");
            // A null or empty result is returned unchanged. Otherwise the items are sorted by Name
            // with the default string comparer, so "Alpha" comes before "beta" whatever the case.
            if (dbNames != null && dbNames.Count > 0)
            {
                dbNames = dbNames.OrderBy(x => x.Name).ToList();
            }

            return dbNames;
        }

        /// <summary>
        /// Drops and recreates PELRIMEXDemo and EQQuery, and fully removes the PELRIMEXLogin role if it
        /// exists. All data in both databases is lost. The role is not recreated here, so it has to
        /// be created later by the create scripts.
        /// </summary>
        public void CreateNewDatabase(string host, string port, string user, string password)
        {
            // The connection targets the "postgres" maintenance database because PostgreSQL
            // refuses to drop a database that the current session is connected to.
            var baseCs = $"Host={host};" + $"Port={port};" + $"Database={"postgres"};" + $"Username={user};" + $"Password={password};";

            // With pooling off, closing the connection really closes the server session, so no
            // idle pooled session stays attached to a database. Include Error Detail makes server
            // errors carry their detail text.
            var connectionString = baseCs + "Include Error Detail=true;" + "Pooling=false;";

            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                // Ends every other session on both target databases and leaves this session alone
                // through the pid check. DROP DATABASE fails while any other session is connected,
                // so this has to run before the drops.
                using (var cmd = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'PELRIMEXDemo' AND pid <> pg_backend_pid();SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'EQQuery' AND pid <> pg_backend_pid();", conn))
                {
                    cmd.ExecuteNonQuery();
                }

                // The key is the database name used in the existence check below, and the value is
                // the statement run when that database exists.
                Dictionary<string, string> dropStatements = new Dictionary<string, string>
                {
                    { "PELRIMEXDemo", $"DROP DATABASE IF EXISTS \"PELRIMEXDemo\";" },
                    { "EQQuery", $"DROP DATABASE IF EXISTS \"EQQuery\";" }
                };

                foreach (var dropStatement in dropStatements)
                {
                    // ExecuteScalar returns null when the query yields no row, so a missing
                    // database skips its DROP statement.
                    using (var checkCmd = new NpgsqlCommand($"SELECT 1 FROM pg_database WHERE datname = '{dropStatement.Key}'", conn))
                    {
                        var exists = checkCmd.ExecuteScalar() != null;

                        if (exists)
                        {
                            using (var cmd = new NpgsqlCommand(dropStatement.Value, conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                // The result is read once here and decides whether the whole role cleanup block
                // runs.
                bool roleExists = false;
                // The role removal below runs only when PELRIMEXLogin exists. A fresh server skips
                // straight to CREATE DATABASE.
                using (var cmd = new NpgsqlCommand($"SELECT 1 FROM pg_roles WHERE rolname = '{"PELRIMEXLogin"}';", conn))
                {
                    roleExists = cmd.ExecuteScalar() != null;
                    if (roleExists)
                    {
                        var ownedDbNames = new List<string>();
                        // DROP USER fails while the role owns a database. Ownership of each such
                        // database is therefore moved to postgres first, and the names are read
                        // fully before the ALTER statements run because the reader holds the
                        // connection.
                        using (var cmd2 = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datdba = (SELECT oid FROM pg_roles WHERE rolname = 'PELRIMEXLogin');", conn))
                        using (var reader = cmd2.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ownedDbNames.Add(reader.GetString(0));
                            }
                        }

                        foreach (var dbName in ownedDbNames)
                        {
                            _notifier.UpdateLogs(new Log($"Resetting owner of database '{dbName}' from PELRIMEXLogin to postgres.", null));
                            // EscapeIdentifier doubles any double quote in the name, so a database
                            // named a"b is written as "a""b" inside the quoted identifier.
                            using (var cmdAlter = new NpgsqlCommand($"ALTER DATABASE \"{EscapeIdentifier(dbName)}\" OWNER TO postgres;", conn))
                            {
                                cmdAlter.ExecuteNonQuery();
                            }
                        }

                        // Finds the roles that PELRIMEXLogin belongs to (am.member is the login),
                        // so each membership can be revoked before the role is dropped.
                        var memberOf = new List<string>();
                        using (var cmdMemberOf = new NpgsqlCommand(
                            "SELECT r.rolname " +
                            "FROM pg_auth_members am " +
                            "JOIN pg_roles r ON r.oid = am.roleid " +
                            $"WHERE am.member = (SELECT oid FROM pg_roles WHERE rolname = 'PELRIMEXLogin');", conn))
                        using (var reader = cmdMemberOf.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                memberOf.Add(reader.GetString(0));
                            }
                        }

                        foreach (var parentRole in memberOf)
                        {
                            // Each REVOKE has its own empty catch, so one failing revoke does not
                            // stop the others or end the method.
                            try
                            {
                                using (var revokeCmd = new NpgsqlCommand(
                                    $"REVOKE \"{EscapeIdentifier(parentRole)}\" FROM \"{"PELRIMEXLogin"}\";", conn))
                                {
                                    revokeCmd.ExecuteNonQuery();
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Memberships in the other direction (roles that are members of PELRIMEXLogin)
                        // also block dropping it, so they are revoked too.
                        var members = new List<string>();
                        using (var cmdMembers = new NpgsqlCommand(
                            "SELECT r.rolname " +
                            "FROM pg_auth_members am " +
                            "JOIN pg_roles r ON r.oid = am.member " +
                            $"WHERE am.roleid = (SELECT oid FROM pg_roles WHERE rolname = '{"PELRIMEXLogin"}');", conn))
                        using (var reader = cmdMembers.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                members.Add(reader.GetString(0));
                            }
                        }

                        // As above, a failure for one member is swallowed and the loop moves on to
                        // the next member.
                        foreach (var member in members)
                        {
                            try
                            {
                                using (var revokeCmd = new NpgsqlCommand($"REVOKE \"{"PELRIMEXLogin"}\" FROM \"{EscapeIdentifier(member)}\";", conn))
                                {
                                    revokeCmd.ExecuteNonQuery();
                                }
                            }
                            catch
                            {
                            }
                        }

                        var connectedDbNames = new List<string>();
                        // REASSIGN OWNED and DROP OWNED only reach objects in the database the
                        // session is connected to, plus shared objects, so every connectable
                        // database except the two templates has to be visited in turn.
                        using (var cmdDbs = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datallowconn = true AND datname NOT IN ('template0','template1') ORDER BY datname;", conn))
                        using (var reader = cmdDbs.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                connectedDbNames.Add(reader.GetString(0));
                            }
                        }

                        // Each database gets its own short unpooled connection. An unreachable
                        // database is silently skipped, and then DROP USER may fail if PELRIMEXLogin
                        // still owns objects there.
                        foreach (var dbName in connectedDbNames)
                        {
                            // The credentials match the admin connection and only the Database
                            // value changes. Pooling is off again so each of these sessions closes
                            // at once.
                            var perDbCs = $"Host={host};" +
                                          $"Port={port};" +
                                          $"Database={dbName};" +
                                          $"Username={user};" +
                                          $"Password={password};" +
                                          "Include Error Detail=true;" +
                                          "Pooling=false;";

                            try
                            {
                                using (var connDb = new NpgsqlConnection(perDbCs))
                                {
                                    connDb.Open();

                                    // REASSIGN runs first so that objects owned by the role move
                                    // to postgres and are kept. DROP OWNED then removes what is
                                    // left, such as privileges granted to the role in this
                                    // database.
                                    try
                                    {
                                        using (var cmdReassign = new NpgsqlCommand(
                                            $"REASSIGN OWNED BY \"{"PELRIMEXLogin"}\" TO postgres;", connDb))
                                        {
                                            cmdReassign.ExecuteNonQuery();
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        using (var cmdDropOwned = new NpgsqlCommand(
                                            $"DROP OWNED BY \"{"PELRIMEXLogin"}\";", connDb))
                                        {
                                            cmdDropOwned.ExecuteNonQuery();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // This statement is not inside a try block. If the role still holds
                        // objects or grants somewhere, the exception leaves CreateNewDatabase,
                        // which has no catch, and reaches the caller before the databases are
                        // created.
                        using (var dropCmd = new NpgsqlCommand($"DROP USER IF EXISTS \"{"PELRIMEXLogin"}\";", conn))
                            dropCmd.ExecuteNonQuery();
                    }
                }

                // Both databases were dropped earlier in this method, so CREATE normally finds no
                // existing name. The new databases are owned by the connecting admin user.
                var createDbs = new[] { "PELRIMEXDemo", "EQQuery" };
                foreach (var db in createDbs)
                {
                    using (var cmd = new NpgsqlCommand($"CREATE DATABASE \"{db}\";", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Execute PostgreSQL Scripts To Upgrade EQQuery databases
        /// </summary>
        /// <param name="list">The list version contains scripts file.</param>
        /// <param name="postgreSQLDa">PostgreSQL data access</param>
        /// <param name="postgreModel">PostgreSQL's content.</param>
        /// <param name="connString">String PostgreSQL connection</param>
        /// <returns>The status update.</returns>
        public bool ExecutePostgreSQLScriptsToUpgrade(List<string> list, PostgreSQLDataAccess postgreSQLDa, ValraRiaPostgreModel postgreModel, string connString)
        {
            // Any exception, such as an unreadable script file, is caught below, logged and shown,
            // and the method returns false.
            try
            {
                // Starts true, so an empty list, a zero build number or having no newer versions
                // all return true without running anything.
                var isSuccess = true;
                // Upgrade scripts run as PELRIMEXLogin against EQQuery with the login password from the
                // model, not as the admin user. CommandTimeout is appended directly after the
                // helper's output, which assumes that output ends with a separator.
                var connPostgreSQL = Helper.GetPostgreSQLConnectionString(postgreModel.txtPostgreServer, postgreModel.txtPostgrePort, Constants.PELRIMEX.EQQuery, Constants.PELRIMEX.PELRIMEXLogin, postgreModel.txtPostgrePELRIMEXLoginPass);
                connPostgreSQL += $"CommandTimeout=30;";
                // The installed build is read through the caller's connString, not through the
                // PELRIMEXLogin connection built above.
                var buildInstalledNumber = GetInstalledVersionBuildNumber(postgreSQLDa, connString);

                // A build number of 0, which is returned when the version could not be read or
                // parsed, skips every upgrade.
                if (buildInstalledNumber > 0)
                {
                    foreach (var version in list)
                    {
                        // Only versions that `_common` judges newer than the installed build are
                        // applied. The list order decides the run order.
                        if (_common.IsNewerThanCurrentVersion(version, buildInstalledNumber))
                        {
                            var path = _common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.PostgreSQL);
                            // A version with no folder under the upgrade script path is skipped
                            // without a log entry.
                            if (_common.IsContainFolder(Path.Combine(path, version)))
                            {
                                var subFolders = _common.GetAllSubFoldersInParentFolder(Path.Combine(path, version));
                                foreach (var subFolder in subFolders)
                                {
                                    // Only files inside the version's subfolders are run, not
                                    // files placed directly in the version folder. Ordinal sorting
                                    // is by character code, so "10_a.sql" runs before "2_b.sql".
                                    var files = Directory.GetFiles(Path.Combine(path, version, subFolder), Constants.Config.PostgreSQLScriptFile).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                                    foreach (var file in files)
                                    {
                                        var script = File.ReadAllText(file);
                                        // A failed script does not stop the loop. Any failed file
                                        // makes the return value false, even if later files
                                        // succeed.
                                        isSuccess &= postgreSQLDa.RunScriptFile(script, connPostgreSQL);
                                    }
                                }
                            }
                        }
                    }
                }

                return isSuccess;
            }
            catch(Exception ex)
            {
                // The error is logged with its stack trace and also shown in a dialog before false
                // is returned.
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Execute PostgreSQL Scripts For EQQuery databases
        /// </summary>
        /// <param name="list">List of version</param>
        /// <param name="postgreModel">PostgreSQL's content.</param>
        /// <param name="dataAccess">The data access.</param>
        /// <param name="dbName">The database name.</param>
        /// <returns>The status create.</returns>
        public bool ExecutePostgreSQLScriptsToCreateDB(List<string> list, ValraRiaPostgreModel postgreModel, IDataAccess dataAccess, string dbName = null)
        {
            try
            {
                // Starts false, so an empty list or a run in which no script file was found
                // returns false, unlike the upgrade method.
                var isSuccess = false;
                // Any dbName other than the two database names lets every version through, just as
                // a null or empty one does.
                foreach (var version in list)
                {
                    // With no dbName, every version folder runs. With dbName set to PELRIMEXDemo or
                    // EQQuery, only version names that contain that name run. For example, dbName
                    // "PELRIMEXDemo" skips the folder "1.0_EQQuery".
                    if (string.IsNullOrEmpty(dbName) || (!dbName.Equals(Constants.PELRIMEX.PELRIMEXDemo) || version.Contains(Constants.PELRIMEX.PELRIMEXDemo)) && (!dbName.Equals(Constants.PELRIMEX.EQQuery) || version.Contains(Constants.PELRIMEX.EQQuery)))
                    {
                        // A version whose name contains EQQuery runs as PELRIMEXLogin on EQQuery. Every
                        // other version runs as the PostgreSQL admin user on PELRIMEXDemo.
                        var isEQQuer = version.Contains(Constants.PELRIMEX.EQQuery);
                        var dbSelected = isEQQuer ? Constants.PELRIMEX.EQQuery : Constants.PELRIMEX.PELRIMEXDemo;
                        var user = isEQQuer ? Constants.PELRIMEX.PELRIMEXLogin : Constants.PELRIMEX.PostgreSQL;
                        var pass = isEQQuer ? postgreModel.txtPostgrePELRIMEXLoginPass : postgreModel.txtPostgrePassword;
                        // The connection string is built for each version, so within one list some
                        // versions can run as the admin user and others as PELRIMEXLogin.
                        var connPostgreSQL = Helper.GetPostgreSQLConnectionString(postgreModel.txtPostgreServer, postgreModel.txtPostgrePort, dbSelected, user, pass);
                        connPostgreSQL += $"CommandTimeout=30;";
                        // A new data access object is created for every version and tied to that
                        // version's connection string.
                        var postgreSQLInstDa = dataAccess.CreatePostgreSQLDataAccess(connPostgreSQL, true);

                        // Create scripts come from the create script folder for PostgreSQL, not
                        // from the upgrade folder used by the upgrade method.
                        var path = _common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL, false);
                        // When `_common` reports a folder for the version, scripts are taken from
                        // each of its subfolders. Otherwise they come straight from the version
                        // path, where the special handling for the procedure and function files
                        // applies.
                        if (_common.IsContainFolder(Path.Combine(path, version)))
                        {
                            var subFolders = _common.GetAllSubFoldersInParentFolder(Path.Combine(path, version));
                            foreach (var subFolder in subFolders)
                            { 
                                var files = Directory.GetFiles(Path.Combine(path, version, subFolder), Constants.Config.PostgreSQLScriptFile).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                                foreach (var file in files)
                                {
                                    _notifier.UpdateLogs(new Log("Running script: " + Path.GetFileName(file)));
                                    var script = File.ReadAllText(file);
                                    // The first failing script logs its file name with the data
                                    // access object's LastError and ends the method with false.
                                    // Scripts that already ran stay applied.
                                    isSuccess = postgreSQLInstDa.RunScriptFile(script, connPostgreSQL);
                                    if (!isSuccess)
                                    {
                                        _notifier.UpdateLogs(new Log($"Script failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}",LogType.Error));
                                        return false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Files are ordered ordinally here too, so their numeric prefixes need
                            // the same number of digits to run in numeric order.
                            var files = Directory.GetFiles(Path.Combine(path, version), Constants.Config.PostgreSQLScriptFile).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                            {
                                foreach (var file in files)
                                {
                                    _notifier.UpdateLogs(new Log("Running script: " + Path.GetFileName(file)));
                                    var script = File.ReadAllText(file);

                                    // The demo procedures file is a composite format string that
                                    // receives the server name as {0}. Any literal brace in that
                                    // file must be written doubled, or string.Format throws and
                                    // the catch below returns false. After formatting, the file
                                    // falls through to the final else and runs as one script.
                                    if (file.EndsWith(Constants.Config.PostgreSQLEQQDemoProceduresScriptFile))
                                    {
                                        script = string.Format(script, postgreModel.txtPostgreServer);
                                    }
                                    if (file.EndsWith(Constants.Config.PostgreSQLEQQueryProceduresScriptFile))
                                    {
                                        // The zero-width lookahead splits just before each "CREATE
                                        // OR REPLACE PROCEDURE" and keeps the keywords. "X; CREATE
                                        // OR REPLACE PROCEDURE p1 ... CREATE OR REPLACE PROCEDURE
                                        // p2 ..." becomes "X; ", then the p1 text, then the p2
                                        // text. The match is case-sensitive and needs exactly one
                                        // whitespace character between the words.
                                        var regex = @"(?=CREATE\sOR\sREPLACE\sPROCEDURE)";

                                        var parts = Regex.Split(script, regex);

                                        foreach (var part in parts)
                                        {
                                            // Each piece runs on its own, and the first failure
                                            // logs the error and returns false.
                                            isSuccess = postgreSQLInstDa.RunScriptFile(part, connPostgreSQL);
                                            if (!isSuccess)
                                            {
                                                _notifier.UpdateLogs(new Log($"Script failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}", LogType.Error));
                                                return false;
                                            }
                                        }

                                        string tempPgSQLScript = string.Empty;
                                        // Links EQQuery to PELRIMEXDemo through a foreign-data wrapper.
                                        // Values placed inside SQL literals are escaped by
                                        // doubling single quotes, for example O'Brien becomes
                                        // O''Brien.
                                        tempPgSQLScript = string.Format(Constants.PELRIMEX.PostgreSQL_FQQ_SetupFDWConnection, Constants.PELRIMEX.PELRIMEXLogin, EscapeLiteral(postgreModel.txtPostgrePassword), Constants.PELRIMEX.PELRIMEXDemo, EscapeLiteral(postgreModel.txtPostgreServer), EscapeLiteral(postgreModel.txtPostgrePort), "public");
                                        // The format fills the wrapper setup template with the
                                        // login name, the admin password (not the login password),
                                        // the PELRIMEXDemo database, the server, the port and the
                                        // "public" schema. It runs on this version's connection.
                                        isSuccess = postgreSQLInstDa.RunScriptFile(tempPgSQLScript, connPostgreSQL);
                                        if (!isSuccess)
                                        {
                                            _notifier.UpdateLogs(new Log($"FDW setup (PELRIMEXDemo) failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}", LogType.Error));
                                            return false;
                                        }
                                        // In demo-only mode the client database link is skipped.
                                        // The continue also keeps the procedures file from
                                        // reaching the final else below, which would run the whole
                                        // file again.
                                        if (postgreModel.cbPostgreSQLDemoOnlyChecked)
                                        {
                                            continue;
                                        }
                                        // The selected entry is split on '.': the second part
                                        // fills the database slot and the first part fills the
                                        // schema slot, so "public.ClientDb" links to database
                                        // ClientDb and schema public. An entry without a dot
                                        // throws IndexOutOfRangeException, and the catch below
                                        // returns false.
                                        tempPgSQLScript = string.Format(Constants.PELRIMEX.PostgreSQL_FQQ_SetupFDWConnection, Constants.PELRIMEX.PELRIMEXLogin, EscapeLiteral(postgreModel.txtPostgrePassword), EscapeLiteral(postgreModel.cbbPostgreSQLDatabase.Split('.')[1].Trim()), EscapeLiteral(postgreModel.txtPostgreServer), EscapeLiteral(postgreModel.txtPostgrePort), EscapeLiteral(postgreModel.cbbPostgreSQLDatabase.Split('.')[0].Trim()));
                                        isSuccess = postgreSQLInstDa.RunScriptFile(tempPgSQLScript, connPostgreSQL);
                                        if (isSuccess)
                                        {
                                            // Each path out of the procedures branch continues or
                                            // returns, so the file is never also run whole by the
                                            // final else.
                                            continue;
                                        }
                                        _notifier.UpdateLogs(new Log($"FDW setup (client db) failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}", LogType.Error));
                                        return false;
                                    }
                                    if (file.EndsWith(Constants.Config.PostgreSQLEQQueryFunctionsScriptFile))
                                    {
                                        // Same lookahead split as for procedures, applied before
                                        // each "CREATE OR REPLACE FUNCTION" so that each function
                                        // runs on its own.
                                        string pattern = @"(?=CREATE\sOR\sREPLACE\sFUNCTION)";

                                        string[] parts = Regex.Split(script, pattern);

                                        foreach (var part in parts)
                                        {
                                            isSuccess = postgreSQLInstDa.RunScriptFile(part, connPostgreSQL);
                                            if (!isSuccess)
                                            {
                                                _notifier.UpdateLogs(new Log($"Script failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}", LogType.Error));
                                                return false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Every other file, including the formatted demo
                                        // procedures file, runs as a single script.
                                        isSuccess = postgreSQLInstDa.RunScriptFile(script, connPostgreSQL);
                                        if (!isSuccess)
                                        {
                                            _notifier.UpdateLogs(new Log($"Script failed [{Path.GetFileName(file)}]: {postgreSQLInstDa.LastError}", LogType.Error));
                                            return false;
                                        }
                                    }                                    
                                }
                            }
                        }
                    }
                }

                // Failures return early, so reaching this line means every script that ran
                // succeeded. It returns true only if at least one script ran.
                return isSuccess;
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and shown in a dialog, and the partial
                // work is left in place.
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Execute PostgreSQL Scripts To Uninstall EQQuery
        /// </summary>
        /// <param name="postgreSQLDa">PostgreSQL data access</param>
        /// <param name="postgreModel">PostgreSQL's content.</param>
        /// <param name="path">Uninstall script path</param>
        /// <param name="profile">PostgreSQL's user profile.</param>
        /// <param name="connString">String PostgreSQL connection</param>
        /// <returns>The status uninstall</returns>
        public bool ExecutePostgreSQLScriptsToUninstall(PostgreSQLDataAccess postgreSQLDa, ValraRiaPostgreModel postgreModel, string path, InstalledProfile profile, string connString)
        {
            try
            {
                // Each step below overwrites this value, and every failure returns false at once
                // without logging.
                var isSuccess = true;

                // Collect client database names
                string sql = $"SELECT \"Database\" FROM \"tQQDatabase\" WHERE \"Database\" <> 'PELRIMEXDemo';";
                // This read connects with the server and admin credentials stored in the
                // installed profile.
                var postgreSQLConn = Helper.GetPostgreSQLConnectionString(profile.ServerHostName, profile.Port.ToString(), Constants.PELRIMEX.EQQuery, profile.ServerAdminUser, profile.ServerAdminUserPwd);
                // The client database names are read before any uninstall script runs, so the list
                // reflects EQQuery as it was before the uninstall started.
                List<string> databaseNames = new List<string>();
                using (var connPostgreSQL = new NpgsqlConnection(postgreSQLConn))
                {
                    // This connection uses the profile's credentials and is closed by the using
                    // block before the scripts run on connString.
                    connPostgreSQL.Open();
                    using (var cmd = new NpgsqlCommand(sql, connPostgreSQL))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var script = reader.GetString(0);
                            databaseNames.Add(script);
                        }
                    }
                }

                // Only files directly in the given path are run, in ordinal order.
                var files = Directory.GetFiles(path, Constants.Config.PostgreSQLScriptFile).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                foreach (var file in files)
                {
                    var script = File.ReadAllText(file);
                    // The lookbehind splits after every semicolon and removes the whitespace that
                    // follows, so "DROP A;\n DROP B;" gives "DROP A;", "DROP B;" and a final empty
                    // string. A semicolon inside a function body or a quoted literal would also
                    // cut the statement into separately run pieces.
                    var statements = Regex.Split(script, "(?<=;)\\s*");
                    foreach (var statement in statements)
                    {
                        // Each piece runs through connString from the caller, not through the
                        // profile connection used for the read above.
                        isSuccess = postgreSQLDa.RunScriptFile(statement, connString);
                        if (!isSuccess)
                        {
                            return false;
                        }
                    }
                }

                // Revoke privileges on client databases
                foreach(var dbName in databaseNames)
                {
                    // PELRIMEXLogin's database-level grants on client databases block DROP USER, so
                    // they are revoked before the drop.
                    var queryString = $"REVOKE ALL PRIVILEGES ON DATABASE \"{EscapeIdentifier(dbName)}\" FROM \"{Constants.PELRIMEX.PELRIMEXLogin}\";";
                    // EscapeIdentifier keeps a quote inside a database name from ending the quoted
                    // identifier. The first failed revoke stops the uninstall before the role is
                    // dropped.
                    isSuccess = postgreSQLDa.RunScriptFile(queryString, connString);
                    if (!isSuccess)
                    {
                        return false;
                    }
                }
                
                // Delete Login
                isSuccess = postgreSQLDa.RunScriptFile($"DROP USER \"{Constants.PELRIMEX.PELRIMEXLogin}\";", connString);
                // Unlike CreateNewDatabase, this drop has no IF EXISTS, so a role that is already
                // gone makes the result false.
                if (!isSuccess)
                {
                    return false;
                }

                // Reaching this line means every script, revoke and the drop succeeded, so the
                // value is true.
                return isSuccess;
            }
            catch(Exception ex)
            {
                _notifier.UpdateLogs(new Log(ex.Message, LogType.Error, ex.StackTrace));
                _notifier.ShowMessage(ex.Message, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }
        }

        /// <summary>
        /// Change Postgre connection string in web.config.
        /// </summary>
        /// <param name="postgreSQLDa">PostgreSQL data access</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="webFolder">The web folder</param>
        public void ChangeConnectionString(PostgreSQLDataAccess postgreSQLDa, string connectionString, string webFolder)
        {
            // The web folder's Web.config is opened outside IIS as a mapped exe configuration (the
            // web mapping fails on Mono).
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(webFolder, "Web.config") }, ConfigurationUserLevel.None);
            // The cast assumes the mapped file has a connectionStrings section, and the entry
            // below is written into that section.
            var connectionStringsConfg = (ConnectionStringsSection)configuration.GetSection("connectionStrings");

            // The file is changed only when the data access object can connect. When the check
            // fails, the method returns without changing anything or reporting back.
            if (postgreSQLDa.CheckConnection(true))
            {
                // The entry is named by the EQQuery entities constant and carries the Npgsql
                // provider name with the given connection string.
                var settings = new ConnectionStringSettings(Constants.PostgreSQLEQQueryEntitiesConnection, connectionString, Constants.Config.NpgsqlConnectionName);
                // Removing the entry with the same name before adding it replaces any existing
                // entry instead of adding a second one with that name.
                connectionStringsConfg.ConnectionStrings.Remove(settings);
                connectionStringsConfg.ConnectionStrings.Add(settings);
                // Modified mode writes back only the settings that changed in this configuration
                // object.
                configuration.Save(ConfigurationSaveMode.Modified);

                // The connection opened by the check is closed only on this successful path.
                postgreSQLDa.CloseConnection();
            }
        }

        /// <summary>
        /// Validate Postgres Database information before execute scripts to create/upgrade database.
        /// </summary>
        /// <param name="isDatabaseStep">Checking Database Step True/False</param>
        /// <param name="postgreModel">Postgre Model</param>
        /// <returns>
        /// The valid content.
        /// </returns>
        public bool ValidatePostgreSQLDatabaseInformation(bool isDatabaseStep,ValraRiaPostgreModel postgreModel)
        {
            // Validate host

            if (string.IsNullOrEmpty(postgreModel.txtPostgreServer.Trim()))
            {
                // The checks run in order and stop at the first failure, so the user sees one
                // message at a time. Trim makes a host of only spaces count as empty, and each
                // text field must be non-null because Trim is called on it.
                _notifier.ShowMessage(Resources.SocketException_InvalidPostgreSQLHostName, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // Validate port

            if (string.IsNullOrEmpty(postgreModel.txtPostgrePort.Trim()))
            {
                // The port is only checked for being non-empty here, not for being numeric.
                _notifier.ShowMessage(Resources._08001_InvalidPostgreSQLPort, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // Validate username
            if (string.IsNullOrEmpty(postgreModel.txtPostgreUser.Trim()))
            {
                _notifier.ShowMessage(Resources._28000_InvalidPostgreSQLUsername, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // Validate password
            if (string.IsNullOrEmpty(postgreModel.txtPostgrePassword.Trim()))
            {
                _notifier.ShowMessage(Resources._28P01_InvalidPostgreSQLPass, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // Validate login password
            if (string.IsNullOrEmpty(postgreModel.txtPostgrePELRIMEXLoginPass.Trim()))
            {
                _notifier.ShowMessage(Resources.E014_InvalidPELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            if (!string.IsNullOrEmpty(postgreModel.txtPostgrePELRIMEXLoginPass.Trim()))
            {
                // The rule is applied to the trimmed password. A confirmation is only compared
                // once the rule passes.
                if (ValidatePELRIMEXLoginPassword(postgreModel.txtPostgrePELRIMEXLoginPass))
                {
                    // The comparison is exact and untrimmed, so "Abcdefg1 " and "Abcdefg1" count
                    // as different even though both pass the rule after trimming.
                    if (!postgreModel.txtPostgrePELRIMEXLoginConfirmPass.Equals(postgreModel.txtPostgrePELRIMEXLoginPass))
                    {
                        _notifier.ShowMessage(Resources.E015_RePasswordNotMatched, Resources.Title_Common, MessageBoxIcon.Error, true);
                        return false;
                    }
                }
                else
                {
                    _notifier.ShowMessage(Resources.E0016_RulePELRIMEXLoginPassword, Resources.Title_Common, MessageBoxIcon.Error, true);
                    return false;
                }
            }

            // Validate control folder
            if (string.IsNullOrEmpty(postgreModel.txtPostgreControlFolder.Trim()))
            {
                _notifier.ShowMessage(Resources.E013_InvalidPELRIMEXControlFolder, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // The control folder has to exist on disk already. It is not created here.
            if (!new DirectoryInfo(postgreModel.txtPostgreControlFolder.Trim()).Exists)
            {
                _notifier.ShowMessage(Resources.E013_InvalidPELRIMEXControlFolder, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // A client database has to be selected unless the demo option is checked.
            if (!postgreModel.cbDemoChecked && string.IsNullOrEmpty(postgreModel.cbbPostgreSQLDatabase))
            {
                _notifier.ShowMessage(Resources.E012_InvalidDatabaseName, Resources.Title_Common, MessageBoxIcon.Error, true);
                return false;
            }

            // True means every check passed and no message was shown.
            return true;  
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Get Installed database version number
        /// </summary>
        /// <param name="postgreSQLDa">PostgreSQL data access</param>
        /// <param name="connString">String PostgreSQL connection</param>
        /// <returns>Installed database version</returns>
        private int GetInstalledVersionBuildNumber(PostgreSQLDataAccess postgreSQLDa, string connString)
        {
            // Stays 0 when the column is missing, the value has an unexpected number of parts or
            // the number does not parse. The upgrade method treats 0 as nothing to upgrade.
            int intInstalledBuildLevel = 0;
            DataTable dt = null;
            dt = postgreSQLDa.GetInstalledVersion(connString);
            // When the column exists, the first row is read, so the returned table must hold at
            // least one row.
            if (dt.Columns[Constants.DBColumnName.InstalledBuildLevel] != null)
            {
                string[] sInstalledBuildLevelLog = new string[3];
                // The value is split on the Minus separator key. Three parts use the third, so
                // parts A, B and 345 give 345. A single part is parsed directly, and two or four
                // parts leave 0.
                sInstalledBuildLevelLog = dt.Rows[0][Constants.DBColumnName.InstalledBuildLevel].ToString().Split(Constants.SystemKey.Minus);
                if (sInstalledBuildLevelLog != null)
                {
                    if (sInstalledBuildLevelLog.Length == 3)
                    {
                        // A failed TryParse sets the out value to 0, which matches the default.
                        int.TryParse(sInstalledBuildLevelLog[2], out intInstalledBuildLevel);
                    }
                    else if (sInstalledBuildLevelLog.Length == 1)
                    {
                        int.TryParse(sInstalledBuildLevelLog[0], out intInstalledBuildLevel);
                    }
                }
            }

            return intInstalledBuildLevel;
        }

        /// <summary>
        /// Validates the PELRIMEXLogin password.
        /// </summary>
        /// <param name="txtPasswordPELRIMEXLogin">The txtPasswordPELRIMEXLogin.</param>
        /// <returns>True if the password satisfies the password rule.</returns>
        private bool ValidatePELRIMEXLoginPassword(string txtPasswordPELRIMEXLogin)
        {
            // Leading and trailing spaces are ignored, and the caller has already rejected an
            // empty value.
            var password = txtPasswordPELRIMEXLogin.Trim();
            var status = false;
            if(!string.IsNullOrEmpty(password))
            {
                // The lookaheads require at least one digit or non-word character, one lowercase
                // and one uppercase letter, and at least 8 characters. "Password1" passes,
                // "password1" fails for lack of an uppercase letter, and "Pa1!" fails on length.
                string rule = "(((?=.*\\d)|(?=.*\\W))(?=.*[a-z])(?=.*[A-Z])).{8,}";
                Regex rgx = new Regex(rule);
                status = rgx.IsMatch(password);
            }

            return status;
        }

        /// <summary>
        /// Escapes a value placed inside a double-quoted SQL identifier.
        /// </summary>
        /// <param name="value">The identifier.</param>
        /// <returns>The escaped identifier.</returns>
        private static string EscapeIdentifier(string value)
        {
            // A null value returns null. Otherwise each double quote is doubled, so a"b becomes
            // a""b.
            return value?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Escapes a value placed inside a single-quoted SQL literal.
        /// </summary>
        /// <param name="value">The literal value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeLiteral(string value)
        {
            // A null value returns null. Otherwise each single quote is doubled, so the value
            // cannot end the surrounding literal.
            return value?.Replace("'", "''");
        }

        #endregion
    }
}
