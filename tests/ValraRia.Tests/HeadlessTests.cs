/*
 * Exercises the headless install runner, once in process and otherwise as the typed command on a
 * JSON configuration file. The results are then checked directly in PostgreSQL or MariaDB, in IIS
 * through ServerManager, in the registry profiles, on disk, and by starting the back end from the
 * installed folder. PostgreSQL and MariaDB build each database's configuration from environment
 * values. The scalar helpers reuse those configurations' administrator logins. The install,
 * upgrade and uninstall tests are ordered sequences in which each step relies on the state the
 * previous one left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.Web.Administration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Npgsql;
using ValraRia.Headless;
using ValraRia.Model;
using Xunit;

namespace ValraRia.Tests
{
    public class HeadlessTests
    {
        /// <summary>
        /// logs.Add is the runner's log sink, so every entry it writes ends up in the list for the
        /// assertions.
        /// </summary>
        private static int Run(HeadlessConfig config, List<Log> logs) => HeadlessRunner.Run(config, logs.Add);

        /// <summary>The typed command "ValraRia.exe --headless file" under the same runtime: its exit code and output.</summary>
        private static (int ExitCode, string Output) RunCommand(string configFile)
        {
            // The executable is taken from the test run's own output folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValraRia.exe");
            // Both paths are quoted so that folders with spaces stay single arguments.
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\" --headless \"" + configFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to its
                // end. This way a full error pipe cannot stall the child while the test waits on
                // output.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output and error are joined only to serve as the failure message.
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>Writes the configuration to a JSON file and runs the command on it; the run must succeed.</summary>
        private static void Succeeds(HeadlessConfig config)
        {
            // The file name comes from SiteName and Mode, so a site "X" in mode "upgrade" writes
            // X-upgrade.json. Repeating a mode for the same site rewrites the same file.
            string file = Path.Combine(Path.GetTempPath(), "valraria-tests", config.SiteName + "-" + config.Mode + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(config, Formatting.Indented));
            var (exitCode, output) = RunCommand(file);
            Assert.True(exitCode == 0, output);
        }

        /// <summary>A mode the runner does not know is refused before anything runs.</summary>
        [Fact]
        public void Unknown_mode_is_refused()
        {
            var logs = new List<Log>();
            // "reinstall" is not an accepted mode: the runner returns exit code 2 and logs an
            // Error whose text contains "Mode must be".
            Assert.Equal(2, Run(new HeadlessConfig { Mode = "reinstall" }, logs));
            Assert.Contains(logs, l => l.LogType == LogType.Error && l.LogText.Contains("Mode must be"));
        }

        /// <summary>
        /// The server, port and admin login come from the environment, and int.Parse throws if the
        /// port variable is missing or not a number. Passing null as version leaves Version unset,
        /// which the upgrade steps use so that the package's own build is taken.
        /// </summary>
        private static HeadlessConfig PostgreSQL(string mode, string version = "5-2-118") => new HeadlessConfig
        {
            Mode = mode,
            DbType = "postgresql",
            PostgreServer = TestEnvironment.Get("PELRIMEX_PG_HOST"),
            PostgrePort = int.Parse(TestEnvironment.Get("PELRIMEX_PG_PORT")),
            PostgreAdminUser = TestEnvironment.Get("PELRIMEX_PG_USER"),
            PostgreAdminPassword = TestEnvironment.Get("PELRIMEX_PG_PASSWORD"),
            PostgrePelrimexLoginPassword = "Login#Pass1",
            PostgreDemoOnly = true,
            PelrimexControlFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "pg-control"),
            Version = version,
            SiteName = "PELRIMEX_PgTest",
            WebRootFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "pg-site"),
            Bindings = new List<HeadlessSiteBinding> { new HeadlessSiteBinding { BindingType = "http", IpAddress = "*", Port = 8091 } }
        };

        /// <summary>
        /// The site name, folders and binding port (8092 against 8091) differ from the PostgreSQL
        /// configuration, so the two installs never share an IIS site, folder or port.
        /// </summary>
        private static HeadlessConfig MariaDB(string mode, string version = "5-2-118") => new HeadlessConfig
        {
            Mode = mode,
            DbType = "mysql",
            MySqlServer = TestEnvironment.Get("PELRIMEX_MY_HOST"),
            MySqlPort = int.Parse(TestEnvironment.Get("PELRIMEX_MY_PORT")),
            MySqlAdminUser = TestEnvironment.Get("PELRIMEX_MY_USER"),
            MySqlAdminPassword = TestEnvironment.Get("PELRIMEX_MY_PASSWORD"),
            // A backslash is an escape in MariaDB's quoted text: the login must still get this password.
            MySqlPelrimexLoginPassword = @"Login\Pass#1",
            MySqlDemoOnly = true,
            PelrimexAdminEmail = "administrator@pelrimex.test",
            PelrimexAdminPassword = "Admin#Pass1",
            PelrimexControlFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "my-control"),
            Version = version,
            SiteName = "PELRIMEX_MyTest",
            WebRootFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "my-site"),
            Bindings = new List<HeadlessSiteBinding> { new HeadlessSiteBinding { BindingType = "http", IpAddress = "*", Port = 8092 } }
        };

        /// <summary>The command refuses a configuration file with a key HeadlessConfig does not have (a typo is not ignored).</summary>
        [Fact]
        public void Headless_command_refuses_an_unknown_key()
        {
            // "PostgresPort" is a misspelling of the PostgrePort property. The command must exit
            // with 2 and name the unknown key in its output.
            string file = Path.Combine(TestEnvironment.TempFolder("unknown-key"), "config.json");
            File.WriteAllText(file, "{ \"Mode\": \"install\", \"DbType\": \"postgresql\", \"PostgresPort\": 5432 }");
            var (exitCode, output) = RunCommand(file);
            Assert.Equal(2, exitCode);
            Assert.Contains("PostgresPort", output);
        }

        /// <summary>
        /// I2-I5 on PostgreSQL through the headless command: install build 118 (databases, role,
        /// Web.config, site, profile; a build-118 schema has no index on ExpiresDate), twice; upgrade
        /// without Version takes the package's build, 119, and runs the 3_Upgrade/5-2-119 scripts
        /// once (a second upgrade does not run them again); uninstall removes the databases, the
        /// role, the site, its folder and the profile.
        /// </summary>
        [Fact]
        public void Headless_install_upgrade_and_uninstall_on_PostgreSQL()
        {
            // Both database sequences start with TestEnvironment.Prepare, before any command runs.
            TestEnvironment.Prepare();
            Succeeds(PostgreSQL("install"));
            // The Web.config the install wrote must contain the PostgreSQL connection string name.
            Assert.Contains("PostgreSQLEQQueryEntities", File.ReadAllText(Path.Combine(PostgreSQL("install").WebRootFolder, "Web.config")));
            InstalledSiteAnswers(PostgreSQL("install").WebRootFolder);
            using (var iis = new ServerManager())
                Assert.NotNull(iis.Sites["PELRIMEX_PgTest"]);
            Assert.Contains(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_PgTest");
            // A second install over the first succeeds; PELRIMEXLogin owns EQQuery, not the maintenance database.
            Succeeds(PostgreSQL("install"));
            // datdba is the owner of each database in pg_database; pg_get_userbyid turns it into
            // the role name.
            Assert.Equal("PELRIMEXLogin", PostgreSQLScalar("postgres", "SELECT pg_get_userbyid(datdba)::text FROM pg_database WHERE datname = 'EQQuery'"));
            Assert.NotEqual("PELRIMEXLogin", PostgreSQLScalar("postgres", "SELECT pg_get_userbyid(datdba)::text FROM pg_database WHERE datname = 'postgres'"));

            // Dropping the index makes the build-119 upgrade scripts observable: only they create
            // it again.
            PostgreSQLScalar("EQQuery", "DROP INDEX \"IX_tQQBackgroundJob_ExpiresDate\"");
            // null Version means the upgrade takes the package's build, checked next as "5-2-119"
            // in the control table.
            Succeeds(PostgreSQL("upgrade", null));
            Assert.Equal("5-2-119", PostgreSQLScalar("EQQuery", "SELECT \"InstalledBuildLevel\" FROM public.\"tQQControl\" WHERE \"IsDefault\""));
            Assert.Equal("5.2 Build 119", HeadlessRunner.LoadProfilesFromRegistry().Single(p => p.SiteName == "PELRIMEX_PgTest").AppVersion);
            // count(*) comes back from Npgsql as a boxed long, so the expected value is written 1L
            // for Assert.Equal to match.
            Assert.Equal(1L, PostgreSQLScalar("EQQuery", "SELECT count(*) FROM pg_indexes WHERE indexname = 'IX_tQQBackgroundJob_ExpiresDate'"));
            PostgreSQLScalar("EQQuery", "DROP INDEX \"IX_tQQBackgroundJob_ExpiresDate\"");
            // A second upgrade at the same build must not run the scripts again, so the index
            // dropped just before stays absent (0).
            Succeeds(PostgreSQL("upgrade", null));
            Assert.Equal(0L, PostgreSQLScalar("EQQuery", "SELECT count(*) FROM pg_indexes WHERE indexname = 'IX_tQQBackgroundJob_ExpiresDate'"));

            // The uninstall must remove the IIS site, the registry profile, the web root folder,
            // both databases and the login role.
            Succeeds(PostgreSQL("uninstall"));
            using (var iis = new ServerManager())
                Assert.Null(iis.Sites["PELRIMEX_PgTest"]);
            Assert.DoesNotContain(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_PgTest");
            Assert.False(Directory.Exists(PostgreSQL("install").WebRootFolder));
            Assert.Equal(0L, PostgreSQLScalar("postgres", "SELECT count(*) FROM pg_database WHERE datname IN ('EQQuery','PELRIMEXDemo')"));
            Assert.Equal(0L, PostgreSQLScalar("postgres", "SELECT count(*) FROM pg_roles WHERE rolname = 'PELRIMEXLogin'"));
        }

        /// <summary>I2-I5 on MariaDB through the headless command: install build 118, upgrade without Version to the package's 119 (its script folder runs), uninstall.</summary>
        [Fact]
        public void Headless_install_upgrade_and_uninstall_on_MariaDB()
        {
            TestEnvironment.Prepare();
            Succeeds(MariaDB("install"));
            Assert.Contains("MySQLEQQueryEntities", File.ReadAllText(Path.Combine(MariaDB("install").WebRootFolder, "Web.config")));
            // The administrator takes the e-mail and password given to the install (an Identity v2 hash).
            Assert.Equal("administrator@pelrimex.test", MariaDBScalar("SELECT Email FROM eqquery.tqqaspnetusers WHERE UserName = 'admin'"));
            // Identity v2 password hashes are 49 bytes: a 0 format marker, a 16-byte salt and a
            // 32-byte subkey.
            byte[] hash = Convert.FromBase64String((string)MariaDBScalar("SELECT PasswordHash FROM eqquery.tqqaspnetusers WHERE UserName = 'admin'"));
            Assert.True(hash.Length == 49 && hash[0] == 0);
            InstalledSiteAnswers(MariaDB("install").WebRootFolder);
            using (var iis = new ServerManager())
                Assert.NotNull(iis.Sites["PELRIMEX_MyTest"]);

            // Only one upgrade runs on MariaDB, so the test checks just that the index is created
            // again.
            MariaDBScalar("DROP INDEX IX_tqqbackgroundjob_ExpiresDate ON eqquery.tqqbackgroundjob");
            Succeeds(MariaDB("upgrade", null));
            Assert.Equal("5-2-119", MariaDBScalar("SELECT InstalledBuildLevel FROM EQQuery.tqqcontrol WHERE IsDefault = 1"));
            Assert.Equal("5.2 Build 119", HeadlessRunner.LoadProfilesFromRegistry().Single(p => p.SiteName == "PELRIMEX_MyTest").AppVersion);
            // Convert.ToInt64 turns whatever integer type the MySQL driver returns for count(*)
            // into a long for the comparison.
            Assert.Equal(1L, Convert.ToInt64(MariaDBScalar("SELECT count(*) FROM information_schema.statistics WHERE table_schema = 'eqquery' AND index_name = 'IX_tqqbackgroundjob_ExpiresDate'")));

            Succeeds(MariaDB("uninstall"));
            using (var iis = new ServerManager())
                Assert.Null(iis.Sites["PELRIMEX_MyTest"]);
            Assert.DoesNotContain(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_MyTest");
            Assert.False(Directory.Exists(MariaDB("install").WebRootFolder));
            // The schema names are compared in lower case, as they appear in information_schema.
            Assert.Equal(0L, Convert.ToInt64(MariaDBScalar("SELECT count(*) FROM information_schema.schemata WHERE schema_name IN ('eqquery','pelrimexdemo')")));
        }

        /// <summary>The back end served from the installed site folder, with the Web.config the install wrote, lists the databases.</summary>
        private static void InstalledSiteAnswers(string webRootFolder)
        {
            string script = Path.Combine(SqlServerScriptTests.RepositoryRoot(), "scripts", "start-backend.sh");
            RunScript(script, "site \"" + webRootFolder + "\"");
            // try/finally runs "stop" even when an assertion fails, so the back end is not left
            // holding its port for the next test.
            try
            {
                using (var client = new HttpClient())
                {
                    // .Result blocks on the call, so the helper stays synchronous like the rest of
                    // the class.
                    HttpResponseMessage response = client.GetAsync("http://127.0.0.1:8081/api/v1/Database/GetDatabases").Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                    Assert.Contains("PELRIMEXDemo", body);
                }
            }
            finally
            {
                RunScript(script, "stop");
            }
        }

        private static void RunScript(string script, string arguments)
        {
            // The script runs through "sh" with its path quoted, and must exit with 0.
            var start = new ProcessStartInfo("sh", "\"" + script + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // Both streams are joined only for the failure message.
                string output = process.StandardOutput.ReadToEndAsync().Result + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, script + " " + arguments + ":\n" + output);
            }
        }

        /// <summary>
        /// The credentials come from the PostgreSQL "install" configuration whatever mode is being
        /// tested. Pooling=false makes disposal close the connection for real, so nothing stays
        /// connected to a database the uninstall later drops.
        /// </summary>
        internal static object PostgreSQLScalar(string database, string sql)
        {
            var admin = PostgreSQL("install");
            using (var connection = new NpgsqlConnection($"Host={admin.PostgreServer};Port={admin.PostgrePort};Database={database};Username={admin.PostgreAdminUser};Password={admin.PostgreAdminPassword};Pooling=false"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The connection names no database, so every statement passed in must qualify its tables
        /// with a schema.
        /// </summary>
        private static object MariaDBScalar(string sql)
        {
            var admin = MariaDB("install");
            using (var connection = new MySqlConnection($"Server={admin.MySqlServer};Port={admin.MySqlPort};Uid={admin.MySqlAdminUser};Pwd={admin.MySqlAdminPassword};Pooling=false"))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }
    }
}
