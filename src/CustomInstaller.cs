/*
 * Runs a ClickOnce install through InPlaceHostingManager on behalf of a MileRel form, and reports
 * back through the form's InstallationStatus, AddToLog, SetProgress and InstallComplete.
 * InstallApplication builds the manager from a manifest URL and starts an asynchronous manifest
 * fetch. That fetch's completion handler checks requirements, logs the product name and version,
 * and then starts an asynchronous download. The download's progress and completion handlers drive
 * the progress bar and either finish or roll back. Each failure path shows a message box and sets
 * the state back to ACCEPTED_EULA, which re-enables Install through the property setter.
 */
using System;

namespace MileRel
{
    public class CustomInstaller
    {
        /// <summary>
        /// The form that started the install. Every handler calls it directly, so it must be a live
        /// form for the whole install.
        /// </summary>
        private MileRel installer = null;

        public CustomInstaller(MileRel installer)
        {
            this.installer = installer;
        }

        /// <summary>
        /// Created in InstallApplication and reused by the later handlers for the requirement check
        /// and the download, so it must outlive the manifest fetch.
        /// </summary>
        System.Deployment.Application.InPlaceHostingManager _iphm;

        public void InstallApplication(string deployManifestUriStr)
        {
            try
            {
                Uri deployManifestUri = new Uri(deployManifestUriStr);
                // The false argument asks for the application not to be launched inside a host
                // process.
                _iphm = new System.Deployment.Application.InPlaceHostingManager(deployManifestUri, false);
            }
            catch (UriFormatException ex)
            {
                System.Windows.Forms.MessageBox.Show("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                // Setting the property rather than the field reruns updateGUIStatus, so the button
                // reads Install again and the user can retry.
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
                return;
            }
            catch (PlatformNotSupportedException ex)
            {
                System.Windows.Forms.MessageBox.Show("Cannot install the application: This program requires Windows XP or higher. Error: " + ex.Message);
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
                return;
            }
            catch (ArgumentException ex)
            {
                // Reached, for example, when the configured URL is null: new Uri(null) throws
                // ArgumentNullException, which derives from ArgumentException, so the same
                // invalid-URL message is shown.
                System.Windows.Forms.MessageBox.Show("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
                return;
            }

            // The handler is attached before GetManifestAsync starts the fetch, so the completion
            // event cannot be missed.
            _iphm.GetManifestCompleted +=
                new System.EventHandler<System.Deployment.Application.GetManifestCompletedEventArgs>(
                    iphm_GetManifestCompleted);

            // Returns at once, and the form stays in INSTALLING. The rest of the install continues
            // in iphm_GetManifestCompleted.
            _iphm.GetManifestAsync();

        }

        /// <summary>
        /// Runs when the manifest fetch finishes. On any error it shows a message, returns to
        /// ACCEPTED_EULA so Install can be clicked again, and nothing is downloaded.
        /// </summary>
        private void iphm_GetManifestCompleted(object sender, System.Deployment.Application.GetManifestCompletedEventArgs e)
        {
            // Check for an error.
            if (e.Error != null)
            {
                string error;
                // When the error wraps another exception, the inner message is shown instead of
                // the outer one.
                if(e.Error.InnerException != null && e.Error.InnerException.Message != null)
                {
                    error = e.Error.InnerException.Message;
                }
                else
                {
                    error = e.Error.Message;
                }

                System.Windows.Forms.MessageBox.Show(
                    "Make sure you are connected to the internet, if you are behind a proxy you might need to configure the proxy as system proxy\n" +
                    " In internet explorer go to Tools->Internet Options->Connections->LAN settings->use proxy server\n" +
                    " If you do not know which proxy to use, contact your network administrator.\n" +
                    " Error details: " + error);
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;

                return;
            }


            #region Verify Requirements

            try
            {
                // Passing true grants the permissions the manifest requests. Any exception, such
                // as an unmet prerequisite, is caught below and ends the install before anything
                // is downloaded.
                _iphm.AssertApplicationRequirements(true);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("An error occurred while verifying the application. " + "\n" +
                    "Error: " + ex.Message + "\n" + " Try updating your windows installation");
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
                return;
            }
            #endregion

            installer.AddToLog(string.Format("Application Name:    {0}" + "\n" + "Application Version: {1}", e.ProductName, e.Version));

            // StoreBounded means the activation context points at an application already in the
            // local store. The download still goes ahead, and the case is only noted in the log.
            if (e.ActivationContext.Form == ActivationContext.ContextForm.StoreBounded)
            {
                installer.AddToLog("\n\n" + "Application is already installed in this machine.");
            }

            // Install the new application to the local machine.
            _iphm.DownloadProgressChanged +=
                new System.EventHandler<System.Deployment.Application.DownloadProgressChangedEventArgs>(
                    iphm_DownloadProgressChanged);
            // Both handlers are attached before DownloadApplicationAsync starts, so no progress or
            // completion event is lost.
            _iphm.DownloadApplicationCompleted +=
                new System.EventHandler<System.Deployment.Application.DownloadApplicationCompletedEventArgs>(
                    iphm_DownloadApplicationCompleted);

            try
            {
                // Only errors raised while starting the download land in this catch. Failures
                // during the download arrive later as e.Error in
                // iphm_DownloadApplicationCompleted.
                _iphm.DownloadApplicationAsync();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Cannot initiate download of application. Error: " + ex.Message);
                // Going through the property refreshes the GUI, so the button becomes "Install"
                // again.
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
            }

        }
        /// <summary>
        /// On success InstallComplete asks whether to start the application and then ends the
        /// process. On error a message is shown and the state returns to ACCEPTED_EULA.
        /// </summary>
        private void iphm_DownloadApplicationCompleted(object sender, System.Deployment.Application.DownloadApplicationCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                System.Windows.Forms.MessageBox.Show("Could not download and install application. Error: " + e.Error.Message);
                installer.InstallationStatus = MileRel.InstallationStates.ACCEPTED_EULA;
            }
            else
            {
                installer.AddToLog("\n\nApplication installed!\nYou may now run it from the Start menu.");
                installer.InstallComplete();
            }
  

        }

        private void iphm_DownloadProgressChanged(object sender, System.Deployment.Application.DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, which matches the progress bar's default
            // range; a report of 37 moves the bar to 37.
            installer.SetProgress(e.ProgressPercentage);
        }

    }
}
