/*
 * Stands in for the interactive notifier when no user is present: every log is written to the
 * console colour-coded by type, with errors going to stderr and warnings and info to stdout. Error
 * texts are also collected so the caller can check HasErrors or read Errors once a run ends.
 * Prompts get Yes without waiting for input, and ShowMessage turns its icon into a log type and
 * goes through UpdateLogs, so error dialogs count as errors too.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValraRia.DataAccess;
using ValraRia.Model;

namespace ValraRia.Headless
{
    /// <summary>
    /// Non-interactive IUserNotifier for headless/silent mode.
    /// Routes log output to stdout/stderr. Auto-answers Yes to any dialog prompt.
    /// </summary>
    public class HeadlessNotifier : IUserNotifier, IDataAccess
    {
        /// <summary>
        /// Holds only each error's LogText, not its LogDetail, and is never cleared during the
        /// object's life.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        private readonly string _pelrimexControlFolder;

        public HeadlessNotifier(string pelrimexControlFolder = null)
        {
            _pelrimexControlFolder = pelrimexControlFolder;
        }

        /// <summary>Returns true if any error was logged via UpdateLogs.</summary>
        public bool HasErrors => _errors.Count > 0;

        /// <summary>All error messages collected.</summary>
        public IReadOnlyList<string> Errors => _errors.AsReadOnly();

        public void UpdateLogs(Log log, bool doClean = false)
        {
            // A doClean call writes nothing and leaves the collected errors untouched.
            if (doClean || log == null) return;

            // Saved here and put back after the switch, so the console colour after the call
            // matches the colour before it.
            ConsoleColor previousColor = Console.ForegroundColor;
            switch (log.LogType)
            {
                case LogType.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine("[Error] {0}", log.LogText);
                    if (!string.IsNullOrWhiteSpace(log.LogDetail))
                        Console.Error.WriteLine("        {0}", log.LogDetail);
                    _errors.Add(log.LogText);
                    break;

                case LogType.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[Warn]  {0}", log.LogText);
                    if (!string.IsNullOrWhiteSpace(log.LogDetail))
                        Console.WriteLine("        {0}", log.LogDetail);
                    break;

                default:
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("[Info]  {0}", log.LogText);
                    break;
            }
            Console.ForegroundColor = previousColor;
        }

        /// <summary>
        /// Auto-answers Yes to all dialog prompts in headless mode.
        /// </summary>
        public DialogResult AskYesNo(string message, string title,
                                     MessageBoxIcon icon, bool isMetroUI = false)
        {
            Console.WriteLine("[Ask]   {0} — auto-answering YES", message);
            return DialogResult.Yes;
        }

        /// <summary>
        /// Auto-answers Yes, as AskYesNo does.
        /// </summary>
        public DialogResult AskYesNoCancel(string message, string title,
                                           MessageBoxIcon icon, bool isMetroUI = false)
        {
            // Returns Yes, never No or Cancel, so callers always take their Yes branch.
            Console.WriteLine("[Ask]   {0} — auto-answering YES", message);
            return DialogResult.Yes;
        }

        public void ShowMessage(string message, string title,
                                MessageBoxIcon icon, bool isMetroUI = false)
        {
            // Hand and Error are the same MessageBoxIcon value, as are Warning and Exclamation, so
            // each pair is one case; Information, Question and None fall through to the last call.
            if (icon == MessageBoxIcon.Hand || icon == MessageBoxIcon.Error)
            {
                UpdateLogs(new Log(message, LogType.Error, null), false);
                return;
            }
            if (icon == MessageBoxIcon.Warning || icon == MessageBoxIcon.Exclamation)
            {
                UpdateLogs(new Log(message, LogType.Warning, null), false);
                return;
            }
            // The (string) cast picks the Log constructor that takes a string second argument.
            UpdateLogs(new Log(message, (string)null), false);
        }

        public PostgreSQLDataAccess CreatePostgreSQLDataAccess(string connectionString, bool isMetroUI)
            => new PostgreSQLDataAccess(connectionString, null, isMetroUI);
    }
}
