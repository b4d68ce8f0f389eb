using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServerManager = Microsoft.Web.Administration.ServerManager;
using ValraRia.Headless;
using ValraRia.Model;
using ValraRia.Properties;
using ValraRia.Wizard;
using Xunit;

namespace ValraRia.Tests
{
    public class WizardTests
    {
        /// <summary>
        /// I1: the wizard, run as the program runs it (Application.Run on its own thread), is
        /// driven through its controls as a user would: Next, accept the licence, New
        /// Installation, PostgreSQL and its values, the site with a binding added through
        /// dlgBinding, Optional Features, Review; Installing runs the install; Finish shows its
        /// message, opens the site's address (Process.Start of the URL) and ends the program.
        /// </summary>
        [Fact]
        public void Wizard_installs_through_its_screens_on_PostgreSQL()
        {
            TestEnvironment.Prepare();
            InstallerState.Current.Reset();
            string control = TestEnvironment.TempFolder("wizard-control");
            string sitePath = Path.Combine(TestEnvironment.TempFolder("wizard-site"), "PELRIMEX_App");
            var messageBoxes = new List<string>();
            string welcomeVersion = null;
            Exception failure = null;
            // Started from its folder, as the program is: Welcome reads the package's version there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var thread = new Thread(() =>
            {
                try
                {
                    var wizard = new frmWizard();
                    var user = new WizardUser(messageBoxes, new Func<bool>[]
                    {
                        () => { welcomeVersion = Field<Label>(wizard, 0, "lblVersion").Text; return Click(wizard, 0, "_btnNext"); },
                        () => { Field<CheckBox>(wizard, 1, "chkAccept").Checked = true; return Click(wizard, 1, "_btnNext"); },
                        () => Click(wizard, 2, "_btnNext"),
                        () =>
                        {
                            if (wizard.CurrentStepForTest != 3) return false;
                            Field<ComboBox>(wizard, 3, "_cboDbType").SelectedValue = Constants.DBSystemName.PostgreSQL;
                            Field<TextBox>(wizard, 3, "_txtServer").Text = TestEnvironment.Get("PELRIMEX_PG_HOST");
                            Field<TextBox>(wizard, 3, "_txtPort").Text = TestEnvironment.Get("PELRIMEX_PG_PORT");
                            Field<TextBox>(wizard, 3, "_txtUser").Text = TestEnvironment.Get("PELRIMEX_PG_USER");
                            Field<TextBox>(wizard, 3, "_txtPassword").Text = TestEnvironment.Get("PELRIMEX_PG_PASSWORD");
                            Field<CheckBox>(wizard, 3, "_chkDemo").Checked = true;
                            Field<TextBox>(wizard, 3, "_txtLoginPassword").Text = "Login#Pass1";
                            Field<TextBox>(wizard, 3, "_txtLoginConfirm").Text = "Login#Pass1";
                            Field<TextBox>(wizard, 3, "_txtControlFolder").Text = control;
                            return Click(wizard, 3, "_btnNext");
                        },
                        () =>
                        {
                            if (wizard.CurrentStepForTest != 4) return false;
                            Field<TextBox>(wizard, 4, "_txtSiteName").Text = "PELRIMEX_WizardTest";
                            Field<TextBox>(wizard, 4, "_txtPath").Text = sitePath;
                            return Click(wizard, 4, "_btnAdd", page: true);
                        },
                        () =>
                        {
                            dlgBinding dialog = Application.OpenForms.OfType<dlgBinding>().FirstOrDefault();
                            if (dialog == null) return false;
                            Get<TextBox>(dialog, "_txtPort").Text = "8093";
                            dialog.BeginInvoke(new Action(() => Get<Button>(dialog, "_btnOk").PerformClick()));
                            return true;
                        },
                        () => InstallerState.Current.SiteBindings.Count == 1 && Click(wizard, 4, "_btnNext"),
                        () => Click(wizard, 5, "_btnNext"),
                        () => Click(wizard, 6, "_btnNext"),
                        () => Get<Button>(wizard, "_btnFinish").Enabled && Click(wizard, 7, "_btnFinish")
                    });
                    Application.Run(wizard);
                    user.Stop();
                    failure = user.Error;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            try
            {
                Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "The wizard did not end; message boxes: " + string.Join(" | ", messageBoxes));
                Assert.Null(failure);
                Assert.Equal(new[] { "Installation Complete" }, messageBoxes);
                Assert.Equal("Version 5.2 Build 119", welcomeVersion);
                // The package's build is recorded as installed.
                Assert.Equal("5.2 Build 119", HeadlessRunner.LoadProfilesFromRegistry().Single(p => p.SiteName == "PELRIMEX_WizardTest").AppVersion);
                Assert.Equal("5-2-119", HeadlessTests.PostgreSQLScalar("EQQuery", "SELECT \"InstalledBuildLevel\" FROM public.\"tQQControl\" WHERE \"IsDefault\""));
                Assert.Contains("PostgreSQLEQQueryEntities", File.ReadAllText(Path.Combine(sitePath, "Web.config")));
                using (var iis = new ServerManager())
                    Assert.Equal("*:8093:", iis.Sites["PELRIMEX_WizardTest"].Bindings.Single().BindingInformation);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(control, "PELRIMEX", "PELRIMEX_InstallerLog"), "ValraRiaLog_*.txt"));
            }
            finally
            {
                var logs = new List<Log>();
                HeadlessRunner.Run(new HeadlessConfig { Mode = "uninstall", DbType = "postgresql", SiteName = "PELRIMEX_WizardTest" }, logs.Add);
            }
        }

