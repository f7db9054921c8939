/*
 * Shows a backup set so the user can restore it, using a RestoreBackupSetDialogCore as the data
 * context. ShowRestoreBackupSet is the entry point: it loads the set into the core and the
 * statistics control, then asks the controller to display this page. The restore command asks for
 * confirmation and then passes the core's BackupRestoreDefinition to the IBackupController.
 * Source-directory buttons open the directory view with SourceDirectoryUpdated as the callback,
 * which edits that definition's source directory list. Every path here resolves services through
 * PageController, so Initialize has to come first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.HardlinkBackup.UI.Presentation.Controls;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>  Interaction logic for RestoreBackupSetPage  </summary>
    public partial class RestoreBackupSetPage: UserControl, IRestoreBackupSetView, IPage
    {
        public static readonly String NAME = typeof(RestoreBackupSetPage).Name;
        readonly RestoreBackupSetDialogCore dialogCore = new RestoreBackupSetDialogCore();

        public RestoreBackupSetPage()
        {
            InitializeComponent();
            DataContext = dialogCore;

            // When RestoreBackupSetCommand is raised inside this page, it runs the confirmation
            // and restore below.
            this.CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.RestoreBackupSetCommand, RestoreCommand));
        }

        IPageController PageController { get; set; }

        #region IPage

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
            dialogCore.ServiceLocator = controller;
        }

        public void Show(params object[] parameters)
        {
            // The title is refreshed each time the page is shown, not only when a set is loaded.
            PageController.GetService<ITitleService>().UpdateTitle(dialogCore.Title, this);
        }

        private void RestoreCommand(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxButton result = MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.INFORMATION,
                RestoreBackupSetPageResources.QuestionStartRestoreTitle(),
                RestoreBackupSetPageResources.QuestionStartRestoreMessage(),
                RestoreBackupSetPageResources.QuestionStartRestoreRestore());
            // Only ACTION starts the restore; CANCEL, and any other result, leaves everything
            // unchanged.
            switch (result)
            {
                case MessageBoxButton.CANCEL:
                    break;
                case MessageBoxButton.ACTION:
                    PageController.GetService<IBackupController>().ExecuteRestore(dialogCore.BackupRestoreDefinition);
                    break;
            }
        }


        public void ShowRestoreBackupSet(BackupSetTO backupSet)
        {
            PageController.GetService<ITitleService>().UpdateTitle(dialogCore.Title, this);

            // The data is loaded before ShowPage, so the page already holds the new set when it
            // appears.
            dialogCore.Load(backupSet);
            Statistics.Load(backupSet, null, true);

            PageController.ShowPage(PageName);
        }

        #endregion

        public bool ValidatePage(bool allowUserInteraction)
        {
            return true;
        }

        public bool RequestHide(string nextPageToShow)
        {
            return true;
        }

        public void Hide()
        {
        }

        public bool RequestClose()
        {
            return true;
        }

        public void Close()
        {
        }

        private void AddSourceDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            SourceDirectoryTO newDir = new SourceDirectoryTO();
            // A fresh SourceDirectoryTO is only added to the definition once the directory view
            // calls SourceDirectoryUpdated.
            PageController.GetService<IDirectoryView>().LoadAndShowNewDirectory(newDir, false, SourceDirectoryUpdated);
        }

        private void SourceDirectoryControlOpen(object sender, RoutedEventArgs e)
        {
            SourceDirectoryTO dir = ((SourceDirectoryControl)sender).SourceDirectory;
            // The directory view also receives the last path segment of each backup set directory.
            PageController.GetService<IDirectoryView>().LoadAndShowExisting(dir, false, SourceDirectoryUpdated, dialogCore.BackupSetDirectories.Select(path => PathUtilities.GetLastPathSegment(path)));
         }

        private void SourceDirectoryUpdated(SourceDirectoryTO sourceDirectory, bool isNewDir)
        {
            // Removing before adding keeps an edited directory from appearing twice; a new one is
            // simply appended, and an edited one is re-added at the end.
            dialogCore.BackupRestoreDefinition.BackupDefinition.SourceDirectories.Remove(sourceDirectory);
            dialogCore.BackupRestoreDefinition.BackupDefinition.SourceDirectories.Add(sourceDirectory);
        }

        private void SourceDirectoryControl_Remove(object sender, RoutedEventArgs e)
        {
            SourceDirectoryTO dir = ((SourceDirectoryControl)sender).SourceDirectory;
            dialogCore.BackupRestoreDefinition.BackupDefinition.SourceDirectories.Remove(dir);
        }
    }
}
