/*
 * Runs the install, upgrade and uninstall jobs from a HeadlessConfig without the installer form,
 * calling the installer's database classes in turn for SQL Server, MySQL or PostgreSQL. Install
 * picks the database system from the configured DbType, while Upgrade and Uninstall take it from
 * the installed profile found in the registry. Each job turns the configuration into the
 * form-field models with BuildModels, runs the database steps, then copies the PELRIMEXControl
 * folder, copies the web package and writes its Web.config, deploys the IIS site and saves the
 * profile again. Progress and failures go to the notifier; a job returns false at the first step
 * that fails, and the later steps do not run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Linq;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Npgsql;
using ValraRia.DataAccess;
using ValraRia.Headless;
using ValraRia.Helpers;
using ValraRia.Model;

namespace ValraRia.Engine
{
    /// <summary>
    /// The install, upgrade and uninstall jobs that HeadlessRunner drives, for SQL Server, MySQL
    /// and PostgreSQL. The database steps are the installer's own (ValraRiaSQLServer,
    /// ValraRiaMySQL, ValraRiaPostgreSQL, the data-access classes) in the order the installer
    /// form runs them; then the web package is copied and its Web.config written, the IIS site is
    /// deployed and the profile is saved in the registry.
    /// </summary>
    public class InstallEngine
    {
        /// <summary>
        /// Read on every call to DbType, BuildModels, DeployWebsite and the profile code; it is not
        /// changed after construction.
        /// </summary>
        private readonly HeadlessConfig _config;
        /// <summary>
        /// Receives every Info and Fail line and answers the yes/no question UpgradeSQLServer may
        /// ask.
        /// </summary>
        private readonly IUserNotifier _notifier;
        /// <summary>
        /// Passed through unchanged to the PostgreSQL create-database scripts; no other step here
        /// uses it.
        /// </summary>
        private readonly IDataAccess _dataAccess;
        /// <summary>
        /// Built once from the notifier and shared by all steps for folder paths, folder copies and
        /// IIS work, so its log lines reach the same notifier.
        /// </summary>
        private readonly Common _common;
        /// <summary>
        /// Given to every data-access object built here as the owner of its error messages; it may
        /// differ from the notifier.
        /// </summary>
        private readonly System.Windows.Forms.IWin32Window _window;

        /// <summary>window: where the data-access classes report their errors (the notifier itself when it is a window).</summary>
        public InstallEngine(HeadlessConfig config, IUserNotifier notifier, IDataAccess dataAccess, System.Windows.Forms.IWin32Window window)
        {
            // The window is stored before _common is built, though no step here depends on that
            // order.
            _window = window;
            _config = config;
            _notifier = notifier;
            _dataAccess = dataAccess;
            // Common takes the notifier so that its own log lines appear with the engine's.
            _common = new Common(notifier);
        }

        /// <summary>
        /// Maps the configured text to the database system without regard to case or surrounding
        /// spaces: " MySQL " gives MySQL, "PostgreSQL" gives PostgreSQL, and null, empty or any
        /// other text gives MSSQL.
        /// </summary>
        private Constants.DBSystemName DbType
        {
            get
            {
                // A null DbType becomes an empty string first so Trim and ToLowerInvariant cannot
                // throw, and it falls to the default case.
                switch ((_config.DbType ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "mysql": return Constants.DBSystemName.MySQL;
                    case "postgresql": return Constants.DBSystemName.PostgreSQL;
                    // SQL Server is the fallback, so a misspelt value installs SQL Server rather
                    // than failing.
                    default: return Constants.DBSystemName.MSSQL;
                }
            }
        }

        /// <summary>
        /// Logs a line with the default log type of Log.
        /// </summary>
        private void Info(string text) => _notifier.UpdateLogs(new Log(text));

        /// <summary>
        /// Logs the text as an error and returns false, so a step can write return Fail(...) to
        /// report and stop in one line.
        /// </summary>
        private bool Fail(string text)
        {
            _notifier.UpdateLogs(new Log(text, LogType.Error));
            return false;
        }

        /// <summary>The form-field models of the configuration (client database "schema.database" for PostgreSQL).</summary>
        internal ValraRiaModels BuildModels()
        {
            // Every database model gets the same control folder, so it does not matter which
            // system the job runs for.
            string control = _config.PelrimexControlFolder ?? string.Empty;
            string pgClient = _config.PostgreClientDatabase ?? string.Empty;
            // A client database given without a schema gets the public schema: "sales" becomes
            // "public.sales". The PostgreSQL steps later split on the dot, taking index 0 as the
            // schema and index 1 as the database, so a value without a dot would have no index 1.
            if (pgClient.Length > 0 && !pgClient.Contains("."))
                pgClient = "public." + pgClient;
            // Nulls in the configuration become empty strings, because the validation and
            // connection-string helpers read these fields as text.
            return new ValraRiaModels
            {
                sQLServerModel = new ValraRiaSQLServerModel
                {
                    txtSQLServer = _config.SqlServer ?? string.Empty,
                    txtSQLServerAdmin = _config.SqlAdminUser ?? string.Empty,
                    txtPasswordSQLServerAdmin = _config.SqlAdminPassword ?? string.Empty,
                    txtPasswordPELRIMEXLogin = _config.PelrimexLoginPassword ?? string.Empty,
                    txtRepasswordPELRIMEXLogin = _config.PelrimexLoginPassword ?? string.Empty,
                    txtPELRIMEXControlFolder = control,
                    txtSeparateDbLocation = _config.SeparateDbLocation ?? string.Empty,
                    cbDatabaseName = _config.IncludeDemoDb ? string.Empty : _config.SqlClientDatabase ?? string.Empty,
                    cbDatabaseNameEnabled = !_config.IncludeDemoDb,
                    cbDemoChecked = _config.IncludeDemoDb,
                    cbSeparateDbServerChecked = _config.SeparateDbServer
                },
                mySQLModel = new ValraRiaMySQLModel
                {
                    txtMySQLHostName = _config.MySqlServer ?? string.Empty,
                    txtMySQLPort = _config.MySqlPort.ToString(),
                    txtMySQLUserName = _config.MySqlAdminUser ?? string.Empty,
                    txtMySQLPass = _config.MySqlAdminPassword ?? string.Empty,
                    txtMySQLControlFolder = control,
                    txtMySQLEQQLoginPass = _config.MySqlPelrimexLoginPassword ?? string.Empty,
                    txtMySQLEQQLoginConfirmPass = _config.MySqlPelrimexLoginPassword ?? string.Empty,
                    cbbMySQLDatabase = _config.MySqlDemoOnly ? string.Empty : _config.MySqlClientDatabase ?? string.Empty,
                    cbMySQLDemoOnlyChecked = _config.MySqlDemoOnly
                },
                postgreModel = new ValraRiaPostgreModel
                {
                    txtPostgreServer = _config.PostgreServer ?? string.Empty,
                    txtPostgrePort = _config.PostgrePort.ToString(),
                    txtPostgreUser = _config.PostgreAdminUser ?? string.Empty,
                    txtPostgrePassword = _config.PostgreAdminPassword ?? string.Empty,
                    txtPostgrePELRIMEXLoginPass = _config.PostgrePelrimexLoginPassword ?? string.Empty,
                    txtPostgrePELRIMEXLoginConfirmPass = _config.PostgrePelrimexLoginPassword ?? string.Empty,
                    txtPostgreControlFolder = control,
                    cbbPostgreSQLDatabase = _config.PostgreDemoOnly ? string.Empty : pgClient,
                    cbDemoChecked = _config.PostgreDemoOnly,
                    cbPostgreSQLDemoOnlyChecked = _config.PostgreDemoOnly
                }
            };
        }

        /// <summary>The build being installed: the configured Version, else the web package's version key.</summary>
        internal string PackageVersion()
        {
            // A configured Version wins over the package and is used trimmed.
            if (!string.IsNullOrWhiteSpace(_config.Version))
                return _config.Version.Trim();
            // Otherwise the version is read from the web package's Web.config: first under the
            // PELRIMEXVersion key and, when that gives null or empty, under the PELRIMEXVersionNew
            // key by the other reader.
            string webPackage = WebPackageFolder();
            string version = Helper.GetValueOfKeyInWebConfig(webPackage, Constants.PELRIMEXVersion);
            // An empty result here leaves the version empty; SaveToProfile then stores "1.0"
            // because an empty string does not split into three parts.
            return string.IsNullOrEmpty(version) ? Helper.GetValueOfKeyInNewWebConfig(webPackage, Constants.PELRIMEXVersionNew) : version;
        }

        /// <summary>
        /// Static so that the static CopyWebAndChangeConnectionString can use it without an engine
        /// instance.
        /// </summary>
        internal static string WebPackageFolder()
        {
            // The folder is resolved under the program's own base directory; the configured
            // setting may use backslashes, which are changed to the platform's separator before
            // combining.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.InstallPackageFolder,
                Helper.GetSetting(Constants.WebsiteFolderName).Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Turns the configured bindings into the SiteBinding form that Common expects. A null list
        /// gives an empty list, and a null host name becomes an empty string. A new list is built
        /// on each call.
        /// </summary>
        private List<SiteBinding> Bindings()
        {
            return (_config.Bindings ?? new List<HeadlessSiteBinding>()).Select(b => new SiteBinding
            {
                BindingType = b.BindingType,
                BindingIPAddress = b.IpAddress,
                BindingPort = b.Port,
                BindingHostName = b.HostName ?? string.Empty
            }).ToList();
        }

        #region Install

        /// <summary>
        /// Runs the whole install in order: validate the site, build the databases, set the
        /// administrator, copy the control folder, re-export the SQL Server certificate, copy the
        /// web package and write Web.config, deploy IIS, save the profile.
        /// </summary>
        public bool Install()
        {
            // The models are built once and the same instances reach every later step, including
            // the Web.config and profile writers.
            ValraRiaModels models = BuildModels();
            // The configured control folder is created trimmed before anything else; with an empty
            // setting nothing is created here.
            if (!string.IsNullOrWhiteSpace(_config.PelrimexControlFolder))
                Directory.CreateDirectory(_config.PelrimexControlFolder.Trim());
            string version = PackageVersion();
            Info("Installing PELRIMEX " + version + " on " + DbType + "...");
            // The site name, root folder and bindings are checked before any database work, so a
            // bad site definition stops the job before anything is changed. With SkipIisDeployment
            // set, the check is not made.
            if (!_config.SkipIisDeployment && !_common.ValidateWebsiteInformation(_config.SiteName, _config.WebRootFolder, Bindings().Count, Bindings()))
                return false;

            // Each branch returns false when its own validation or a required step fails; the
            // failure has already been logged by then.
            bool databasesDone;
            switch (DbType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    databasesDone = InstallPostgreSQL(models.postgreModel, version);
                    break;
                case Constants.DBSystemName.MySQL:
                    databasesDone = InstallMySQL(models.mySQLModel, version);
                    break;
                default:
                    databasesDone = InstallSQLServer(models.sQLServerModel, version);
                    break;
            }
            // SetAdministrator runs only after the databases succeed, because it updates the admin
            // row that the install scripts seed in EQQuery.
            if (!databasesDone || !SetAdministrator(models))
                return false;

            // Copied before the certificate export, which writes into the copied folder's
            // Certificate subfolder.
            CopyControlFolder();
            if (DbType == Constants.DBSystemName.MSSQL)
                ReExportSQLServerCertificate(models.sQLServerModel);
            // The database system from the configuration is passed on, so Web.config is written
            // for the system just installed.
            if (!CopyWebAndChangeConnectionString(DbType, models, _config.WebRootFolder, _notifier))
                return Fail("Copying web and change connection string: FAILED");
            // Called in install mode, so an existing site with the same name is removed first.
            if (!DeployWebsite(false))
                return Fail("Deploying website: FAILED");
            // Saved last, so a profile exists only after every earlier step has succeeded.
            SaveToProfile(models, version);
            Info("Done installing.");
            return true;
        }

        /// <summary>
        /// Validates the form model, checks the admin connection to the postgres database, creates
        /// the EQQuery and PELRIMEXDemo databases and PELRIMEXLogin, grants access, runs the create
        /// scripts, then writes the version, the client data and the saved-objects folder setting.
        /// </summary>
        private bool InstallPostgreSQL(ValraRiaPostgreModel model, string version)
        {
            var installer = new ValraRiaPostgreSQL(_common, _notifier);
            if (!installer.ValidatePostgreSQLDatabaseInformation(false, model))
                return false;
            // PostgreSQL reaches another database only through a new connection, so separate
            // strings are built for postgres, EQQuery and PELRIMEXDemo.
            string postgres = PostgresConnection(model, Constants.PostgresDatabase);
            var da = new PostgreSQLDataAccess(postgres, _window, false);
            // A failed check is shown in a message box (showMessage true) before the method
            // returns false.
            if (!da.CheckConnection(true))
                return false;

            // The client is PELRIMEXDemo in the public schema when the box is empty or demo only
            // is checked. Otherwise, with "public.sales", the database is "sales" and the schema
            // is "public".
            string clientDatabase = !string.IsNullOrEmpty(model.cbbPostgreSQLDatabase) && !model.cbPostgreSQLDemoOnlyChecked ? model.cbbPostgreSQLDatabase.Split('.')[1].Trim() : Constants.PelrimexDemo;
            string clientSchema = !string.IsNullOrEmpty(model.cbbPostgreSQLDatabase) && !model.cbPostgreSQLDemoOnlyChecked ? model.cbbPostgreSQLDatabase.Split('.')[0].Trim() : "public";
            string eqquery = PostgresConnection(model, Constants.Eqquery);
            string demo = PostgresConnection(model, Constants.PelrimexDemo);

            Info("Creating the EQQuery and PELRIMEXDemo databases...");
            installer.CreateNewDatabase(model.txtPostgreServer, model.txtPostgrePort, model.txtPostgreUser, model.txtPostgrePassword);
            Info("Creating PELRIMEXLogin...");
            // The user is created over the postgres connection; LastError from the data-access
            // object goes into the failure message.
            if (!da.CreateUser(model.txtPostgrePELRIMEXLoginPass, clientDatabase, postgres))
                return Fail("CreateUser failed: " + da.LastError);
            // A command timeout of 30 seconds is appended to the connection string of each grant.
            da.GrantUserToDatabase(clientDatabase, clientSchema, demo + "CommandTimeout=30;");
            da.GrantUserToDatabase(Constants.Eqquery, "public", eqquery + "CommandTimeout=30;");

            Info("Executing scripts to create new database...");
            // The create scripts come from every subfolder of the PostgreSQL script folder; any
            // failure stops the install with the restore-failed message and an empty database
            // name.
            if (!installer.ExecutePostgreSQLScriptsToCreateDB(_common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL)), model, _dataAccess))
                return Fail(string.Format(Properties.Resources.E011_RestoreDBFailed, string.Empty));

            Info("Updating installed version...");
            // The version is written to EQQuery before the client data is set up.
            da.UpdateVersion(version, eqquery + "CommandTimeout=30;");
            Info("Setting up client data...");
            string savedObjects = SavedObjectsFolder();
            // The server is passed as "host:port", for example "db1:5432".
            if (!da.SetUpClientData(model.txtPostgreServer + ":" + model.txtPostgrePort, clientDatabase, savedObjects, clientSchema, eqquery + "CommandTimeout=30;"))
                return Fail("Setting up client data failed: " + da.LastError);
            // Stores the saved-objects folder, which CopyControlFolder later creates, as an app
            // setting in EQQuery.
            da.SaveAppSetting(Constants.AppSettingKeyControlSavedSQLObjectsFolderPath, savedObjects, eqquery + "CommandTimeout=30;");
            return true;
        }

        /// <summary>
        /// Runs the MySQL create scripts first, then creates PELRIMEXLogin on the client database
        /// (PELRIMEXDemo when none is given), then writes the version and the client data.
        /// </summary>
        private bool InstallMySQL(ValraRiaMySQLModel model, string version)
        {
            var installer = new ValraRiaMySQL(_common, _notifier);
            if (!installer.ValidateMySQLDatabaseInformation(false, model))
                return false;
            // One data-access object on the system database serves every step, since each MySQL
            // call opens and closes its own connection.
            var da = new MySQLDataAccess(Helper.GetMySQLConnectionString(model.txtMySQLHostName, model.txtMySQLPort, Constants.SysDatabase, model.txtMySQLUserName, model.txtMySQLPass), _window, false);
            if (!da.CheckConnection(true))
                return false;
            Info("Executing scripts to create new database...");
            if (!installer.ExecuteMySQLScriptsToCreateDB(da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL)), model))
                return Fail(string.Format(Properties.Resources.E011_RestoreDBFailed, string.Empty));
            Info("Creating PELRIMEXLogin...");
            // An empty client database falls back to PELRIMEXDemo, which matches what BuildModels
            // leaves when demo only is set.
            if (!da.CreateUser(model.txtMySQLEQQLoginPass, !string.IsNullOrEmpty(model.cbbMySQLDatabase) ? model.cbbMySQLDatabase : Constants.PelrimexDemo))
                return Fail("Creating PELRIMEXLogin failed.");
            Info("Updating installed version...");
            // The version and the client data steps return no result here, so a failure in either
            // does not stop the install.
            installer.UpdateInstalledVersion(da, version);
            Info("Setting up client data...");
            installer.SetUpClientData(da, model);
            return true;
        }

        /// <summary>
        /// Validates the model, opens master as the administrator, sets the PELRIMEXLogin password,
        /// creates PELRIMEXDemo and then EQQuery, runs the post-install scripts, and writes the
        /// version and the control folder path.
        /// </summary>
        private bool InstallSQLServer(ValraRiaSQLServerModel model, string version)
        {
            var installer = new ValraRiaSQLServer(_common, _notifier);
            if (!installer.ValidateDatabaseInformation(false, model))
                return false;
            // SQL Server reads the standard backups from the Databases folder beside the program.
            Helper.AddDirectorySecurity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Databases"), "Everyone", FileSystemRights.Read, AccessControlType.Allow);
            // Connects to master with the administrator account and a timeout of 60.
            var da = SQLServerAdmin(model);
            // CheckConnection(false) shows no message box; the failure is logged through Fail
            // instead.
            if (!da.CheckConnection(false))
                return Fail(string.Format(Properties.Resources.E001_TestConnectionFail, "MSSQL"));
            // The login password is set before the databases are created.
            da.UpdatePelrimexLoginPassword(model.txtPasswordPELRIMEXLogin);
            // PELRIMEXDemo is created before EQQuery; the first database that fails stops the
            // loop, and its name goes into the error message.
            foreach (string dbName in new[] { Constants.PelrimexDemo, Constants.Eqquery })
            {
                if (!CreateSQLServerDatabase(installer, da, dbName, model))
                    return Fail(string.Format(Properties.Resources.E011_RestoreDBFailed, dbName));
            }
            // Post-install scripts run before the version is written; their results are not
            // checked.
            RunSQLServerPostInstall(da);
            installer.UpdateInstalledVersion(da, version);
            installer.UpdateControlFolderPath(da, model);
            return true;
        }

        /// <summary>
        /// The administrator the install scripts seed (user name admin) takes the e-mail and password
        /// given to the wizard or the headless file; an empty value keeps the seeded one. The password
        /// is stored as ASP.NET Identity hashes it (PBKDF2 with HMAC-SHA1, the v2 layout the back end reads).
        /// </summary>
        private bool SetAdministrator(ValraRiaModels models)
        {
            // With only one of the two given, the other is sent as DBNull below and COALESCE keeps
            // the stored column.
            if (string.IsNullOrEmpty(_config.PelrimexAdminEmail) && string.IsNullOrEmpty(_config.PelrimexAdminPassword))
                return true;
            Info("Setting the PELRIMEX administrator...");
            DbConnection connection;
            string sql;
            switch (DbType)
            {
                // Each system has its own table name and quoting: PostgreSQL needs double quotes
                // for mixed-case identifiers, MySQL uses the lower-case table name, and SQL Server
                // uses the dbo schema.
                case Constants.DBSystemName.PostgreSQL:
                    connection = new NpgsqlConnection(PostgresConnection(models.postgreModel, Constants.Eqquery));
                    sql = "UPDATE public.\"tQQAspNetUser\" SET \"Email\" = COALESCE(@email, \"Email\"), \"PasswordHash\" = COALESCE(@hash, \"PasswordHash\") WHERE \"UserName\" = 'admin'";
                    break;
                case Constants.DBSystemName.MySQL:
                    var my = models.mySQLModel;
                    // EQQuery is opened with the MySQL administrator account, not as
                    // PELRIMEXLogin.
                    connection = new MySqlConnection(Helper.GetMySQLConnectionString(my.txtMySQLHostName, my.txtMySQLPort, Constants.Eqquery, my.txtMySQLUserName, my.txtMySQLPass));
                    sql = "UPDATE tqqaspnetusers SET Email = COALESCE(@email, Email), PasswordHash = COALESCE(@hash, PasswordHash) WHERE UserName = 'admin'";
                    break;
                default:
                    var sqlServer = models.sQLServerModel;
                    // SQL Server also uses the administrator account and a timeout of 60.
                    connection = new SqlConnection(Helper.GetConnectionString(sqlServer.txtSQLServer, Constants.Eqquery, sqlServer.txtSQLServerAdmin, sqlServer.txtPasswordSQLServerAdmin, 60));
                    sql = "UPDATE dbo.tQQAspNetUsers SET Email = COALESCE(@email, Email), PasswordHash = COALESCE(@hash, PasswordHash) WHERE UserName = 'admin'";
                    break;
            }
            try
            {
                // The using block disposes the connection made in whichever branch ran, on success
                // and on failure alike.
                using (connection)
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // The password is hashed only when it is given. An empty e-mail or a missing
                    // hash becomes DBNull in the next lines, so COALESCE keeps the current value.
                    foreach (var value in new[] { ("@email", _config.PelrimexAdminEmail), ("@hash", string.IsNullOrEmpty(_config.PelrimexAdminPassword) ? null : HashPassword(_config.PelrimexAdminPassword)) })
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = value.Item1;
                        // Both parameters are typed as strings so every provider binds them the
                        // same way, even when the value is DBNull.
                        parameter.DbType = System.Data.DbType.String;
                        parameter.Value = string.IsNullOrEmpty(value.Item2) ? (object)DBNull.Value : value.Item2;
                        command.Parameters.Add(parameter);
                    }
                    // The connection is opened only after the command is built; any rows other
                    // than UserName 'admin' are left as they are.
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (DbException ex)
            {
                // Only DbException is caught here; any other exception leaves the method uncaught.
                return Fail("Setting the PELRIMEX administrator failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rfc2898DeriveBytes with a salt size of 16 creates a random 16-byte salt, runs 1000
        /// iterations, and uses HMAC-SHA1 by default.
        /// </summary>
        private static string HashPassword(string password)
        {
            using (var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(password, 16, 1000))
            {
                // The layout is 49 bytes: byte 0 keeps its default value, bytes 1 to 16 hold the
                // salt, and bytes 17 to 48 hold the 32-byte subkey. In Base64 that makes 68
                // characters.
                byte[] hash = new byte[49];
                Buffer.BlockCopy(pbkdf2.Salt, 0, hash, 1, 16);
                Buffer.BlockCopy(pbkdf2.GetBytes(32), 0, hash, 17, 32);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Builds a new data-access object on master as the administrator on each call; nothing is
        /// cached.
        /// </summary>
        private SQLServerDataAccess SQLServerAdmin(ValraRiaSQLServerModel model)
        {
            return new SQLServerDataAccess(Helper.GetConnectionString(model.txtSQLServer, Constants.MasterDatabase, model.txtSQLServerAdmin, model.txtPasswordSQLServerAdmin, 60), _window, false);
        }

        /// <summary>Creates the database from the standard backup or from the scripts, as UseStandardBackup says.</summary>
        private bool CreateSQLServerDatabase(ValraRiaSQLServer installer, SQLServerDataAccess da, string dbName, ValraRiaSQLServerModel model)
        {
            Info("Creating database " + dbName + "...");
            // UseStandardBackup true restores from the backup folder and also passes the server's
            // SQL Server version; false runs the create scripts from the script folder. The
            // boolean given to MakeValidScriptFolderPath picks between those two folders.
            return _config.UseStandardBackup
                ? installer.ExecuteScriptToRestoreDb(da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true)), dbName, da.GetSQLServerVersion(), model)
                : installer.ExecuteScriptsToCreateDB(da, _common.GetAllSubFoldersInParentFolder(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, false)), dbName, model);
        }

        /// <summary>
        /// Upgrade on SQL Server, as the installer form runs it: a missing EQQuery is made, a
        /// missing PELRIMEXDemo is made when the user agrees (an existing one gets its date-time
        /// update script), the certificate gets a new password when asked, then the upgrade
        /// folders newer than the installed build and the post-install scripts run; the version
        /// and the control folder path are written.
        /// </summary>
        private bool UpgradeSQLServer(ValraRiaSQLServerModel model, string version)
        {
            // Validation is not run here, unlike InstallSQLServer.
            var installer = new ValraRiaSQLServer(_common, _notifier);
            var da = SQLServerAdmin(model);
            if (!da.CheckConnection(false))
                return Fail(string.Format(Properties.Resources.E001_TestConnectionFail, "MSSQL"));
            da.UpdatePelrimexLoginPassword(model.txtPasswordPELRIMEXLogin);
            // EQQuery is created only when it is missing; an existing EQQuery is kept as it is.
            if (!da.IsExistEQQuery() && !CreateSQLServerDatabase(installer, da, Constants.Eqquery, model))
                return Fail(string.Format(Properties.Resources.E011_RestoreDBFailed, Constants.Eqquery));
            if (!da.IsExistPELRIMEXDemo())
            {
                // Answering No leaves PELRIMEXDemo uninstalled and the upgrade carries on;
                // answering Yes and then failing to create it stops the upgrade.
                if (_notifier.AskYesNo(string.Format(Properties.Resources.I007_PELRIMEXDemoNotYetInstalled, _config.SiteName), Properties.Resources.Title_Common, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes
                    && !CreateSQLServerDatabase(installer, da, Constants.PelrimexDemo, model))
                    return Fail(string.Format(Properties.Resources.E011_RestoreDBFailed, Constants.PelrimexDemo));
            }
            else
            {
                // The date-time update script lies in the backup script folder (true), under
                // 1_PELRIMEXDemo.
                installer.ExecuteScript(Path.Combine(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MSSQL, true), "1_PELRIMEXDemo", "3 Update datetime fields.sql"), da);
            }
            // The certificate step runs only when RotateMssqlCertPasswordOnUpgrade is set, and its
            // failure stops the upgrade.
            if (_config.RotateMssqlCertPasswordOnUpgrade && !installer.RotateCertificatePassword(da, model))
                return Fail("Giving the signing certificate a new password: FAILED");
            Info("Executing scripts to upgrade to the latest version...");
            // The upgrade scripts come from every subfolder of the SQL Server upgrade script
            // folder.
            bool upgraded = installer.ExecuteScriptsToUpgrade(_common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MSSQL)), da, model);
            // Post-install scripts run whether or not the upgrade scripts succeeded.
            RunSQLServerPostInstall(da);
            // The version and the control folder path are written only when the upgrade scripts
            // succeed, so after a failure the old build level stays recorded.
            if (upgraded)
            {
                installer.UpdateInstalledVersion(da, version);
                installer.UpdateControlFolderPath(da, model);
            }
            return upgraded;
        }

        /// <summary>Exports the signing certificate again into the copied PELRIMEXControl folder, as the form does after the copy.</summary>
        private void ReExportSQLServerCertificate(ValraRiaSQLServerModel model)
        {
            // Writes into <root>\<destination control folder>\Certificate, which is the path
            // CopyWebAndChangeConnectionString puts in Web.config for SQL Server.
            Info("Re-exporting certificate after folder copy...");
            var da = SQLServerAdmin(model);
            string certPath = Path.Combine(Helper.NormalizePelrimexRootFolder(_config.PelrimexControlFolder), Helper.GetSetting(Constants.DestinationPELRIMEXControlFolderName), "Certificate");
            // The folder is created when missing, and old certificate files are deleted before the
            // export.
            Directory.CreateDirectory(certPath);
            ValraRiaSQLServer.DeleteExistingCertFiles(certPath);
            // The signing password is read from EQQuery's Cert:SigningPassword app setting, with
            // the second argument passed to GetAppSetting as well.
            da.ExportExistingCertificate(certPath, da.GetAppSetting("Cert:SigningPassword", "<cert-signing-password>"));
        }

        /// <summary>
        /// Runs each .sql file of the package's 2_SQLServer\6_PostInstall folder through the master
        /// connection; when the folder is missing, nothing runs.
        /// </summary>
        private static void RunSQLServerPostInstall(SQLServerDataAccess da)
        {
            string postInstall = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.InstallPackageFolder, "2_SQLServer", "6_PostInstall");
            if (!Directory.Exists(postInstall))
                return;
            // Ordinal order compares character by character, so "10_a.sql" runs before "2_b.sql".
            // Each file's result is ignored, so one failing file does not stop the rest.
            foreach (string file in Directory.GetFiles(postInstall, Constants.SqlExtension).OrderBy(f => f, StringComparer.Ordinal))
                da.ExecuteScriptFile(File.ReadAllText(file), false);
        }

        /// <summary>
        /// Connects to the given database with the administrator account from the model.
        /// </summary>
        private static string PostgresConnection(ValraRiaPostgreModel model, string database)
        {
            return Helper.GetPostgreSQLConnectionString(model.txtPostgreServer, model.txtPostgrePort, database, model.txtPostgreUser, model.txtPostgrePassword);
        }

        /// <summary>
        /// &lt;normalized root&gt;\&lt;control subfolder&gt;\&lt;saved SQL objects path&gt;, the
        /// same path CopyControlFolder creates.
        /// </summary>
        private string SavedObjectsFolder()
        {
            return Path.Combine(Helper.NormalizePelrimexRootFolder(_config.PelrimexControlFolder), Constants.PELRIMEXControlSubFolder, Constants.SavedSQLObjectsPath);
        }

        /// <summary>Copies the package's PELRIMEXControl folder of the database system under the PELRIMEX root.</summary>
        private void CopyControlFolder()
        {
            // The package folder to copy depends on the configured database system; anything other
            // than PostgreSQL or MySQL uses the SQL Server folder.
            string setting = DbType == Constants.DBSystemName.PostgreSQL ? Constants.PostgreSQLSourcePELRIMEXControlFolderName
                           : DbType == Constants.DBSystemName.MySQL ? Constants.MySQLSourcePELRIMEXControlFolderName
                           : Constants.SQLServerSourcePELRIMEXControlFolderName;
            string root = Helper.NormalizePelrimexRootFolder(_config.PelrimexControlFolder);
            // The saved-objects folder is created even when the package has no control folder to
            // copy.
            Directory.CreateDirectory(Path.Combine(root, Constants.PELRIMEXControlSubFolder, Constants.SavedSQLObjectsPath));
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.InstallPackageFolder, Helper.GetSetting(setting).Replace('\\', Path.DirectorySeparatorChar));
            // A missing source folder is skipped without an error.
            if (Directory.Exists(source))
            {
                Info("Copying PELRIMEXControl folder...");
                _common.CopyFolder(source, Path.Combine(root, Helper.GetSetting(Constants.DestinationPELRIMEXControlFolderName)));
            }
        }

        #endregion

        #region Web package, site, profile

        /// <summary>
        /// Copies the web package to webFolder and writes in its Web.config the application's
        /// connection strings (as PELRIMEXLogin) and SystemDatabaseServerType. False when the
        /// package or its Web.config is missing.
        /// </summary>
        public static bool CopyWebAndChangeConnectionString(Constants.DBSystemName dbType, ValraRiaModels models, string webFolder, IUserNotifier notifier)
        {
            // Static, so it needs only the models, the target folder and a notifier, and no
            // engine.
            string package = WebPackageFolder();
            if (!Directory.Exists(package))
            {
                notifier.UpdateLogs(new Log("Web package not found: " + package, LogType.Error));
                return false;
            }
            // The package is copied before Web.config is searched for, so the file checked is the
            // copy in webFolder.
            new Common(notifier).CopyFolder(package, webFolder);
            string webConfigPath = Path.Combine(webFolder, "Web.config");
            // "Web.config" is tried first and then "web.config"; when neither exists, false is
            // returned after logging.
            if (!File.Exists(webConfigPath))
                webConfigPath = Path.Combine(webFolder, "web.config");
            if (!File.Exists(webConfigPath))
            {
                notifier.UpdateLogs(new Log("Web.config not found in " + webFolder, LogType.Error));
                return false;
            }

            // Opens the copied Web.config as a plain configuration file, so the settings are
            // edited in that file and not in this program's own configuration.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = webConfigPath };
            System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            if (dbType == Constants.DBSystemName.MySQL)
            {
                var my = models.mySQLModel;
                // Only MySQL gets its Entity Framework connection string from this method, built
                // from host, port, PELRIMEXLogin and its password.
                SetConnectionString(configuration.ConnectionStrings.ConnectionStrings, Constants.MySQLEQQueryEntitiesConnection,
                    string.Format(Constants.MySQLEQQueryEntitiesConnectionString, my.txtMySQLHostName, my.txtMySQLPort, Constants.PelrimexLogin, my.txtMySQLEQQLoginPass), Constants.EntityProvider);
            }
            KeyValueConfigurationCollection appSettings = configuration.AppSettings.Settings;
            // Removed before adding because KeyValueConfigurationCollection.Add on an existing key
            // joins the two values with a comma; without the removal a value "MSSQL" would become
            // "MSSQL,MySQL".
            appSettings.Remove(Constants.SystemDatabaseServerType);
            // The enum name is stored, for example "PostgreSQL".
            appSettings.Add(Constants.SystemDatabaseServerType, dbType.ToString());
            if (dbType == Constants.DBSystemName.MSSQL)
            {
                // The back end's SQL Server repositories read the exported signing certificate from
                // <PELRIMEXControlFolder>\Certificate, the folder ReExportSQLServerCertificate writes.
                appSettings.Remove(Constants.PELRIMEXControlFolderNameNew);
                // The path is <normalized root>\<destination control folder>, the parent of the
                // Certificate folder that ReExportSQLServerCertificate writes.
                appSettings.Add(Constants.PELRIMEXControlFolderNameNew, Path.Combine(Helper.NormalizePelrimexRootFolder(models.sQLServerModel.txtPELRIMEXControlFolder), Helper.GetSetting(Constants.DestinationPELRIMEXControlFolderName)));
            }
            // Only modified sections are written, and this happens before ChangeConnectionString
            // below is handed the same webFolder.
            configuration.Save(ConfigurationSaveMode.Modified);

            // PostgreSQL and SQL Server: the installer's own ChangeConnectionString writes the
            // connection strings (as PELRIMEXLogin) once the server answers the administrator.
            var window = notifier as System.Windows.Forms.IWin32Window;
            // MySQL has no case here; its connection string was already set above.
            switch (dbType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    var pg = models.postgreModel;
                    // The administrator connects to postgres, and the new string points to EQQuery
                    // as PELRIMEXLogin with the model's login password.
                    new ValraRiaPostgreSQL(new Common(notifier), notifier).ChangeConnectionString(
                        new PostgreSQLDataAccess(PostgresConnection(pg, Constants.PostgresDatabase), window, false),
                        Helper.GetPostgreSQLConnectionString(pg.txtPostgreServer, pg.txtPostgrePort, Constants.Eqquery, Constants.PelrimexLogin, pg.txtPostgrePELRIMEXLoginPass), webFolder);
                    break;
                case Constants.DBSystemName.MSSQL:
                    var sql = models.sQLServerModel;
                    // The administrator connects to master with a timeout of 60, and the whole SQL
                    // Server model is passed on.
                    new ValraRiaSQLServer(new Common(notifier), notifier).ChangeConnectionString(
                        new SQLServerDataAccess(Helper.GetConnectionString(sql.txtSQLServer, Constants.MasterDatabase, sql.txtSQLServerAdmin, sql.txtPasswordSQLServerAdmin, 60), window, false), webFolder, sql);
                    break;
            }
            // True once the copy and the edits here have been made; the results of the
            // ChangeConnectionString calls do not change it.
            return true;
        }

        /// <summary>
        /// Removes any entry of the same name first, so the new entry replaces it and is not added
        /// beside it.
        /// </summary>
        private static void SetConnectionString(ConnectionStringSettingsCollection collection, string name, string value, string provider)
        {
            collection.Remove(name);
            collection.Add(new ConnectionStringSettings(name, value, provider));
        }

        /// <summary>
        /// Deploys the site with the configured pool, name, bindings and root folder, and logs the
        /// pool name that BindingSite returns. With SkipIisDeployment set it does nothing and
        /// returns true.
        /// </summary>
        private bool DeployWebsite(bool isUpgradeMode)
        {
            if (_config.SkipIisDeployment)
                return true;
            // A fresh install removes an existing site of the same name first; an upgrade keeps
            // it.
            if (!isUpgradeMode && _common.IsWebsiteExists(_config.SiteName))
            {
                Info("Removing the existing website " + _config.SiteName + "...");
                _common.RemoveWebsite(_config.SiteName);
            }
            Info("Deploying website...");
            // SSL is turned on when any binding has the HTTPS proxy type.
            bool ssl = Bindings().Any(b => b.BindingType == Constants.ProxyHttps);
            string pool = _common.BindingSite(_config.AppPoolName, _config.SiteName, Bindings(), _config.WebRootFolder, ssl, string.Empty);
            Info("Website " + _config.SiteName + " deployed with application pool " + pool + ".");
            return true;
        }

        /// <summary>Saves the profile as the installer form does (only one profile is kept; passwords encrypted).</summary>
        private void SaveToProfile(ValraRiaModels models, string version)
        {
            // A five-character random suffix gives the profile key a new name on each save.
            var profile = new InstalledProfile { UniqueProfileName = "InstalledProfile_" + Helper.RandomString(5), SystemDatabaseType = DbType };
            switch (DbType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    var pg = models.postgreModel;
                    profile.ServerHostName = pg.txtPostgreServer;
                    // The port text parses because BuildModels filled it from an integer; SQL
                    // Server leaves Port at its default value.
                    profile.Port = int.Parse(pg.txtPostgrePort);
                    profile.ServerAdminUser = pg.txtPostgreUser;
                    profile.ServerAdminUserPwd = pg.txtPostgrePassword;
                    // Only the database part of "schema.database" is kept, for example "sales"
                    // from "public.sales"; with demo only or an empty box the name is empty.
                    profile.DatabaseName = !pg.cbPostgreSQLDemoOnlyChecked && !string.IsNullOrEmpty(pg.cbbPostgreSQLDatabase) ? pg.cbbPostgreSQLDatabase.Split('.')[1].Trim() : string.Empty;
                    profile.DemoOnly = pg.cbPostgreSQLDemoOnlyChecked;
                    profile.PELRIMEXLoginPwd = pg.txtPostgrePELRIMEXLoginPass;
                    break;
                case Constants.DBSystemName.MySQL:
                    var my = models.mySQLModel;
                    profile.ServerHostName = my.txtMySQLHostName;
                    profile.Port = int.Parse(my.txtMySQLPort);
                    profile.ServerAdminUser = my.txtMySQLUserName;
                    profile.ServerAdminUserPwd = my.txtMySQLPass;
                    profile.DatabaseName = my.cbMySQLDemoOnlyChecked ? string.Empty : my.cbbMySQLDatabase;
                    profile.DemoOnly = my.cbMySQLDemoOnlyChecked;
                    profile.PELRIMEXLoginPwd = my.txtMySQLEQQLoginPass;
                    break;
                default:
                    var sql = models.sQLServerModel;
                    profile.ServerHostName = sql.txtSQLServer;
                    profile.ServerAdminUser = sql.txtSQLServerAdmin;
                    profile.ServerAdminUserPwd = sql.txtPasswordSQLServerAdmin;
                    profile.DatabaseName = sql.cbDatabaseName;
                    profile.DemoOnly = sql.cbDemoChecked;
                    profile.PELRIMEXLoginPwd = sql.txtPasswordPELRIMEXLogin;
                    profile.IsSetupDBStandard = _config.UseStandardBackup;
                    profile.SeparateDbServer = _config.SeparateDbServer;
                    profile.SeparateDbServerLocation = _config.SeparateDbLocation;
                    break;
            }
            profile.LocationPELRIMEXControlFolder = _config.PelrimexControlFolder;
            profile.SiteName = _config.SiteName;
            // Empty parts are dropped, so "5-2-118" and "5--2-118" both give three parts.
            string[] versionSplit = (version ?? string.Empty).Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
            // Three parts give "5.2 Build 118"; any other count, including an empty version, gives
            // "1.0".
            profile.AppVersion = versionSplit.Length == 3 ? string.Format("{0}.{1} Build {2}", versionSplit[0], versionSplit[1], versionSplit[2]) : "1.0";
            profile.InstalledDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Info("Saving installer profile...");
            // Writes under HKLM\Software, so the process needs write access there; CreateSubKey
            // opens the application key or creates it.
            using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
            using (RegistryKey root = software.CreateSubKey(Constants.AppNameReg))
            {
                // Every existing profile is deleted first, so after this only the new profile
                // remains.
                foreach (string name in root.GetSubKeyNames())
                    root.DeleteSubKeyTree(name);
                using (RegistryKey key = root.CreateSubKey(profile.UniqueProfileName))
                {
                    // The Encrypted properties of the profile are written, and the plain passwords
                    // are not stored.
                    key.SetValue("SystemDatabaseType", profile.SystemDatabaseType.ToString());
                    key.SetValue("Port", profile.Port);
                    key.SetValue("ServerHostName", profile.ServerHostName ?? string.Empty);
                    key.SetValue("ServerAdminUser", profile.ServerAdminUser ?? string.Empty);
                    key.SetValue("ServerAdminUserPwdEncrypted", profile.ServerAdminUserPwdEncrypted ?? string.Empty);
                    key.SetValue("DatabaseName", profile.DatabaseName ?? string.Empty);
                    key.SetValue("DemoOnly", profile.DemoOnly);
                    key.SetValue("LocationPELRIMEXControlFolder", profile.LocationPELRIMEXControlFolder ?? string.Empty);
                    key.SetValue("SiteName", profile.SiteName ?? string.Empty);
                    key.SetValue("InstalledDate", profile.InstalledDate);
                    key.SetValue("AppVersion", profile.AppVersion);
                    key.SetValue("IsSetupDBStandard", profile.IsSetupDBStandard);
                    key.SetValue("PELRIMEXLoginPwdEncrypted", profile.PELRIMEXLoginPwdEncrypted ?? string.Empty);
                    key.SetValue("SeparateDbServer", profile.SeparateDbServer);
                    key.SetValue("SeparateDbServerLocation", profile.SeparateDbServerLocation ?? string.Empty);
                }
            }
        }

        #endregion

        #region Upgrade and uninstall

        /// <summary>The installed profile of the configured site (else the newest one), or null.</summary>
        private InstalledProfile FindProfile()
        {
            // Returns the profile whose site name matches the configured one regardless of case,
            // else the first profile loaded, else null when none exist.
            List<InstalledProfile> profiles = HeadlessRunner.LoadProfilesFromRegistry();
            return profiles.FirstOrDefault(p => string.Equals(p.SiteName, _config.SiteName, StringComparison.OrdinalIgnoreCase)) ?? profiles.FirstOrDefault();
        }

        /// <summary>
        /// Finds the installed profile, runs the upgrade scripts for its database system, then
        /// copies the control folder, replaces the web files, redeploys the site and saves the
        /// profile.
        /// </summary>
        public bool Upgrade()
        {
            InstalledProfile profile = FindProfile();
            if (profile == null)
                return Fail(Properties.Resources.I006_NotYetInstalled);
            ValraRiaModels models = BuildModels();
            string version = PackageVersion();
            // The database system comes from the stored profile here, while connection details
            // still come from the configuration models.
            Info("Upgrading PELRIMEX to " + version + " on " + profile.SystemDatabaseType + "...");
            bool upgraded;
            switch (profile.SystemDatabaseType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    var pg = models.postgreModel;
                    var pgDa = new PostgreSQLDataAccess(PostgresConnection(pg, Constants.PostgresDatabase), _window, false);
                    // An existing PELRIMEXDemo gets its procedures script again (its tables stay).
                    string pgDemoProcedures = Path.Combine(_common.MakeValidScriptFolderPath(Constants.DBSystemName.PostgreSQL), "1_PELRIMEXDemo", Constants.Config.PostgreSQLEQQDemoProceduresScriptFile);
                    // The procedures script has {0} replaced by the server name and runs on
                    // PELRIMEXDemo; it is skipped when the database or the file is missing.
                    if (pgDa.IsExistPELRIMEXDemo(PostgresConnection(pg, Constants.PostgresDatabase)) && File.Exists(pgDemoProcedures))
                        pgDa.RunScriptFile(string.Format(File.ReadAllText(pgDemoProcedures), pg.txtPostgreServer), PostgresConnection(pg, Constants.PelrimexDemo));
                    Info("Executing scripts to upgrade to the latest version...");
                    string eqquery = PostgresConnection(pg, Constants.Eqquery);
                    // The upgrade scripts come from every subfolder of the PostgreSQL upgrade
                    // folder, and the EQQuery connection is passed so they can reach it.
                    upgraded = new ValraRiaPostgreSQL(_common, _notifier).ExecutePostgreSQLScriptsToUpgrade(
                        _common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.PostgreSQL)), pgDa, pg, eqquery);
                    if (upgraded)
                        pgDa.UpdateVersion(version, eqquery + "CommandTimeout=30;");
                    break;
                case Constants.DBSystemName.MySQL:
                    var my = models.mySQLModel;
                    var myDa = new MySQLDataAccess(Helper.GetMySQLConnectionString(my.txtMySQLHostName, my.txtMySQLPort, Constants.SysDatabase, my.txtMySQLUserName, my.txtMySQLPass), _window, false);
                    var mySql = new ValraRiaMySQL(_common, _notifier);
                    // An existing PELRIMEXDemo gets its procedures script again (its tables stay).
                    if (myDa.IsExistPELRIMEXDemo())
                        mySql.ExecuteScript(Path.Combine(_common.MakeValidScriptFolderPath(Constants.DBSystemName.MySQL), "1_PELRIMEXDemo", "2_PELRIMEXDemo_Procedures.sql"), myDa);
                    Info("Executing scripts to upgrade to the latest version...");
                    // MySQL upgrade scripts run through the system-database connection, and the
                    // version is written only on success.
                    upgraded = mySql.ExecuteMySqlScriptsToUpgrade(_common.GetAllSubFoldersInParentFolder(_common.MakeValidUpgradeScriptFolderPath(Constants.DBSystemName.MySQL)), myDa);
                    if (upgraded)
                        mySql.UpdateInstalledVersion(myDa, version);
                    break;
                default:
                    upgraded = UpgradeSQLServer(models.sQLServerModel, version);
                    break;
            }
            // Any failure in the branch stops here, before the web folder is touched.
            if (!upgraded)
                return Fail("Executing scripts to upgrade to the latest version: FAILED");

            CopyControlFolder();
            if (profile.SystemDatabaseType == Constants.DBSystemName.MSSQL)
                ReExportSQLServerCertificate(models.sQLServerModel);

            // The old web folder contents are removed before the new package is copied over them.
            _common.DeleteFolderBeforeUpgrade(_config.WebRootFolder);
            if (!CopyWebAndChangeConnectionString(profile.SystemDatabaseType, models, _config.WebRootFolder, _notifier))
                return Fail("Copying web and change connection string: FAILED");
            // Upgrade mode keeps the existing site and only rebinds it.
            if (!DeployWebsite(true))
                return false;
            SaveToProfile(models, version);
            Info("Done upgrading.");
            return true;
        }

        /// <summary>
        /// Removes the databases using the profile's stored credentials, then the profile, the IIS
        /// site and its folder, and the control folder.
        /// </summary>
        public bool Uninstall()
        {
            InstalledProfile profile = FindProfile();
            if (profile == null)
                return Fail(Properties.Resources.I006_NotYetInstalled);
            Info("Uninstalling...");
            ValraRiaModels models = BuildModels();
            bool removed;
            switch (profile.SystemDatabaseType)
            {
                case Constants.DBSystemName.PostgreSQL:
                    var pg = models.postgreModel;
                    // The PostgreSQL model takes the server, port and user from the profile, not
                    // from the configuration.
                    pg.txtPostgreServer = profile.ServerHostName;
                    pg.txtPostgrePort = profile.Port.ToString();
                    pg.txtPostgreUser = profile.ServerAdminUser;
                    // This postgres connection uses the profile's stored admin password.
                    string postgres = Helper.GetPostgreSQLConnectionString(profile.ServerHostName, profile.Port.ToString(), Constants.PostgresDatabase, profile.ServerAdminUser, profile.ServerAdminUserPwd);
                    removed = new ValraRiaPostgreSQL(_common, _notifier).ExecutePostgreSQLScriptsToUninstall(
                        new PostgreSQLDataAccess(postgres, _window, false), pg, _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.PostgreSQL), profile, postgres);
                    // Releases pooled Npgsql connections after the databases are dropped.
                    NpgsqlConnection.ClearAllPools();
                    break;
                case Constants.DBSystemName.MySQL:
                    var myDa = new MySQLDataAccess(Helper.GetMySQLConnectionString(profile.ServerHostName, profile.Port.ToString(), Constants.SysDatabase, profile.ServerAdminUser, profile.ServerAdminUserPwd), _window, false);
                    removed = new ValraRiaMySQL(_common, _notifier).ExecuteMySQLScriptsToUninstall(myDa, _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.MySQL), profile.ServerHostName);
                    break;
                default:
                    var sqlDa = new SQLServerDataAccess(Helper.GetConnectionString(profile.ServerHostName, Constants.MasterDatabase, profile.ServerAdminUser, profile.ServerAdminUserPwd, 60), _window, false);
                    // The steps are joined with &&, so the first one that fails skips the drops
                    // after it and leaves removed false.
                    removed = new ValraRiaSQLServer(_common, _notifier).ExecuteScriptsToUninstall(sqlDa, _common.MakeValidUninstallScriptFolderPath(Constants.DBSystemName.MSSQL))
                              && sqlDa.DropEQQueryDatabase() && sqlDa.DropDatabaseAndPELRIMEXLoginUser() && sqlDa.DropUserAndCertOnClientDb();
                    break;
            }
            // A database failure leaves the profile, site and folders in place.
            if (!removed)
                return Fail(Properties.Resources.E014_UninstallFail);

            Info("Removing installer profile in registry...");
            _common.RemoveProfile(profile.UniqueProfileName);

            using (var serverManager = new Microsoft.Web.Administration.ServerManager())
            {
                // The physical path is read while the site still exists, since RemoveWebsite below
                // deletes it; a missing site gives a null path.
                var site = serverManager.Sites[profile.SiteName];
                string sitePath = site?.Applications[0].VirtualDirectories["/"].PhysicalPath;
                if (site != null)
                {
                    Info("Removing website from IIS...");
                    _common.RemoveWebsite(profile.SiteName, true);
                }
                if (!string.IsNullOrEmpty(sitePath) && Directory.Exists(sitePath))
                {
                    Info("Deleting web folder...");
                    // CheckAndKill is called on this file in the site's bin folder before the
                    // folder is deleted.
                    Helper.CheckAndKill(Path.Combine(sitePath, "bin", "rlmez1203.dll"));
                    Directory.Delete(sitePath, true);
                }
            }
            // Only the PELRIMEXControl folder under the stored location is deleted, and only when
            // the location is set and the folder exists.
            string controlFolder = Path.Combine(profile.LocationPELRIMEXControlFolder ?? string.Empty, Constants.PELRIMEXControlFolder);
            if (!string.IsNullOrEmpty(profile.LocationPELRIMEXControlFolder) && Directory.Exists(controlFolder))
            {
                Info("Deleting PELRIMEXControl folder...");
                Directory.Delete(controlFolder, true);
            }
            Info("Done uninstalling.");
            return true;
        }

        #endregion
    }
}
