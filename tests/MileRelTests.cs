/*
 * Xunit tests that open the real MileRel form in process and click its buttons through reflection
 * on its private control fields. One loopback HTTP server is started for the whole class and
 * serves the deploy folder, so installs run against real manifest downloads. A WinForms timer per
 * test answers every other open form with No and records its text. Dispose removes the store, the
 * shortcut folder and the uninstall key. Parallel runs are disabled because all tests share that
 * key, those folders, the config file and Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileRel.Tests
{
    // Drives the real MileRel form as a user would; message boxes are answered No and their texts kept.
    public class MileRelTests : IDisposable
    {
        /// <summary>
        /// The stub names the key after the manifest's product, so this is where an install of the
        /// Zenrofen Dashboard manifest writes its entry.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zenrofen Dashboard";
        /// <summary>
        /// This runs once, when the class is first used. The prefix ends in a slash, so a file name
        /// can be appended to it directly.
        /// </summary>
        static readonly string Server = Serve("deploy");
        /// <summary>
        /// This is the parent of the per-version folder that the stub creates, so deleting it
        /// removes every installed version.
        /// </summary>
        static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "Zenrofen Dashboard");
        /// <summary>
        /// The stub files the shortcut under the manifest's publisher, so this folder holds the
        /// shortcut.
        /// </summary>
        static readonly string Shortcuts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Zenrofen");

        readonly List<string> messages = new List<string>();
        readonly TextWriter stdout = Console.Out;
        /// <summary>
        /// A WinForms timer ticks only while this thread pumps messages, either in Pump's DoEvents
        /// or in a modal message box's own loop. That is how a box gets answered while ShowDialog
        /// blocks the test.
        /// </summary>
        readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };

        public MileRelTests()
        {
            answer.Tick += (sender, e) =>
            {
                // The list is copied because closing a box changes OpenForms. A box already set to
                // No is skipped until it closes, so it is not recorded twice.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is MileRel) && f.DialogResult == DialogResult.None).ToList())
                {
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    // Setting DialogResult closes the modal box and makes it return No to the code
                    // that showed it.
                    box.DialogResult = DialogResult.No;
                }
            };
            answer.Start();
        }

        public void Dispose()
        {
            // The timer stops first so that no tick answers a box during teardown.
            answer.Dispose();
            // Some tests redirect Console.Out to a StringWriter, so the next test gets the real
            // console back.
            Console.SetOut(stdout);
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            if (Directory.Exists(Store))
                Directory.Delete(Store, true);
            if (Directory.Exists(Shortcuts))
                Directory.Delete(Shortcuts, true);
            // The false argument lets a test that wrote no entry clean up without an exception.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        // Serves the files of a folder on 127.0.0.1; a missing file answers 404.
        static string Serve(string folder)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
            // can bind that port instead.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The leading slash is trimmed so that Path.Combine joins the path under the
                    // folder, which is relative to the current directory.
                    string file = Path.Combine(folder, context.Request.Url.LocalPath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        // A control of the form, also after Application.Exit has closed it.
        static Control Get(MileRel form, string name)
        {
            return (Control)typeof(MileRel).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        static void Click(MileRel form, string name)
        {
            ((Button)Get(form, name)).PerformClick();
        }

        static MileRel Open()
        {
            var form = new MileRel();
            form.Show();
            return form;
        }

        // Runs the UI's messages until done() holds or 10 s pass.
        static void Pump(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // On timeout Pump returns without failing, and the assertions that follow report the
            // problem.
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Points DeployManifestUri at the manifest in the config file, agrees and installs until a message box is answered.
        MileRel Install(string deployManifestUri)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            // The old value is removed first so the setting holds only the new one.
            config.AppSettings.Settings.Remove("DeployManifestUri");
            config.AppSettings.Settings.Add("DeployManifestUri", deployManifestUri);
            config.Save();
            // Mono's RefreshSection reloads nothing: drop its cached configuration instead.
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            configSystem.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(configSystem, null);

            // Clearing here makes the wait below end only on a box raised by this install.
            messages.Clear();
            MileRel form = Open();
            // The first click accepts the licence and turns the button into Install, and the
            // second starts the install.
            Click(form, "btnInstall");
            Click(form, "btnInstall");
            // An install ends in a message box, either the offer to start the application or an
            // error.
            Pump(() => messages.Count > 0);
            return form;
        }

        [Fact]
        public void StartShowsTheLicence()
        {
            MileRel form = Open();
            Assert.Equal("End User Licence Agreement:", Get(form, "lblTop").Text);
            Assert.Contains("Zenrofen grants you", Get(form, "rtbEula").Text);
            Assert.Equal("Agree", Get(form, "btnInstall").Text);
        }

        [Fact]
        public void AgreeShowsTheLogAndProgress()
        {
            MileRel form = Open();
            Click(form, "btnInstall");
            Assert.False(Get(form, "rtbEula").Visible);
            Assert.True(Get(form, "lblLog").Visible);
            Assert.True(Get(form, "pbInstallationProgress").Visible);
            Assert.Equal("Install", Get(form, "btnInstall").Text);
        }

        [Fact]
        public void InstallFromTheDeploymentManifest()
        {
            MileRel form = Install(Server + "Dashboard.application");
            string log = Get(form, "lblLog").Text;
            Assert.Contains("Application Name:    Zenrofen Dashboard\nApplication Version: 1.0.0.0", log);
            Assert.Contains("Application installed!", log);
            Assert.Equal(100, ((ProgressBar)Get(form, "pbInstallationProgress")).Value);
            // Single shows that the start offer was the only box. Because it was answered No,
            // nothing was started.
            Assert.Contains("Do you want to start Zenrofen Dashboard?", Assert.Single(messages));
            Assert.True(File.Exists(Path.Combine(Shortcuts, "Zenrofen Dashboard.appref-ms")));
            Assert.Equal("Zenrofen Dashboard", Registry.CurrentUser.OpenSubKey(UninstallKey).GetValue("DisplayName"));

            // The second install finds the version folder already present, which makes the stub
            // return a store-bound activation context, and the form reports that the application
            // is already installed.
            Assert.Contains("Application is already installed", Get(Install(Server + "Dashboard.application"), "lblLog").Text);
        }

        [Fact]
        public void InstallErrorsAreShown()
        {
            // The server answers 404, so reading the manifest fails before any product name is
            // known.
            MileRel form = Install(Server + "missing.application");
            Assert.Contains("Make sure you are connected to the internet", Assert.Single(messages));
            Assert.DoesNotContain("Application Name", Get(form, "lblLog").Text);

            // A string that is not a URI fails before any download, and the form stays in the
            // accepted-licence state.
            Assert.Equal(MileRel.InstallationStates.ACCEPTED_EULA, Install("no URL").InstallationStatus);
            Assert.Contains("not a valid URL", Assert.Single(messages));
        }
    
        /// <summary>
        /// This writes the same values that an install writes, so the form sees an installed
        /// application without any download.
        /// </summary>
        static void AddUninstallEntry()
        {
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                entry.SetValue("DisplayName", "Zenrofen Dashboard");
                entry.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain Dashboard.application");
            }
        }

        [Fact]
        public void WatchSwitchesTheButtonsByTheUninstallEntry()
        {
            AddUninstallEntry();
            MileRel form = Open();
            // The form picks up the new entry only while messages are pumped, so this waits until
            // Uninstall is enabled.
            Pump(() => Get(form, "btnUninstall").Enabled);
            Assert.False(Get(form, "btnInstall").Enabled);

            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
            Pump(() => Get(form, "btnInstall").Enabled);
            Assert.False(Get(form, "btnUninstall").Enabled);
        }

        [Fact]
        public void UninstallStartsTheMaintenanceWithTheEntrysArguments()
        {
            var console = new StringWriter();
            Console.SetOut(console);
            MileRel form = Open();
            // With no entry, AskRemoveSoftware writes nothing to the console.
            form.AskRemoveSoftware();
            Assert.Equal("", console.ToString());

            AddUninstallEntry();
            Pump(() => Get(form, "btnUninstall").Enabled);
            Click(form, "btnUninstall");
            // The expected text is the entry's UninstallString without the rundll32.exe part.
            Assert.Contains("uninstallString:  dfshim.dll,ShArpMaintain Dashboard.application", console.ToString());
            Assert.DoesNotContain("Start process failed", console.ToString());
        }

        [Fact]
        public void StartApplicationRunsTheShortcut()
        {
            MileRel form = Open();
            form.InstallationStatus = MileRel.InstallationStates.DONE;
            // Before any install no shortcut exists, so starting it throws Win32Exception out of
            // the click.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => Click(form, "btnInstall"));

            Install(Server + "Dashboard.application");
            form = Open();
            form.InstallationStatus = MileRel.InstallationStates.DONE;
            // After the install the shortcut exists and chmod made it executable, so the same
            // click runs it without an exception.
            Click(form, "btnInstall");
        }
    }
}