        private static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>A control of the wizard's page at step.</summary>
        private static TControl Field<TControl>(frmWizard wizard, int step, string field)
        {
            return Get<TControl>(Get<Control[]>(wizard, "_stepControls")[step], field);
        }

        /// <summary>
        /// When the wizard shows step, clicks the wizard's (or, with page, the page's) button as a
        /// posted message, so a dialog it opens runs its own loop while the user keeps acting.
        /// </summary>
        private static bool Click(frmWizard wizard, int step, string button, bool page = false)
        {
            if (wizard.CurrentStepForTest != step)
                return false;
            Button target = page ? Get<Button>(Get<Control[]>(wizard, "_stepControls")[step], button) : Get<Button>(wizard, button);
            if (!target.Enabled || !target.Visible)
                return false;
            wizard.BeginInvoke(new Action(target.PerformClick));
            return true;
        }

        /// <summary>
        /// The user in front of the wizard: every tick of a timer on the wizard's thread (it also
        /// ticks inside dialogs) either answers an open message box with its OK/Yes button, or
        /// does the next action once that action's screen is showing.
        /// </summary>
        private sealed class WizardUser
        {
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
            private readonly List<string> _messageBoxes;
            private readonly Func<bool>[] _actions;
            private int _next;

            public WizardUser(List<string> messageBoxes, Func<bool>[] actions)
            {
                _messageBoxes = messageBoxes;
                _actions = actions;
                _timer.Tick += (s, e) => Act();
                _timer.Start();
            }

            public void Stop() => _timer.Dispose();

            /// <summary>What went wrong in an action (the program is then ended).</summary>
            public Exception Error { get; private set; }

            private void Act()
            {
                try
                {
                    ActOnce();
                }
                catch (Exception ex)
                {
                    Error = ex;
                    Stop();
                    Application.ExitThread();
                }
            }

            private void ActOnce()
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    _messageBoxes.Add(box.Text);
                    Button answer = box.Controls.OfType<Button>().First(b => b.Text == "OK" || b.Text == "Yes");
                    box.BeginInvoke(new Action(answer.PerformClick));
                    return;
                }
                if (_next < _actions.Length && _actions[_next]())
                    _next++;
            }
        }

        /// <summary>The Database step stops on a PELRIMEXLogin password that breaks the password rule.</summary>
        [Fact]
        public void Database_step_refuses_a_weak_login_password()
        {
            var notifier = new RecordingNotifier();
            var page = new ucDatabase();
            var state = InstallerState.Current;
            state.Reset();
            state.SelectedDbType = Constants.DBSystemName.PostgreSQL;
            state.DbServer = "127.0.0.1";
            state.DbPort = 5432;
            state.DbUser = "postgres";
            state.DbPassword = "x";
            state.PelrimexLoginPassword = "weakpass";
            state.PelrimexControlFolder = Path.GetTempPath();
            page.OnActivated();
            Assert.False(page.ValidateAndShowErrors(notifier));
            Assert.Equal(new[] { Resources.E0016_RulePELRIMEXLoginPassword }, notifier.Messages);
        }
    }
}
