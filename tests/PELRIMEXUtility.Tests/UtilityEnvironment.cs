using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using ValraRia.Model;
using Xunit;

// The tests share one registry profile, one site folder and the MariaDB instance: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELRIMEXUtility.Tests
{
    /// <summary>
    /// An installed profile as the installer leaves it, in the tests' own places: Mono's registry
    /// (MONO_REGISTRY_PATH) and the IIS stand-in folder under the temp folder, a site folder with its
    /// Web.config, and the MariaDB instance of scripts/start-databases.sh ($PELRIMEX_DB_DIR/env).
    /// </summary>
    internal static class UtilityEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelrimexutility-tests");
        public static readonly string ControlFolder = Path.Combine(Root, "PELRIMEX");
        public static readonly string SiteFolder = Path.Combine(ControlFolder, "PELRIMEX_App");
        public static readonly string LicenseFile = Path.Combine(SiteFolder, "License", "License.lic");

        private static readonly Dictionary<string, string> Settings;

        static UtilityEnvironment()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("IIS_STANDIN_FOLDER", Path.Combine(Root, "iis"));
            string dir = Environment.GetEnvironmentVariable("PELRIMEX_DB_DIR") ?? "/tmp/pelrimex-db";
            Settings = File.ReadAllLines(Path.Combine(dir, "env")).Where(l => l.Contains("="))
                .Select(l => l.Split(new[] { '=' }, 2)).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1].Trim('\''));

            Directory.CreateDirectory(SiteFolder);
            Directory.CreateDirectory(Path.Combine(Root, "iis"));
            File.WriteAllText(Path.Combine(Root, "iis", "applicationHost.xml"),
                "<applicationHost><sites><site name=\"PELRIMEX_App\" id=\"1\"><application path=\"/\" applicationPool=\"PELRIMEX_App\">" +
                $"<virtualDirectory path=\"/\" physicalPath=\"{SiteFolder}\" /></application>" +
                "<bindings><binding protocol=\"http\" bindingInformation=\"*:8081:\" /></bindings></site></sites></applicationHost>");
            WriteProfile();
        }

        public static string MySqlConnectionString =>
            $"server={Settings["PELRIMEX_MY_HOST"]};port={Settings["PELRIMEX_MY_PORT"]};user id={Settings["PELRIMEX_MY_USER"]};password={Settings["PELRIMEX_MY_PASSWORD"]}";

        /// <summary>The registry profile of a MariaDB install, in the layout the installer saves.</summary>
        public static void WriteProfile(string adminPassword = null)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValraRia\InstalledProfile_Tests");
            key.SetValue("SystemDatabaseType", "MySQL");
            key.SetValue("Port", int.Parse(Settings["PELRIMEX_MY_PORT"]));
            key.SetValue("ServerHostName", Settings["PELRIMEX_MY_HOST"]);
            key.SetValue("ServerAdminUser", Settings["PELRIMEX_MY_USER"]);
            key.SetValue("ServerAdminUserPwdEncrypted", new InstalledProfile { ServerAdminUserPwd = adminPassword ?? Settings["PELRIMEX_MY_PASSWORD"] }.ServerAdminUserPwdEncrypted);
            key.SetValue("DatabaseName", "EQQuery");
            key.SetValue("DemoOnly", false);
            key.SetValue("LocationPELRIMEXControlFolder", ControlFolder);
            key.SetValue("SiteName", "PELRIMEX_App");
            key.SetValue("InstalledDate", DateTime.Now.ToString());
            key.SetValue("AppVersion", "5.2 Build 118");
            key.SetValue("IsSetupDBStandard", false);
            key.SetValue("PELRIMEXLoginPwdEncrypted", string.Empty);
        }

        public static void ExecuteMySql(string sql)
        {
            using (var connection = new MySqlConnection(MySqlConnectionString))
            {
                connection.Open();
                new MySqlScript(connection, sql) { Delimiter = "$$" }.Execute();
            }
        }

        public static object QueryMySql(string sql)
        {
            using (var connection = new MySqlConnection(MySqlConnectionString))
            {
                connection.Open();
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// A licence file as a licensor lays it out, with a signature no key of the vendor made.
        /// </summary>
        public const string MadeUpLicense =
            "<License><Id>2f0c6a57-0c3e-4a43-9a0e-5b6f0d1b7e21</Id><Type>Standard</Type>" +
            "<Expiration>Thu, 31 Dec 2099 00:00:00 GMT</Expiration><Quantity>1</Quantity>" +
            "<LicenseAttributes><Attribute name=\"mac\">00:11:22:33:44:55</Attribute></LicenseAttributes>" +
            "<Signature>MEUCIQDrY2hvc2VuIGJ5IG5vYm9keSBhdCBhbGwgaGVyZQIgbm90IGEgc2lnbmF0dXJlIGF0IGFsbA==</Signature></License>";

        /// <summary>frmMain as the program opens it, on the tests' profile.</summary>
        public static frmMain NewMain() => new frmMain();

        /// <summary>
        /// Opens frmMain and clicks the named button; returns the texts of the message boxes it showed.
        /// </summary>
        public static List<string> Click(string buttonName)
        {
            using (var form = NewMain())
            {
                form.Show();
                return Answering(() => ((Button)form.Controls.Find(buttonName, true)[0]).PerformClick());
            }
        }

        /// <summary>
        /// Runs the action while answering every message box it shows (Yes when asked, else OK);
        /// returns the texts of those message boxes.
        /// </summary>
        public static List<string> Answering(Action action)
        {
            var messages = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    messages.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                    var buttons = (MessageBoxButtons)open.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open);
                    open.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return messages;
        }
    }
}
