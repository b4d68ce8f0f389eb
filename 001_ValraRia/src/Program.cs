/*
 * Starts the installer either as the WinForms wizard or as a console run driven by a JSON
 * configuration file, and turns the outcome into the process exit code. Headless runs send every
 * log entry to a HeadlessNotifier built from the configured control folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using ValraRia.Headless;

namespace ValraRia
{
    internal static class Program
    {
        /// <summary>
        /// With no argument the setup wizard opens. "--headless &lt;config.json&gt;" runs the
        /// install, upgrade or uninstall of that HeadlessConfig file without a window and exits
        /// with HeadlessRunner's result (0 done, 1 failed, 2 bad arguments or configuration).
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frmWizard());
                return 0;
            }

            // Leading dashes and slashes are stripped and case is ignored, so --headless,
            // /Headless and -silent are all accepted; silent is an alias.
            string option = args[0].TrimStart('-', '/').ToLowerInvariant();
            // Exactly one path must follow the option; a missing or extra argument prints the
            // usage line and gives exit code 2.
            if ((option != "headless" && option != "silent") || args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ValraRia.exe [--headless <config.json>]");
                return 2;
            }
            return RunHeadless(args[1]);
        }

        private static int RunHeadless(string configPath)
        {
            HeadlessConfig config;
            // Only file, access and JSON errors become exit code 2; any other exception from
            // LoadConfig is not caught here.
            try
            {
                config = HeadlessRunner.LoadConfig(configPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Console.Error.WriteLine("[Error] Cannot read the configuration file '{0}': {1}", configPath, ex.Message);
                return 2;
            }
            // The null-conditional keeps a null config from throwing here; HeadlessRunner.Run
            // receives it as is.
            var notifier = new HeadlessNotifier(config?.PelrimexControlFolder);
            int result = HeadlessRunner.Run(config, log => notifier.UpdateLogs(log));
            Console.WriteLine(result == 0 ? "Done." : "Failed (exit code " + result + ").");
            return result;
        }
    }
}
