/*
 * Runs the installer without a window and reads existing installs back from the registry. Run
 * rejects a missing or invalid config, then builds an InstallEngine and calls the operation the
 * mode names. A single RelayNotifier carries every log line, prompt and PostgreSQL data-access
 * request from that engine back to the caller's action. LoadConfig and LoadProfilesFromRegistry
 * are independent helpers that callers use to build or pick a config before calling Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValraRia.DataAccess;
using ValraRia.Engine;
using ValraRia.Model;

namespace ValraRia.Headless
{
    /// <summary>
    /// Runs one install, upgrade or uninstall from a HeadlessConfig without a window: the wizard's
    /// last step and the headless command both come here. Every log line goes to onLog; prompts
    /// are answered Yes. The result is 0 on success, 1 when a step failed or an error was logged,
    /// 2 when the configuration itself is not usable.
    /// </summary>
    public static class HeadlessRunner
    {
        public static int Run(HeadlessConfig config, Action<Log> onLog)
        {
            // The notifier is built before the null check so that even a missing config is
            // reported through onLog.
            var notifier = new RelayNotifier(onLog);
            if (config == null)
            {
                notifier.UpdateLogs(new Log("No configuration was given.", LogType.Error));
                return 2;
            }
            // Mode and DbType are compared after trimming and lowercasing, so " Upgrade " is
            // accepted as upgrade.
            string configError = CheckConfig(config);
            if (configError != null)
            {
                notifier.UpdateLogs(new Log(configError, LogType.Error));
                return 2;
            }

            // The same notifier object fills all three parameters, so the engine's prompts, log
            // lines and data-access creation all pass through it.
            var engine = new InstallEngine(config, notifier, notifier, notifier);
            bool success;
            // Mode cannot be null here because CheckConfig rejected null, so the default branch is
            // only reached for "install".
            switch (config.Mode.Trim().ToLowerInvariant())
            {
                case "upgrade":
                    success = engine.Upgrade();
                    break;
                case "uninstall":
                    success = engine.Uninstall();
                    break;
                default:
                    success = engine.Install();
                    break;
            }
            // Both checks must pass: if the engine returns true but any Error line was logged
            // during the run, the result is still 1.
            return success && !notifier.HasErrors ? 0 : 1;
        }

        /// <summary>Reads a HeadlessConfig JSON file; unknown keys are an error, so a typo is not silently ignored.</summary>
        public static HeadlessConfig LoadConfig(string path)
        {
            // Reading or parsing errors are not caught here; an unknown key makes the deserializer
            // throw instead of returning a config.
            return JsonConvert.DeserializeObject<HeadlessConfig>(File.ReadAllText(path),
                new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
        }

        /// <summary>The reason the mode or database type cannot be run, or null.</summary>
        private static string CheckConfig(HeadlessConfig config)
        {
            // A null value counts as empty and is rejected, while the message quotes the value as
            // it was given.
            string mode = (config.Mode ?? string.Empty).Trim().ToLowerInvariant();
            if (mode != "install" && mode != "upgrade" && mode != "uninstall")
                return "Mode must be install, upgrade or uninstall (was '" + config.Mode + "').";
            string dbType = (config.DbType ?? string.Empty).Trim().ToLowerInvariant();
            if (dbType != "mssql" && dbType != "mysql" && dbType != "postgresql")
                return "DbType must be mssql, mysql or postgresql (was '" + config.DbType + "').";
            return null;
        }

        /// <summary>
        /// The installed profiles under HKLM\Software\ValraRia (the 32-bit view first), newest
        /// first, read the way the licence utility reads them; a profile that cannot be read is
        /// left out.
        /// </summary>
        public static List<InstalledProfile> LoadProfilesFromRegistry()
        {
            var profiles = new List<InstalledProfile>();
            // A failure outside a single profile, such as opening the root key, ends the scan and
            // returns whatever was collected so far.
            try
            {
                // If the 32-bit key exists, the plain SOFTWARE key is never read, even when the
                // 32-bit key has no profiles.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\" + Constants.AppNameReg)
                                          ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Constants.AppNameReg))
                {
                    if (root == null)
                        return profiles;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        try
                        {
                            // Any exception while reading one subkey drops only that profile; this
                            // includes a non-string value hitting a string cast, or a key that
                            // could not be opened.
                            using (RegistryKey key = root.OpenSubKey(name))
                            {
                                var profile = new InstalledProfile { UniqueProfileName = name };
                                // When both names are present, the SQLServer-prefixed value wins
                                // over the generic name.
                                profile.ServerHostName = (string)(key.GetValue("SQLServer") ?? key.GetValue("ServerHostName"));
                                profile.ServerAdminUser = (string)(key.GetValue("SQLServerUser") ?? key.GetValue("ServerAdminUser"));
                                profile.ServerAdminUserPwdEncrypted = (string)(key.GetValue("SQLServerUserPwdEncrypted") ?? key.GetValue("ServerAdminUserPwdEncrypted"));
                                // Port is left at its default when the value is absent;
                                // Convert.ToInt32 accepts a numeric string or a DWORD.
                                if (key.GetValue("Port") != null)
                                    profile.Port = Convert.ToInt32(key.GetValue("Port"));
                                profile.DatabaseName = (string)key.GetValue("DatabaseName");
                                profile.DemoOnly = Helper.ParseBoolFromString(Convert.ToString(key.GetValue("DemoOnly")));
                                profile.LocationPELRIMEXControlFolder = (string)key.GetValue("LocationPELRIMEXControlFolder");
                                profile.SiteName = (string)key.GetValue("SiteName");
                                profile.InstalledDate = (string)key.GetValue("InstalledDate");
                                profile.AppVersion = (string)key.GetValue("AppVersion");
                                profile.IsSetupDBStandard = Helper.ParseBoolFromString(Convert.ToString(key.GetValue("IsSetupDBStandard")));
                                profile.PELRIMEXLoginPwdEncrypted = (string)key.GetValue("PELRIMEXLoginPwdEncrypted");
                                profile.SeparateDbServer = Helper.ParseBoolFromString(Convert.ToString(key.GetValue("SeparateDbServer")));
                                profile.SeparateDbServerLocation = (string)key.GetValue("SeparateDbServerLocation");
                                // A missing value means MSSQL. Enum.Parse is case-sensitive and
                                // throws on an unknown name, which drops the profile.
                                object dbType = key.GetValue("SystemDatabaseType");
                                profile.SystemDatabaseType = dbType == null
                                    ? Constants.DBSystemName.MSSQL
                                    : (Constants.DBSystemName)Enum.Parse(typeof(Constants.DBSystemName), Convert.ToString(dbType));
                                profiles.Add(profile);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Sorting compares the stored InstalledDate text rather than parsed dates, so the
            // order is only chronological if the strings sort that way.
            return profiles.OrderByDescending(p => p.InstalledDate).ToList();
        }

        /// <summary>
        /// Hands every log line to the caller's action, counts the errors and answers every
        /// question Yes (the wizard asked its questions before the run).
        /// </summary>
        private sealed class RelayNotifier : IUserNotifier, IDataAccess, IWin32Window
        {
            /// <summary>
            /// May be null; UpdateLogs guards the call.
            /// </summary>
            private readonly Action<Log> _onLog;

            public RelayNotifier(Action<Log> onLog)
            {
                _onLog = onLog;
            }

            /// <summary>
            /// Once set, this flag is never cleared, so each run needs a fresh notifier to report
            /// its own errors.
            /// </summary>
            public bool HasErrors { get; private set; }

            /// <summary>No window: the data-access classes given this notifier as their window report to it.</summary>
            public IntPtr Handle => IntPtr.Zero;

            public void UpdateLogs(Log log, bool doClean = false)
            {
                // A call with doClean set is dropped entirely, neither passed on nor counted as an
                // error.
                if (log == null || doClean)
                    return;
                if (log.LogType == LogType.Error)
                    HasErrors = true;
                _onLog?.Invoke(log);
            }

            public DialogResult AskYesNo(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
            {
                // The question is logged with its automatic answer appended, so the transcript
                // shows what was chosen.
                UpdateLogs(new Log(message + " Yes."));
                return DialogResult.Yes;
            }

            public DialogResult AskYesNoCancel(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
            {
                // No and Cancel are never returned; both kinds of question get the same Yes.
                return AskYesNo(message, title, icon, isMetroUI);
            }

            public void ShowMessage(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
            {
                // Error and Hand icons become Error lines, and those set HasErrors, so an error
                // message box alone makes Run return 1.
                LogType type = icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Hand ? LogType.Error
                    : icon == MessageBoxIcon.Warning || icon == MessageBoxIcon.Exclamation ? LogType.Warning
                    : LogType.Info;
                UpdateLogs(new Log(message, type, null));
            }

            public PostgreSQLDataAccess CreatePostgreSQLDataAccess(string connectionString, bool isMetroUI)
            {
                // Passing this object makes the data access report its messages and prompts back
                // into the same relay.
                return new PostgreSQLDataAccess(connectionString, this, isMetroUI);
            }
        }
    }
}
