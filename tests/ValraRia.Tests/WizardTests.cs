using System.IO;
using ValraRia.Model;
using ValraRia.Properties;
using ValraRia.Wizard;
using Xunit;

namespace ValraRia.Tests
{
    public class WizardTests
    {
        /// <summary>I1: the wizard goes from Welcome to Review on entered PostgreSQL and website values.</summary>
        [Fact]
        public void Wizard_steps_from_welcome_to_review_on_entered_values()
        {
            TestEnvironment.Prepare();
            var notifier = new RecordingNotifier();
            using (var wizard = new frmWizard(notifier))
            {
                var state = InstallerState.Current;
                wizard.Next();                       // Welcome -> License
                state.LicenseAccepted = true;
                wizard.Next();                       // License -> Install Mode
                state.Mode = InstallerState.InstallMode.New;
                state.InstalledProfiles.Clear();
                wizard.Next();                       // Install Mode -> Database
                state.SelectedDbType = Constants.DBSystemName.PostgreSQL;
                state.DbServer = TestEnvironment.Get("PELRIMEX_PG_HOST");
                state.DbPort = int.Parse(TestEnvironment.Get("PELRIMEX_PG_PORT"));
                state.DbUser = TestEnvironment.Get("PELRIMEX_PG_USER");
                state.DbPassword = TestEnvironment.Get("PELRIMEX_PG_PASSWORD");
                state.PelrimexLoginPassword = "Login#Pass1";
                state.PelrimexControlFolder = TestEnvironment.TempFolder("wizard-control");
                state.IncludeDemoDb = true;
                wizard.NavigateTo(3);                // the page shows the entered values
                wizard.Next();                       // Database -> Website
                Assert.Equal(4, wizard.CurrentStepForTest);
                state.SiteBindings.Add(new SiteBinding { BindingType = "http", BindingIPAddress = "*", BindingPort = 8081, BindingHostName = "" });
                wizard.Next();                       // Website -> Optional Features
                wizard.Next();                       // Optional Features -> Review
                Assert.Equal(6, wizard.CurrentStepForTest);
                Assert.Empty(notifier.Messages);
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
