/*
 * Drives the utility's forms against the shared profile, site folder and MariaDB that
 * UtilityEnvironment sets up. Button tests go through UtilityEnvironment.Click, which opens
 * frmMain, clicks the button and collects the message box texts. Confirmations in those boxes are
 * answered Yes. The licence tests first put MadeUpLicense at LicenseFile, and the database tests
 * create their own objects and drop them afterwards. These tests change shared state, so they
 * depend on the assembly-wide setting that runs tests one at a time.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace PELRIMEXUtility.Tests
{
    /// <summary>
    /// The utility's jobs through frmMain's buttons on an installed MariaDB profile (U2, U3, U6),
    /// the licence check the install and from-file buttons run (U1, U4), and the scripts window (U5).
    /// </summary>
    public class UtilityJobTests
    {
        [Fact]
        public void MadeUpLicenceIsRefused()
        {
            using (var form = UtilityEnvironment.NewMain())
            {
                // GetLicenseStatus checks licence text passed in directly, with no file involved.
                var status = form.GetLicenseStatus(UtilityEnvironment.MadeUpLicense);

                Assert.False(status.IsValid);
                Assert.False(status.IsExisted);
                // The test expects -1 for a licence that is refused.
                Assert.Equal(-1, status.DaysBeforeExpired);
                Assert.Contains("The license signature is not valid.", status.ErrorMsg);
            }
        }

        [Fact]
        public void TextThatIsNotALicenceIsRefused()
        {
            using (var form = UtilityEnvironment.NewMain())
            {
                // Text that is not XML makes GetLicenseStatus throw rather than return a refused
                // status.
                Assert.Throws<XmlException>(() => form.GetLicenseStatus("not a licence"));
            }
        }

        [Fact]
        public void StatusOnMachineReportsAnInstalledMadeUpLicenceAsNotValid()
        {
            // The environment creates only the site folder, so the License subfolder has to be
            // made before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(UtilityEnvironment.LicenseFile));
            File.WriteAllText(UtilityEnvironment.LicenseFile, UtilityEnvironment.MadeUpLicense);

            var messages = UtilityEnvironment.Click("btnCheckLicenseStatusMachine");

            // Only the start is checked, since the message may go on after the failure detail.
            Assert.StartsWith("License is not valid. Detail: The license signature is not valid.", Assert.Single(messages));
        }

        [Fact]
        public void RemoveDeletesTheInstalledLicence()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UtilityEnvironment.LicenseFile));
            File.WriteAllText(UtilityEnvironment.LicenseFile, UtilityEnvironment.MadeUpLicense);

            var messages = UtilityEnvironment.Click("btnRemoveLicense");

            Assert.False(File.Exists(UtilityEnvironment.LicenseFile));
            // The order matters: first the confirmation, which Answering accepts with Yes, then
            // the success message; without the Yes no file would be removed.
            Assert.Equal(new[] { "Are you sure you want to remove the license from this machine?", "The license has been removed successfully." }, messages);
        }

        [Fact]
        public void RunScriptsRunsEachScriptAndCountsTheOneThatFails()
        {
            string folder = Path.Combine(UtilityEnvironment.Root, "bundle");
            Directory.CreateDirectory(folder);
            // The first script drops any table left over from an earlier run before creating it
            // again.
            File.WriteAllText(Path.Combine(folder, "1_Create.sql"), "DROP TABLE IF EXISTS tQQUtilityTestRun; CREATE TABLE tQQUtilityTestRun (Id INT PRIMARY KEY); INSERT INTO tQQUtilityTestRun VALUES (1);");
            // Fails at run time because the table it inserts into is never created.
            File.WriteAllText(Path.Combine(folder, "2_Broken.sql"), "INSERT INTO tQQUtilityTestMissing VALUES (1);");
            // The scripts run against EQQuery, so the database must exist before they do.
            UtilityEnvironment.ExecuteMySql("CREATE DATABASE IF NOT EXISTS EQQuery;");

            using (var form = UtilityEnvironment.NewMain())
            using (var scripts = new frmRunScripts { Owner = form })
            {
                int failed = 0;
                // RunScripts is wrapped in Answering in case it shows message boxes; its return
                // value is the number of scripts that failed.
                UtilityEnvironment.Answering(() => failed = scripts.RunScripts("EQQuery", new[] { Path.Combine(folder, "1_Create.sql"), Path.Combine(folder, "2_Broken.sql") }));

                Assert.Equal(1, failed);
                // A count of 1 shows that the first script's row was kept even though the next
                // script failed.
                Assert.Equal(1L, Convert.ToInt64(UtilityEnvironment.QueryMySql("SELECT COUNT(*) FROM EQQuery.tQQUtilityTestRun")));
            }
            UtilityEnvironment.ExecuteMySql("DROP TABLE EQQuery.tQQUtilityTestRun;");
        }

        [Fact]
        public void AfterRestoreDatabasesRedefinesTheRoutinesAndPointsWebConfigAtTheControlFolder()
        {
            // The key as the installer's web package spells it, beside the site's other settings.
            File.WriteAllText(Path.Combine(UtilityEnvironment.SiteFolder, "Web.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n    <add key=\"owin:AppStartup\" value=\"WelveRio.Startup, WelveRio\" />\n    <add key=\"PELRIMEXControlFolder\" />\n  </appSettings>\n</configuration>\n");
            // ExecuteMySql uses $$ as the statement delimiter, so the semicolon inside the
            // procedure body stays part of one CREATE PROCEDURE statement; the login and the
            // definer are set up bound to localhost.
            UtilityEnvironment.ExecuteMySql(
                "CREATE DATABASE IF NOT EXISTS EQQuery;" +
                "CREATE USER IF NOT EXISTS 'PELRIMEXLogin'@'localhost' IDENTIFIED BY 'Restored#Login1';" +
                "DROP PROCEDURE IF EXISTS eqquery.pQQUtilityTestRestored;" +
                "CREATE DEFINER=`PELRIMEXLogin`@`localhost` PROCEDURE eqquery.pQQUtilityTestRestored(IN pId INT) BEGIN SELECT pId AS Id; END$$");

            var messages = UtilityEnvironment.Click("btnAfterRestoreDatabase");

            Assert.Equal(new[] { "Processing finished." }, messages);
            // After the button runs, the routine's definer must be the login with the any-host '%'
            // form.
            Assert.Equal("PELRIMEXLogin@%", UtilityEnvironment.QueryMySql("SELECT definer FROM information_schema.routines WHERE routine_schema = 'eqquery' AND routine_name = 'pQQUtilityTestRestored'"));
            // The test expects that no entry for the login remains tied to a specific host.
            Assert.Equal(0L, Convert.ToInt64(UtilityEnvironment.QueryMySql("SELECT COUNT(*) FROM mysql.user WHERE User = 'PELRIMEXLogin' AND Host <> '%'")));
            string webConfig = File.ReadAllText(Path.Combine(UtilityEnvironment.SiteFolder, "Web.config"));
            // The empty key is given ControlFolder plus "/PELRIMEXControl/Certificate" as its
            // value.
            Assert.Contains($"<add key=\"PELRIMEXControlFolder\" value=\"{UtilityEnvironment.ControlFolder}/PELRIMEXControl/Certificate\" />", webConfig);
            // The other settings in Web.config must come through untouched.
            Assert.Contains("<add key=\"owin:AppStartup\" value=\"WelveRio.Startup, WelveRio\" />", webConfig);
            UtilityEnvironment.ExecuteMySql("DROP PROCEDURE eqquery.pQQUtilityTestRestored;");
        }

        [Fact]
        public void AfterRestoreDatabasesWithAWrongAdminPasswordChangesNothing()
        {
            // This Web.config spells the key in a different case and already has a value, which
            // the test expects to stay as it is.
            File.WriteAllText(Path.Combine(UtilityEnvironment.SiteFolder, "Web.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n    <add key=\"PelrimexControlFolder\" value=\"C:/PELRIMEX/PELRIMEXControl/Certificate\" />\n  </appSettings>\n</configuration>\n");
            // The profile stores the wrong admin password encrypted the same way the installer
            // does, so the utility's connection fails.
            UtilityEnvironment.WriteProfile("not the admin password");
            try
            {
                var messages = UtilityEnvironment.Click("btnAfterRestoreDatabase");

                // A failed connection still ends with "Processing finished." as the second
                // message.
                Assert.Equal(new[] { "Connect to SQL Server failed.", "Processing finished." }, messages);
                Assert.Contains("value=\"C:/PELRIMEX/PELRIMEXControl/Certificate\"", File.ReadAllText(Path.Combine(UtilityEnvironment.SiteFolder, "Web.config")));
            }
            finally
            {
                // Runs even if an assertion fails, because later tests share this registry profile
                // and need the real password.
                UtilityEnvironment.WriteProfile();
            }
        }
    }
}
