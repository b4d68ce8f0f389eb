using System.Collections.Generic;
using System.IO;
using Microsoft.Web.Administration;
using Npgsql;
using ValraRia.Headless;
using ValraRia.Model;
using Xunit;

namespace ValraRia.Tests
{
    public class HeadlessTests
    {
        private static int Run(HeadlessConfig config, List<Log> logs) => HeadlessRunner.Run(config, logs.Add);

        private static void Succeeds(HeadlessConfig config, List<Log> logs)
        {
            int result = Run(config, logs);
            Assert.True(result == 0, string.Join("\n", logs.ConvertAll(l => l.LogText)));
        }

        /// <summary>A mode the runner does not know is refused before anything runs.</summary>
        [Fact]
        public void Unknown_mode_is_refused()
        {
            var logs = new List<Log>();
            Assert.Equal(2, Run(new HeadlessConfig { Mode = "reinstall" }, logs));
            Assert.Contains(logs, l => l.LogType == LogType.Error && l.LogText.Contains("Mode must be"));
        }

        private static HeadlessConfig PostgreSQL(string mode) => new HeadlessConfig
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
            Version = "5-2-118",
            SiteName = "PELRIMEX_PgTest",
            WebRootFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "pg-site"),
            Bindings = new List<HeadlessSiteBinding> { new HeadlessSiteBinding { BindingType = "http", IpAddress = "*", Port = 8091 } }
        };

        private static HeadlessConfig MariaDB(string mode) => new HeadlessConfig
        {
            Mode = mode,
            DbType = "mysql",
            MySqlServer = TestEnvironment.Get("PELRIMEX_MY_HOST"),
            MySqlPort = int.Parse(TestEnvironment.Get("PELRIMEX_MY_PORT")),
            MySqlAdminUser = TestEnvironment.Get("PELRIMEX_MY_USER"),
            MySqlAdminPassword = TestEnvironment.Get("PELRIMEX_MY_PASSWORD"),
            MySqlPelrimexLoginPassword = "Login#Pass1",
            MySqlDemoOnly = true,
            PelrimexControlFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "my-control"),
            Version = "5-2-118",
            SiteName = "PELRIMEX_MyTest",
            WebRootFolder = Path.Combine(Path.GetTempPath(), "valraria-tests", "my-site"),
            Bindings = new List<HeadlessSiteBinding> { new HeadlessSiteBinding { BindingType = "http", IpAddress = "*", Port = 8092 } }
        };

        /// <summary>I2/I4/I5 on PostgreSQL: install creates the databases, Web.config, site and profile; uninstall removes them.</summary>
        [Fact]
        public void Headless_install_and_uninstall_on_PostgreSQL()
        {
            TestEnvironment.Prepare();
            var logs = new List<Log>();
            Succeeds(PostgreSQL("install"), logs);
            Assert.Contains("PostgreSQLEQQueryEntities", File.ReadAllText(Path.Combine(PostgreSQL("install").WebRootFolder, "Web.config")));
            using (var iis = new ServerManager())
                Assert.NotNull(iis.Sites["PELRIMEX_PgTest"]);
            Assert.Contains(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_PgTest");

            Succeeds(PostgreSQL("uninstall"), logs);
            using (var iis = new ServerManager())
                Assert.Null(iis.Sites["PELRIMEX_PgTest"]);
            Assert.DoesNotContain(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_PgTest");
            var admin = PostgreSQL("install");
            using (var connection = new NpgsqlConnection($"Host={admin.PostgreServer};Port={admin.PostgrePort};Database=postgres;Username={admin.PostgreAdminUser};Password={admin.PostgreAdminPassword}"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname IN ('EQQuery','PELRIMEXDemo')", connection))
                    Assert.Equal(0L, (long)command.ExecuteScalar());
            }
        }

        /// <summary>I2/I4/I5 on MariaDB: install creates the databases, Web.config, site and profile; uninstall removes them.</summary>
        [Fact]
        public void Headless_install_and_uninstall_on_MariaDB()
        {
            TestEnvironment.Prepare();
            var logs = new List<Log>();
            Succeeds(MariaDB("install"), logs);
            Assert.Contains("MySQLEQQueryEntities", File.ReadAllText(Path.Combine(MariaDB("install").WebRootFolder, "Web.config")));
            using (var iis = new ServerManager())
                Assert.NotNull(iis.Sites["PELRIMEX_MyTest"]);

            Succeeds(MariaDB("uninstall"), logs);
            using (var iis = new ServerManager())
                Assert.Null(iis.Sites["PELRIMEX_MyTest"]);
            Assert.DoesNotContain(HeadlessRunner.LoadProfilesFromRegistry(), p => p.SiteName == "PELRIMEX_MyTest");
            Assert.False(Directory.Exists(MariaDB("install").WebRootFolder));
        }
    }
}
