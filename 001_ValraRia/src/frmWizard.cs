/*
 * Hosts the installer as a fixed-size form: a step rail on the left, a content panel that shows
 * one step control at a time, and a bottom bar of navigation buttons. The step controls are built
 * once, and NavigateTo swaps them into the panel, activates steps 3 to 6 and refreshes the
 * buttons. Next applies each step's gate. On the install-mode step it can jump straight to the
 * last step and start it. OnInstallCompleted receives the result and then either returns to
 * Database for a fresh install or enables Finish. Choices pass between steps through the shared
 * InstallerState.
 */
using ValraRia.Headless;
using ValraRia.Model;
using ValraRia.Wizard;
using ReaLTaiizor.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ValraRia
{
    public class frmWizard : Form
    {
        private StepRailPanel _stepRail;
        private Panel _contentPanel;
        private Panel _bottomBar;
        private HopeButton _btnCancel;
        private HopeButton _btnNext;
        private HopeButton _btnBack;
        private HopeButton _btnFinish;
        private Button _btnHelp;
        private ToolTip _helpTip;
        /// <summary>
        /// Index into _stepControls of the step on screen; only NavigateTo assigns it.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// The last entry is the install step. Indices 1 and 3 to 6 are also hard-coded in the
        /// navigation logic below, so reordering the array means updating those checks.
        /// </summary>
        private Control[] _stepControls;
        /// <summary>
        /// Set when the install step reports back, whether it succeeded or not. Once set, Finish is
        /// enabled and closing the window no longer prompts.
        /// </summary>
        private bool _installDone;
        private bool _installSuccess;
        /// <summary>
        /// True only while the install step is running the removal that precedes a New install over
        /// an existing one. OnInstallCompleted reads the flag and clears it.
        /// </summary>
        private bool _pendingFreshInstall;
        private readonly IUserNotifier _notifier;

        /// <summary>
        /// Read-only view of the current step for test code; the setter stays private to
        /// NavigateTo.
        /// </summary>
        internal int CurrentStepForTest
        {
            get { return _currentStep; }
        }

        /// <summary>
        /// Eight names, one for each entry in _stepControls, in the same order.
        /// </summary>
        private static readonly string[] StepNames = { "Welcome", "License", "Install Mode", "Database", "Website", "Optional Features", "Review", "Installing" };

        /// <summary>
        /// Parameterless constructor that uses the real message-box notifier.
        /// </summary>
        public frmWizard() : this(WinFormsNotifier.Instance) { }

        /// <summary>
        /// The order of these calls matters: NavigateTo needs the panels from BuildForm and the
        /// array from BuildStepControls. The injected notifier is used only by Next, for the mode
        /// prompts and database validation; the other dialogs call MessageBox directly.
        /// </summary>
        internal frmWizard(IUserNotifier notifier)
        {
            _notifier = notifier;
            BuildForm();
            BuildStepControls();
            NavigateTo(0);
        }

        private void BuildForm()
        {
            SuspendLayout();
            Text = "PELRIMEX Setup";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            // Minimum and maximum are pinned to the outer size that results from this client size,
            // so the window cannot be resized. Everything below is placed in absolute coordinates
            // inside the 1000x600 client area.
            ClientSize = new Size(1000, 600);
            MinimumSize = Size;
            MaximumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ShowIcon = true;
            BackColor = Color.White;
            try
            {
                // The extracted icon is cloned because the original is disposed when the using
                // block ends.
                using (Icon exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                {
                    if (exeIcon != null)
                    {
                        Icon = (Icon)exeIcon.Clone();
                    }
                }
            }
            catch
            {
                // If extraction fails, we will fall back to explicit .ico.
            }
            if (Icon == null)
            {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string iconPath = Path.Combine(exeDir, "QQ-64x64.ico");
                if (File.Exists(iconPath))
                {
                    try { Icon = new Icon(iconPath); } catch { }
                }
            }

            // A close initiated by the user goes through frmWizard_FormClosing, which applies the
            // same confirmation and in-progress guard as the Cancel button.
            FormClosing += frmWizard_FormClosing;

            // The rail is 200 wide, which is why the content panel and bottom bar start at x = 200
            // and span the remaining 800 pixels.
            _stepRail = new StepRailPanel
            {
                Dock = DockStyle.Left,
                Width = 200
            };
            Controls.Add(_stepRail);

            _helpTip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 250,
                ReshowDelay = 150
            };

            _btnHelp = new Button
            {
                Text = "?",
                Size = new Size(30, 28),
                Location = new Point(960, 10),
                FlatStyle = FlatStyle.System,
                Font = UIConstants.CreateBoldFont(11)
            };
            _btnHelp.Click += (s, e) => OpenInstallerHelp();
            _helpTip.SetToolTip(_btnHelp, "Open installer help");
            Controls.Add(_btnHelp);

            // 800x540 matches the step controls' own size; the 60 pixels below belong to the
            // bottom bar.
            _contentPanel = new Panel
            {
                Location = new Point(200, 0),
                Size = new Size(800, 540),
                BackColor = Color.White
            };
            Controls.Add(_contentPanel);

            _bottomBar = new Panel
            {
                Location = new Point(200, 540),
                Size = new Size(800, 60),
                BackColor = Color.FromArgb(240, 242, 245)
            };
            Controls.Add(_bottomBar);

            _btnCancel = new HopeButton
            {
                Text = "Cancel",
                Size = new Size(80, 30),
                Location = new Point(710, 15),
                HoverTextColor = Color.White
            };
            _btnCancel.Click += (s, e) => ConfirmCancel();
            _bottomBar.Controls.Add(_btnCancel);

            _btnNext = new HopeButton
            {
                Text = "Next",
                Size = new Size(90, 30),
                Location = new Point(610, 15),
                HoverTextColor = Color.White
            };
            _btnNext.Click += (s, e) => Next();
            _bottomBar.Controls.Add(_btnNext);

            _btnBack = new HopeButton
            {
                Text = "Back",
                Size = new Size(80, 30),
                Location = new Point(520, 15),
                HoverTextColor = Color.White
            };
            _btnBack.Click += (s, e) => Back();
            _bottomBar.Controls.Add(_btnBack);

            // Finish sits at the right end of the bar and is shown only on the install step, where
            // UpdateNavigationButtons hides Cancel and Back.
            _btnFinish = new HopeButton
            {
                Text = "Finish",
                Size = new Size(90, 30),
                Location = new Point(700, 15),
                Visible = false,
                HoverTextColor = Color.White
            };
            _btnFinish.Click += BtnFinish_Click;
            _bottomBar.Controls.Add(_btnFinish);

            ResumeLayout(false);
        }

        private void BuildStepControls()
        {
            // Each step is constructed once and kept in _stepControls, then re-added on every
            // visit rather than rebuilt. The welcome and license constructors read their version
            // and license files at this point.
            var ucWelcome = new Wizard.ucWelcome();
            var ucLicense = new Wizard.ucLicense();
            var ucMode = new Wizard.ucInstallMode();
            var ucDatabase = new Wizard.ucDatabase();
            var ucWebsite = new Wizard.ucWebsite();
            var ucOptional = new Wizard.ucOptionalComponents();
            var ucReview = new Wizard.ucReview();
            var ucInstalling = new Wizard.ucInstalling();

            // These handlers update Next while the user is on a step; UpdateNavigationButtons
            // applies the same rules when a step is entered.
            ucLicense.LicenseAcceptedChanged += (s, e) => _btnNext.Enabled = InstallerState.Current.LicenseAccepted;
            ucMode.ModeSelected += (s, e) => _btnNext.Enabled = true;
            ucDatabase.DatabaseConfigured += (s, e) => _btnNext.Enabled = ucDatabase.IsValid;
            ucWebsite.WebsiteConfigured += (s, e) => _btnNext.Enabled = ucWebsite.IsValid;

            // The review step can jump back to any index it passes; NavigateTo ignores indices
            // outside the array.
            ucReview.EditRequested += (stepIndex) => NavigateTo(stepIndex);
            ucInstalling.InstallCompleted += OnInstallCompleted;

            // A control's position in this array is the step index used throughout this class and
            // by the rail's ActiveStep and CompletedSteps.
            _stepControls = new Control[]
            {
                ucWelcome,
                ucLicense,
                ucMode,
                ucDatabase,
                ucWebsite,
                ucOptional,
                ucReview,
                ucInstalling
            };
        }

        private static Label BuildPlaceholder(int stepIndex)
        {
            return new Label
            {
                Text = string.Format("Step {0}: {1} - coming in next phase.", stepIndex + 1, StepNames[stepIndex]),
                Font = UIConstants.CreateFont(12f, FontStyle.Regular),
                ForeColor = Color.FromArgb(90, 122, 154),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
        }

        /// <summary>
        /// Shows one step. It replaces the panel's child, docks the new control to fill the panel,
        /// calls OnActivated for steps 3 to 6, moves the rail highlight and recomputes the buttons.
        /// An out-of-range step changes nothing. It never marks steps completed; callers add to
        /// CompletedSteps themselves.
        /// </summary>
        public void NavigateTo(int step)
        {
            if (step < 0 || step >= _stepControls.Length)
                return;

            _currentStep = step;
            // Clear detaches the previous step without disposing it, so the same control can be
            // shown again later.
            _contentPanel.Controls.Clear();
            var control = _stepControls[step];
            control.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(control);

            // Steps are activated after being added to the panel, so they are already parented
            // when they refresh.
            if (step == 3)
            {
                var ucDatabase = control as Wizard.ucDatabase;
                ucDatabase?.OnActivated();
            }

            if (step == 4)
            {
                var ucWebsite = control as Wizard.ucWebsite;
                ucWebsite?.OnActivated();
            }

            if (step == 5)
            {
                var ucOptional = control as Wizard.ucOptionalComponents;
                ucOptional?.OnActivated();
            }

            if (step == 6)
            {
                var ucReview = control as Wizard.ucReview;
                ucReview?.OnActivated();
            }

            // The repaint picks up both the new active step and any CompletedSteps changes the
            // caller made just before.
            _stepRail.ActiveStep = step;
            _stepRail.Invalidate();
            UpdateNavigationButtons();
        }

        /// <summary>
        /// On the last step only Finish is shown, and it is enabled once the install has reported
        /// back. Back and Cancel are hidden so the running step cannot be left. On other steps Back
        /// is enabled everywhere except step 0, and Next follows the per-step rules in the switch.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            bool isInstallStep = _currentStep == _stepControls.Length - 1;
            _btnNext.Visible = !isInstallStep;
            _btnFinish.Visible = isInstallStep;

            if (isInstallStep)
            {
                _btnBack.Visible = false;
                _btnCancel.Visible = false;
                _btnFinish.Enabled = _installDone;
                return;
            }

            _btnBack.Visible = true;
            _btnCancel.Visible = true;
            _btnBack.Enabled = _currentStep > 0;

            switch (_currentStep)
            {
                case 1: // License
                    _btnNext.Enabled = InstallerState.Current.LicenseAccepted;
                    break;
                case 3: // Database
                    // Comparing with true makes a null result, from a control of an unexpected
                    // type, count as not valid.
                    _btnNext.Enabled = (_stepControls[3] as Wizard.ucDatabase)?.IsValid == true;
                    break;
                case 4: // Website
                    _btnNext.Enabled = (_stepControls[4] as Wizard.ucWebsite)?.IsValid == true;
                    break;
                default:
                    _btnNext.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Checks the current step's gate and handles the install-mode branches on step 2.
        /// Otherwise it marks the current step completed and moves forward by one. Arriving at the
        /// last step starts the install immediately.
        /// </summary>
        internal void Next()
        {
            // Repeats the button gate so that a direct call to this internal method cannot pass an
            // unaccepted license.
            if (_currentStep == 1 && !InstallerState.Current.LicenseAccepted) return;

            // On Database step: validate before advancing
            if (_currentStep == 3)
            {
                var ucDatabase = _stepControls[3] as Wizard.ucDatabase;
                if (ucDatabase == null) return;
                // Database needs a full validation that reports its errors through the notifier,
                // not just IsValid; if it fails, the wizard stays on this step.
                if (!ucDatabase.ValidateAndShowErrors(_notifier)) return;
            }

            // On Website step: validate before advancing
            if (_currentStep == 4)
            {
                var ucWebsite = _stepControls[4] as Wizard.ucWebsite;
                // Website checks only IsValid and shows nothing when it fails.
                if (ucWebsite == null || !ucWebsite.IsValid) return;
            }

            // On Install Mode, Uninstall, New over an existing install, and Upgrade can each leave
            // by a special route. Any other mode, or New with no installed profiles, falls through
            // to the ordinary one-step advance.
            if (_currentStep == 2)
            {
                var mode = InstallerState.Current.Mode;
                if (mode == InstallerState.InstallMode.Uninstall)
                {
                    var result = _notifier.AskYesNo(
                        "Are you sure you want to uninstall PELRIMEX?\n\nThis will remove the application, associated databases, and the IIS site.\nThis action cannot be undone.",
                        "Confirm Uninstall",
                        MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                        return;

                    // Skip Database, Website, Optional Features, Review
                    var skipSteps = new[] { 2, 3, 4, 5, 6 };
                    // Steps 2 to 6 are marked completed so the rail shows them as done even though
                    // Database through Review are never visited.
                    foreach (int i in skipSteps) _stepRail.CompletedSteps.Add(i);

                    // The install step is shown before StartInstall so that Back and Cancel are
                    // already hidden and Finish is disabled while it runs.
                    NavigateTo(_stepControls.Length - 1);
                    var ucInstalling = _stepControls[_stepControls.Length - 1] as Wizard.ucInstalling;
                    if (ucInstalling != null)
                    {
                        ucInstalling.StartInstall();
                    }
                    return;
                }
                else if (mode == InstallerState.InstallMode.New && InstallerState.Current.InstalledProfiles.Count > 0)
                {
                    var result = _notifier.AskYesNo(
                        "An existing PELRIMEX installation was detected.\n\nSelecting New Installation will uninstall the previous version before performing a fresh install. All existing data will be removed.\n\nDo you want to continue?",
                        "Existing Installation Detected",
                        MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                        return;

                    // Pre-fill state from existing profile
                    Wizard.ucInstallMode.PrefillStateFromProfile(InstallerState.Current.InstalledProfiles[0]);

                    // Temporarily set mode to Uninstall only for the pre-uninstall
                    InstallerState.Current.Mode = InstallerState.InstallMode.Uninstall;
                    // The pre-uninstall runs with Mode set to Uninstall, and Mode is not restored
                    // here. OnInstallCompleted sees this flag and, after a successful removal,
                    // resets the state and sends the user to Database.
                    _pendingFreshInstall = true;

                    // Skip Database, Website, Optional Features, Review
                    var skipSteps = new[] { 2, 3, 4, 5, 6 };
                    foreach (int i in skipSteps) _stepRail.CompletedSteps.Add(i);

                    NavigateTo(_stepControls.Length - 1);
                    var ucInstalling = _stepControls[_stepControls.Length - 1] as Wizard.ucInstalling;
                    if (ucInstalling != null)
                    {
                        ucInstalling.StartInstall();
                    }
                    return;
                }
                else if (mode == InstallerState.InstallMode.Upgrade)
                {
                    // Yes edits the settings starting from Database, No upgrades at once with the
                    // current configuration, and Cancel stays on this step with nothing marked.
                    var result = _notifier.AskYesNoCancel(
                        "Do you want to review the configuration before upgrading?\n\nSelect 'Yes' to review and edit the database and website settings.\nSelect 'No' to proceed directly with the existing configuration.\nSelect 'Cancel' to go back.",
                        "Review Configuration",
                        MessageBoxIcon.Question);

                    if (result == DialogResult.Cancel)
                        return;

                    // Install Mode counts as done for both Yes and No.
                    _stepRail.CompletedSteps.Add(2);

                    if (result == DialogResult.Yes)
                    {
                        NavigateTo(3); // Database step
                        return;
                    }
                    else
                    {
                        // Skip Database, Website, Optional Features, Review
                        var skipSteps = new[] { 3, 4, 5, 6 };
                        foreach (int i in skipSteps) _stepRail.CompletedSteps.Add(i);

                        NavigateTo(_stepControls.Length - 1);
                        var ucInstalling = _stepControls[_stepControls.Length - 1] as Wizard.ucInstalling;
                        if (ucInstalling != null)
                        {
                            ucInstalling.StartInstall();
                        }
                        return;
                    }
                }
            }

            // Ordinary advance. On the last step, next equals the array length and the call does
            // nothing.
            int next = _currentStep + 1;
            if (next < _stepControls.Length)
            {
                // The step being left is marked before NavigateTo repaints the rail, so it shows
                // as done at once.
                _stepRail.CompletedSteps.Add(_currentStep);
                NavigateTo(next);

                // Reaching the install step by a plain Next from Review starts the install as soon
                // as it is displayed.
                if (next == _stepControls.Length - 1)
                {
                    var ucInstalling = _stepControls[next] as Wizard.ucInstalling;
                    if (ucInstalling != null)
                    {
                        ucInstalling.StartInstall();
                    }
                }
            }
        }

        /// <summary>
        /// If this run was the removal step of a fresh install and it succeeded, the state is
        /// rebuilt and steps 3 to 6 are unmarked. The install step is also reset, and the user
        /// returns to Database with _installDone still false. A failed removal, like every other
        /// run, ends as done: Finish is enabled, and a successful run also marks the install step
        /// completed.
        /// </summary>
        private void OnInstallCompleted(object sender, bool success)
        {
            if (_pendingFreshInstall)
            {
                // The flag is cleared before success is checked, so a failed pre-uninstall ends
                // the wizard like a normal failed run.
                _pendingFreshInstall = false;
                if (success)
                {
                    PrepareFreshInstallStateAfterPreUninstall();

                    // Step 2 stays marked completed; only the steps the user now has to visit are
                    // cleared.
                    _stepRail.CompletedSteps.Remove(3);
                    _stepRail.CompletedSteps.Remove(4);
                    _stepRail.CompletedSteps.Remove(5);
                    _stepRail.CompletedSteps.Remove(6);

                    var ucInstalling = _stepControls[_stepControls.Length - 1] as Wizard.ucInstalling;
                    ucInstalling?.Reset();
                    NavigateTo(3);
                    return;
                }
            }

            _installDone = true;
            _installSuccess = success;
            if (success)
            {
                _stepRail.CompletedSteps.Add(_currentStep);
            }
            _stepRail.Invalidate();
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Keeps the license acceptance across Reset. Installed profiles are then read again from
        /// the registry, so the list reflects what remains after the removal.
        /// </summary>
        private static void PrepareFreshInstallStateAfterPreUninstall()
        {
            var state = InstallerState.Current;
            bool wasLicenseAccepted = state.LicenseAccepted;
            state.Reset();
            state.LicenseAccepted = wasLicenseAccepted;
            state.InstalledProfiles = HeadlessRunner.LoadProfilesFromRegistry();
        }

        /// <summary>
        /// A success message, and the site for non-uninstall runs, appear only after a successful
        /// run. After a failure the installer exits without a further message.
        /// </summary>
        private void BtnFinish_Click(object sender, EventArgs e)
        {
            if (_installSuccess)
            {
                var packageState = InstallerState.Current;
                bool wasUninstall = packageState.Mode == InstallerState.InstallMode.Uninstall;
                string message = wasUninstall ? "PELRIMEX has been uninstalled successfully.\n\nClick OK to close." : "PELRIMEX has been installed successfully.\n\nClick OK to close the installer.";
                string title = wasUninstall ? "Uninstall Complete" : "Installation Complete";
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

                if (!wasUninstall)
                {
                    OpenInstalledSite();
                }
            }
            // Application.Exit closes forms with a reason other than UserClosing, so
            // frmWizard_FormClosing lets it through without prompting.
            Application.Exit();
        }

        private static void OpenInstalledSite()
        {
            try
            {
                var state = InstallerState.Current;
                string scheme;
                int port;
                string host;

                if (state.SiteBindings != null && state.SiteBindings.Count > 0)
                {
                    var firstBinding = state.SiteBindings[0];
                    scheme = firstBinding.BindingType ?? "http";
                    port = firstBinding.BindingPort > 0 ? firstBinding.BindingPort : 80;
                    host = !string.IsNullOrEmpty(firstBinding.BindingHostName)
                        ? firstBinding.BindingHostName
                        : !string.IsNullOrEmpty(firstBinding.BindingIPAddress) && firstBinding.BindingIPAddress != "*"
                            ? firstBinding.BindingIPAddress
                            : "localhost";
                }
                else
                {
                    scheme = state.SSLRequire ? "https" : "http";
                    port = state.SitePort > 0 ? state.SitePort : 80;
                    host = !string.IsNullOrEmpty(state.SiteHostName) ? state.SiteHostName : "localhost";
                }

                // Process.Start with a URL hands it to the shell, which opens the default browser.
                System.Diagnostics.Process.Start(string.Format("{0}://{1}:{2}", scheme, host, port));
            }
            catch
            {
                // Opening browser is best-effort. Do not fail installer exit flow.
            }
        }

        /// <summary>
        /// Opens Help\installer-help.html beside the executable with its associated program. A
        /// missing file, or a failure to start it, is reported in a message box instead of being
        /// thrown.
        /// </summary>
        private static void OpenInstallerHelp()
        {
            try
            {
                string helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "installer-help.html");
                if (!File.Exists(helpPath))
                {
                    MessageBox.Show("Installer help file not found.\n\nExpected path:\n" + helpPath, "Help Unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Diagnostics.Process.Start(helpPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open installer help.\n\n" + ex.Message, "Help Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Moves back one step with no validation and leaves that step in the completed set.
        /// </summary>
        private void Back()
        {
            if (_currentStep > 0)
                NavigateTo(_currentStep - 1);
        }

        /// <summary>
        /// Exits only on Yes. Application.Exit does not trigger the second prompt in
        /// frmWizard_FormClosing.
        /// </summary>
        private void ConfirmCancel()
        {
            var result = MessageBox.Show("Are you sure you want to cancel the installation?", "Cancel Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
                Application.Exit();
        }

        /// <summary>
        /// Only closes started by the user are checked; Application.Exit and system shutdown pass
        /// through. While the install step is running, the close is refused outright. After the
        /// install finishes the window closes silently, and on any other step the user must
        /// confirm.
        /// </summary>
        private void frmWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing)
                return;

            // If install step is active and not done, block close
            bool isInstallStep = _currentStep == _stepControls.Length - 1;
            if (isInstallStep && !_installDone)
            {
                MessageBox.Show("Installation is in progress. Please wait for it to finish.", "Installation Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }

            if (_installDone)
                return;

            var result = MessageBox.Show("Are you sure you want to cancel the installation?", "Cancel Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // A confirmed close also calls Application.Exit, which ends the whole application
            // rather than just this form.
            Application.Exit();
        }
    }
}
