// Stand-in for ClickOnce's System.Deployment.Application, which Mono does not have. It holds only what
// MileRel calls: it reads a deployment manifest (.application), downloads the files it names into a
// per-user store and installs them for this user as ClickOnce does: a Start menu shortcut (an executable
// sh script, since Mono opens a file only by running it) and an uninstall entry in the registry.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace System.Deployment.Application
{
    public class InPlaceHostingManager
    {
        private readonly Uri deploymentManifest;
        private XElement manifest;
        private string product, publisher, identity, store;
        private Version version;

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        /// <summary>
        /// launchInHostProcess is ignored here, while in ClickOnce it chooses whether the
        /// application runs inside the host process.
        /// </summary>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            if (deploymentManifest.Scheme != Uri.UriSchemeHttp && deploymentManifest.Scheme != Uri.UriSchemeHttps && !deploymentManifest.IsFile)
                throw new ArgumentException("Only http, https and file URIs are supported: " + deploymentManifest, "deploymentManifest");
            this.deploymentManifest = deploymentManifest;
        }

        public void GetManifestAsync()
        {
            ActivationContext context = null;
            RunAsync(caller =>
            {
                manifest = XElement.Load(deploymentManifest.AbsoluteUri);
                XElement description = Named("description").First();
                product = (string)Attribute(description, "product");
                publisher = (string)Attribute(description, "publisher");
                XElement assemblyIdentity = manifest.Elements().First(e => e.Name.LocalName == "assemblyIdentity");
                version = new Version((string)Attribute(assemblyIdentity, "version"));
                identity = string.Join(", ", assemblyIdentity.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName + "=" + a.Value));
                store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", product, version.ToString());

                // Mono's ActivationContext is always Loose; its form is set when the store holds this version.
                context = ActivationContext.CreatePartialActivationContext(new ApplicationIdentity(identity));
                if (Directory.Exists(store))
                    typeof(ActivationContext).GetField("_form", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context, ActivationContext.ContextForm.StoreBounded);
            }, error => GetManifestCompleted?.Invoke(this, new GetManifestCompletedEventArgs(error, product, version, context)));
        }

        /// <summary>
        /// grantApplicationTrust is ignored and only the runtime is checked, while the ClickOnce
        /// method also checks the application's trust and grants it when the argument is true.
        /// </summary>
        public void AssertApplicationRequirements(bool grantApplicationTrust)
        {
            // The oldest runtime that the manifest names; null, which is never newer, when it names none.
            Version needed = Named("compatibleFrameworks").Elements().Select(f => new Version((string)Attribute(f, "supportedRuntime"))).Min();
            if (needed > Environment.Version)
                throw new InvalidOperationException("The application needs runtime " + needed + "; this is " + Environment.Version + ".");
        }

        public void DownloadApplicationAsync()
        {
            var files = Named("dependentAssembly").ToList();
            RunAsync(caller =>
            {
                long total = Math.Max(1, files.Sum(f => (long?)Attribute(f, "size") ?? 0)), done = 0;
                Directory.CreateDirectory(store);
                foreach (XElement file in files)
                {
                    string codebase = ((string)Attribute(file, "codebase")).Replace('\\', '/');
                    // Each file is written as it arrives, with no check of its hash or of the
                    // manifest's signature, both of which ClickOnce verifies.
                    byte[] data = new WebClient().DownloadData(new Uri(deploymentManifest, codebase));
                    File.WriteAllBytes(Path.Combine(store, Path.GetFileName(codebase)), data);
                    done += data.Length;
                    int percent = (int)Math.Min(100, done * 100 / total);
                    caller.Post(_ => DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(percent)), null);
                }

                string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), publisher, product + ".appref-ms");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(shortcut)));
                File.WriteAllText(shortcut, "#!/bin/sh\necho '" + product + " " + version + " " + store + "'\n");
                Process chmod = Process.Start("chmod", "+x \"" + shortcut + "\"");
                chmod.WaitForExit();
                if (chmod.ExitCode != 0)
                    throw new IOException("Cannot make the shortcut executable: " + shortcut);

                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product))
                {
                    entry.SetValue("DisplayName", product);
                    entry.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain " + identity);
                }
            }, error => DownloadApplicationCompleted?.Invoke(this, new DownloadApplicationCompletedEventArgs(error)));
        }

        // Does the work on a pool thread and raises the completion on the caller's thread.
        private void RunAsync(Action<AsyncOperation> work, Action<Exception> completed)
        {
            AsyncOperation caller = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try { work(caller); }
                catch (Exception ex) { error = ex; }
                caller.PostOperationCompleted(__ => completed(error), null);
            });
        }

        private System.Collections.Generic.IEnumerable<XElement> Named(string localName)
        {
            if (manifest == null)
                throw new InvalidOperationException("The deployment manifest has not been read yet.");
            return manifest.Descendants().Where(e => e.Name.LocalName == localName);
        }

        private static XAttribute Attribute(XElement element, string localName)
        {
            return element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName);
        }
    }

    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Only these three results are carried, while the ClickOnce class also reports values such
        /// as the application identity and whether it is cached.
        /// </summary>
        internal GetManifestCompletedEventArgs(Exception error, string productName, Version version, ActivationContext activationContext)
            : base(error, false, null)
        {
            ProductName = productName;
            Version = version;
            ActivationContext = activationContext;
        }

        public string ProductName { get; private set; }
        public Version Version { get; private set; }
        public ActivationContext ActivationContext { get; private set; }
    }

    public class DownloadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        /// <summary>
        /// Only the percentage is kept, while the ClickOnce class also reports the bytes completed,
        /// the bytes total and the download state.
        /// </summary>
        internal DownloadProgressChangedEventArgs(int progressPercentage) : base(progressPercentage, null) { }
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadApplicationCompletedEventArgs(Exception error) : base(error, false, null) { }
    }
}
