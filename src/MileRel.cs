/*
 * A Windows Forms installer window that walks the user from licence acceptance through install to
 * launch, keyed on InstallationStates. The InstallationStatus setter redraws the controls through
 * updateGUIStatus, so every state change, including those CustomInstaller makes from its
 * callbacks, must go through the property. btnInstall_Click advances the state. From ACCEPTED_EULA
 * it reads DeployManifestUri from the app config and hands off to CustomInstaller, which calls
 * back AddToLog, SetProgress and InstallComplete. Separately, a one-second timer scans the current
 * user's Uninstall registry key for the application's entry and toggles the two buttons, and
 * Uninstall runs that entry's command through rundll32.exe.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MileRel
{
    public partial class MileRel : Form
    {
        /// <summary>
        /// btnInstall_Click moves START to ACCEPTED_EULA to INSTALLING. A failed install moves
        /// back to ACCEPTED_EULA from outside this class.
        /// </summary>
        public enum InstallationStates
        {
            START,
            ACCEPTED_EULA,
            INSTALLING,
            DONE,
        }
        /// <summary>
        /// The field initializer bypasses the setter, which is why the constructor calls
        /// updateGUIStatus itself.
        /// </summary>
        private InstallationStates installationStatus = InstallationStates.START;
        public InstallationStates InstallationStatus
        {
            get { return this.installationStatus; }
            set
            {
                this.installationStatus = value;
                // Redraws even when the value is unchanged. Failure paths rely on this to
                // re-enable Install.
                this.updateGUIStatus();
            }
        }

        public static string IMAGES_LOGO_ICON = "Zenrofen_Logo_small.ico";

        public MileRel()
        {
            InitializeComponent();

            this.rtbEula.Rtf = global::MileRel.Properties.Resources.EULA_en;
            this.btnUninstall.Enabled = false;
            this.btnInstall.Enabled = true;

            this.rtbEula.ReadOnly = true;

            // Without this call the designer's "Install" caption would show instead of "Agree" for
            // the START state.
            this.updateGUIStatus();

            // Set the form's icon.
            try
            {
                // Any failure to load the icon is swallowed, so the form still opens with the
                // default icon.
                this.Icon = global::MileRel.Properties.Resources.Zenrofen_Logo_small;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each case sets only some controls and leaves the rest as the previous state left them.
        /// For example, INSTALLING keeps the log and progress bar that ACCEPTED_EULA made visible
        /// and only disables the button.
        /// </summary>
        private void updateGUIStatus()
        {
            switch (this.InstallationStatus)
            {
                case InstallationStates.START:
                    this.lblTop.Visible = true;
                    this.lblTop.Text = "End User Licence Agreement:";
                    this.btnInstall.Text = "Agree";
                    this.pbInstallationProgress.Visible = false;
                    this.rtbEula.Visible = true;
                    this.lblLog.Visible = false;

                    break;
                case InstallationStates.ACCEPTED_EULA:
                    this.lblTop.Visible = false;
                    this.lblLog.Text = "\nAfter installation there will be shortcuts added to the desktop and start menu";
                    this.btnInstall.Text = "Install";
                    this.btnInstall.Enabled = true;
                    this.pbInstallationProgress.Visible = true;
                    this.rtbEula.Visible = false;
                    this.lblLog.Visible = true;

                    break;
                case InstallationStates.INSTALLING:
                    this.lblTop.Visible = false;
                    this.btnInstall.Enabled = false;
                    break;
                case InstallationStates.DONE:
                    this.lblTop.Visible = false;
                    this.btnInstall.Text = "Start application";
                    this.btnInstall.Enabled = true;
                    break;
                default:
                    // Reached only if an enum member gains no case here, which makes that omission
                    // fail loudly.
                    throw new Exception("missing case updateGUIStatus");
            }
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            // INSTALLING has no case, because updateGUIStatus disables the button in that state. A
            // click there would reach the default branch and throw.
            switch (this.InstallationStatus)
            {
                case InstallationStates.START:
                    this.InstallationStatus = InstallationStates.ACCEPTED_EULA;


                    break;
                case InstallationStates.ACCEPTED_EULA:
                    // Set before the install starts, so the button is disabled while the manifest
                    // is fetched. CustomInstaller moves the state back to ACCEPTED_EULA on any
                    // failure.
                    this.InstallationStatus = InstallationStates.INSTALLING;

                    CustomInstaller installer = new CustomInstaller(this);
                    // Null when the key is missing from the config. That value flows into
                    // InstallApplication, where new Uri(null) is caught as an ArgumentException.
                    string deployManifestUriStr = System.Configuration.ConfigurationManager.AppSettings["DeployManifestUri"];
                    // Replaces the ACCEPTED_EULA hint text. AddToLog later appends to this text.
                    this.lblLog.Text = "\nDownloading application from: " + deployManifestUriStr + "\n";
                    installer.InstallApplication(deployManifestUriStr);

                    break;
                case InstallationStates.DONE:
                    this.StartZenrofenDashboardApplication();
                    break;
                default:
                    throw new Exception("missing case btnInstall_Click");
            }
        }

        public void InstallComplete()
        {
            // Modal, so the method waits here until the user answers.
            DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Installation finished.\nDo you want to start Zenrofen Dashboard?\nThe installer will close.", "Start Zenrofen Dashboard?", System.Windows.Forms.MessageBoxButtons.YesNo);

            if (dialogResult == DialogResult.Yes)
            {
                this.StartZenrofenDashboardApplication();
            }

            // Runs whatever the answer is, so the installer closes in both cases.
            Application.Exit();
        }

        private void StartZenrofenDashboardApplication()
        {
            // This builds a path such as <Programs>\Zenrofen\Zenrofen Dashboard.appref-ms. The
            // shell opens that shortcut to launch the installed application.
            string userPrograms = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            userPrograms = Path.Combine(userPrograms, "Zenrofen");
            userPrograms = Path.Combine(userPrograms, "Zenrofen Dashboard");
            userPrograms += ".appref-ms";

            // Opening the shortcut file goes through the shell, which resolves the .appref-ms file
            // association.
            Process.Start(userPrograms);
        }

        private void btnUninstall_Click(object sender, EventArgs e)
        {
            this.AskRemoveSoftware();
        }

        public void AskRemoveSoftware()
        {
            // Null when no entry matches or the matching entry has no UninstallString; nothing is
            // started then.
            string uninstallString = this.GetUninstallString();

            if (uninstallString == null)
               return;

            // A value like "rundll32.exe <args>" becomes " <args>", because rundll32.exe is given
            // as the program below and only the arguments belong in Arguments.
            uninstallString = uninstallString.Replace("rundll32.exe", "");

            ProcessStartInfo processRemove = new ProcessStartInfo("rundll32.exe");
            // Shell execution requires every redirect flag to stay false.
            processRemove.UseShellExecute = true;
            processRemove.RedirectStandardInput = false;
            processRemove.RedirectStandardOutput = false;
            processRemove.RedirectStandardError = false;

            processRemove.Arguments = uninstallString;
            try
            {
                Console.WriteLine("uninstallString: " + uninstallString);
                Process.Start(processRemove);
            }
            catch (Exception ex)
            {
                // A failed start is only written to the console, and the user sees no message.
                Console.WriteLine("Start process failed: " + ex.Message);
            }
        }

        private string GetUninstallString()
        {
            // Opens the key read-only. It is null when the user has no Uninstall key, and then
            // null is returned.
            RegistryKey regUninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            if (regUninstall == null)
                return null;
            // The first subkey whose DisplayName is exactly "Zenrofen Dashboard" wins. If that
            // entry has no UninstallString, null is returned.
            foreach (string uninstallname in regUninstall.GetSubKeyNames())
            {
                RegistryKey uninstallkey = regUninstall.OpenSubKey(uninstallname);
                if (uninstallkey == null)
                    continue;

                // The "as string" cast yields null for a missing value or a non-string value.
                string uninstallString = uninstallkey.GetValue("UninstallString") as string;
                if (uninstallString != null)
                    uninstallString = uninstallString.Replace("rundll32.exe", "");
                string displayName = uninstallkey.GetValue("DisplayName") as string;
                // Each subkey is closed before the comparison, so it is released whether or not it
                // matches.
                uninstallkey.Close();

                if (displayName == "Zenrofen Dashboard")
                {
                    regUninstall.Close();
                    return uninstallString;
                }
            }

            regUninstall.Close();
            return null;
        }



        /// <summary>
        /// Runs every 1000 ms because the designer enables the timer, so the registry is scanned
        /// each second. A found entry disables Install and enables Uninstall, and this overrides
        /// whatever Enabled state updateGUIStatus set.
        /// </summary>
        private void timerUpdateGui_Tick(object sender, EventArgs e)
        {
            if(this.GetUninstallString() == null)
            {
                btnInstall.Enabled = true;
                btnUninstall.Enabled = false;
            }
            else
            {
                btnInstall.Enabled = false;
                btnUninstall.Enabled = true;
            }
        }


        public void AddToLog(string text)
        {
            // Appends without adding a separator, so callers pass their own leading "\n".
            this.lblLog.Text += text;
        }

        public void SetProgress(int progress)
        {
            // The progress bar throws if the value falls outside its Minimum–Maximum range, which
            // defaults to 0–100 and fits percentages.
            this.pbInstallationProgress.Value = progress;
        }
    }
}
