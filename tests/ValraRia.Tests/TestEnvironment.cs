using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValraRia.Model;
using Xunit;

// The tests share the database servers (EQQuery and PELRIMEXDemo have fixed names), the registry
// profile (an install keeps only its own) and the wizard's InstallerState: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraRia.Tests
{
    /// <summary>
    /// What the tests share: the private database instances' settings (written by
    /// scripts/start-databases.sh to $PELRIMEX_DB_DIR/env), a private IIS stand-in folder and a
    /// web package beside the test assembly, and a notifier that records what it is told.
    /// </summary>
    internal static class TestEnvironment
    {
        private static readonly Lazy<Dictionary<string, string>> Settings = new Lazy<Dictionary<string, string>>(() =>
        {
            string dir = Environment.GetEnvironmentVariable("PELRIMEX_DB_DIR") ?? "/tmp/pelrimex-db";
            return File.ReadAllLines(Path.Combine(dir, "env"))
                .Where(l => l.Contains("="))
                .Select(l => l.Split(new[] { '=' }, 2))
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1].Trim('\''));
        });

        public static string Get(string key) => Settings.Value[key];

        public static string TempFolder(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "valraria-tests", name);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>An IIS stand-in store of the tests' own, and a web package when the back end's is not laid out.</summary>
        public static void Prepare()
        {
            Environment.SetEnvironmentVariable("IIS_STANDIN_FOLDER", Path.Combine(Path.GetTempPath(), "valraria-tests-iis"));
            string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPackage", "1_Package", "QuickQuery");
            Directory.CreateDirectory(package);
            string webConfig = Path.Combine(package, "Web.config");
            if (!File.Exists(webConfig))
                File.WriteAllText(webConfig, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings><add key=\"PELRIMEXVersion\" value=\"5-2-118\" /></appSettings>\n  <connectionStrings />\n</configuration>\n");
        }
    }

    internal sealed class RecordingNotifier : IUserNotifier
    {
        public List<string> Messages { get; } = new List<string>();

        public DialogResult AskYesNo(string message, string title, MessageBoxIcon icon, bool isMetroUI = false) => DialogResult.Yes;

        public DialogResult AskYesNoCancel(string message, string title, MessageBoxIcon icon, bool isMetroUI = false) => DialogResult.Yes;

        public void ShowMessage(string message, string title, MessageBoxIcon icon, bool isMetroUI = false) => Messages.Add(message);

        public void UpdateLogs(Log log, bool doClean = false) => Messages.Add(log?.LogText);
    }
}
