using System;
using System.Windows;
using GardeNo.License;
using GardeNo.Update;
using GardeNo.UI.Resources;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// Represents a class providing several predefined actions to start a progress update.
    /// </summary>
    public static class UpdateProgressAction
    {
        /// <summary>
        /// Checks for updates for the application with the specified name and base URI.
        /// The update action is performed on the dispatcher thread.
        /// </summary>
        /// <param name="applicationName">The name of the application to check for an update</param>
        /// <param name="applicationUri">The version URI of the application</param>
        /// <param name="licenseRegistry">The license registry containing the username/password pair to authenticate against the update server (optional)</param>
        /// <param name="askForUpdate">Indicates if the user must be asked whether he wants to download updates or not</param>
        /// <param name="messageDisplay">The message display where the update check message will be displayed</param>
        /// <param name="customData">Returns the custom version data of the current version, or null (both if an error occurred or if no data is available) (optional)</param>
        /// <param name="updateNeeded">Returns true if an update is to be performed</param>
        /// <returns>False if the application was up to date or could not be updated due to an exception</returns>
        public static bool CheckForApplicationUpdates(string applicationName, string applicationUri, LicenseRegistry licenseRegistry, bool askForUpdate,
            IMessageDisplay messageDisplay, out string customData, out bool updateNeeded)
        {
            // messageDisplay is not checked and must not be null.
            ArgumentChecker.CheckNotNull(applicationName, "applicationName");
            ArgumentChecker.CheckNotNull(applicationUri, "applicationUri");

            // The application dispatcher is captured so that the question and the dialog are shown
            // on the UI thread whichever thread calls this.
            var dispatcher = Application.Current.Dispatcher;
            /* display the check message */
            messageDisplay.ShowMessage(String.Format(CommonResources.Update_Check_Message, applicationName, applicationUri), Double.NaN);
            try
            {
                // Any failure from here on is logged and reported as false, with customData null
                // and updateNeeded false.
                var version = new ApplicationVersion(AssemblyHelper.AssemblyProduct, applicationUri, licenseRegistry);
                customData = version.CustomData;
                /* clear the check message */
                messageDisplay.ClearMessage();
                if (version.NeedsUpdate())
                {
                    updateNeeded = true;
                    bool startUpdate = true;
                    if (askForUpdate)
                    {
                        // The question box is shown directly on the UI thread, or through a
                        // blocking Invoke from another thread.
                        if (dispatcher.CheckAccess()) startUpdate = StartUpdate(version);
                        else startUpdate = (bool)dispatcher.Invoke((Func<ApplicationVersion, bool>)StartUpdate, version);
                    }
                    if (startUpdate)
                    {
                        /* the progress dialog has to be displayed modal for it to execute the update 
                         *  --> this the current threads needs to be unblocked so another thread must
                         *  be created and the current thread must wait that the progress dialog has
                         *  been closed
                         *  The update must be performed on the current thread */
                        if (dispatcher.CheckAccess())
                        {
                            /* the update is run while the dialog is shown modally */
                            ShowProgressDialog(version.ApplicationName, progressDialog =>
                            {
                                /* perform the update */
                                startUpdate = version.StartCurrentVersionUpdate(progressDialog.ProgressMonitor);
                            });
                        }
                        else
                        {
                            // Off the UI thread, the dialog is shown non-modally on the UI thread
                            // and the update runs on this thread. The dialog is closed on the UI
                            // thread afterwards.
                            var progressDialog = (ProgressDialog)Application.Current.Dispatcher.Invoke((Func<string, Action<ProgressDialog>, ProgressDialog>)ShowProgressDialog, version.ApplicationName, null);
                            /* perform the update */
                            try
                            {
                                startUpdate = version.StartCurrentVersionUpdate(progressDialog.ProgressMonitor);
                            }
                            finally
                            {
                                Application.Current.Dispatcher.Invoke((Action)progressDialog.Close);
                            }
                        }
                    }
                    // This is the update's result. It is false when the user declined.
                    return startUpdate;
                }
                updateNeeded = false;
            }
            catch (Exception ex)
            {
                Logging.Logger.Exception(ex);
                customData = null;
                updateNeeded = false;
            }
            return false;
        }

        /// <summary>
        /// Ask whether an update should be started or not, if the current version needs an update.
        /// </summary>
        /// <returns>True if the user wants to update, false otherwise</returns>
        private static bool StartUpdate(ApplicationVersion version)
        {
            /* ask the user if he wants to upgrade */
            var message = String.Format(CommonResources.Update_Question_Message, version.ApplicationName, version.CurrentVersionString);
            var title = String.Format(CommonResources.Update_Question_Title, version.ApplicationName, version.CurrentVersionString);
            // Only Ok counts as consent. Closing the box any other way declines the update.
            return MessageBoxHelper.ShowActionCancelMessage(Dialogs.MessageBox.MessageBoxType.Question, title, message, CommonResources.Update_Question_Button) == Dialogs.MessageBox.MessageBoxButton.Ok;
        }
        /// <summary>
        /// Shows the progress dialog that is used to display the update progress. 
        /// </summary>
        /// <param name="applicationName">The name of the application to update</param>
        /// <param name="showAction">An optional action that is invoked to display the dialog in modal mode for example</param>
        /// <returns>The created progress dialog instance</returns>
        private static ProgressDialog ShowProgressDialog(string applicationName, Action<ProgressDialog> showAction)
        {
            var progressDialog = new ProgressDialog(CommonResources.ResourceManager);
            progressDialog.Message = String.Format(CommonResources.Update_Message, applicationName);
            progressDialog.Title = String.Format(CommonResources.Update_Title, applicationName);
            // With an action, ShowModal runs it while the dialog is shown modally. Without one,
            // the dialog is shown non-modally and returned at once for the caller to close.
            if (showAction != null)
                progressDialog.ShowModal(showAction, progressDialog);
            else progressDialog.Show();
            return progressDialog;
        }
    }
}
