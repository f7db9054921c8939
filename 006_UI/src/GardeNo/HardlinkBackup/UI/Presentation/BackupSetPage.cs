/*
 * A page that shows one finished backup set: statistics, target folder and log links, and a
 * restore command. Initialize must run first, because every other member uses the controller it
 * stores. ShowBackupSet loads the data into the statistics panel and into dialogCore, which the
 * XAML binds to, before asking the controller to show the page.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup;
using GardeNo.UI.Dialogs.Services;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.UI.DialogCore;
using System.Windows.Controls;
using GardeNo.UI.Dialogs;

namespace GardeNo.HardlinkBackup.UI.Presentation {
    /// <summary>
    /// Interaction logic for BackupSetPage.xaml
    /// </summary>
    public partial class BackupSetPage : UserControl, IBackupSetView, IPage {

        public static readonly string NAME = typeof(BackupSetPage).Name;

        private IPageController PageController { get; set; }

        public String PageName {
            get { return NAME; }
        }

        /// <summary>
        /// Serves as the page's DataContext and holds the current backup set. Initialize gives it
        /// the controller as its service locator.
        /// </summary>
        private readonly BackupSetDialogCore dialogCore = new BackupSetDialogCore();

        public BackupSetPage() {
            InitializeComponent();
            this.DataContext = dialogCore;
            this.CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.RestoreBackupSetCommand, RestoreCommand));
        }

        public void Initialize(IPageController controller) {
            this.PageController = controller;
            this.dialogCore.ServiceLocator = controller;
        }

        public void Show(params Object[] parameters) {
            this.PageController.GetService<ITitleService>().UpdateTitle(dialogCore.Title, this);
        }

        /// <summary>
        /// Both loads happen before ShowPage, so the page has its data by the time it becomes
        /// visible.
        /// </summary>
        public void ShowBackupSet(BackupSetTO backupSet) {
            this.Statistics.Load(backupSet, null, false);
            this.dialogCore.Load(backupSet);

            this.PageController.ShowPage(this.PageName);
        }

        /// <summary>
        /// Hands the currently loaded set to whichever restore view the controller supplies.
        /// </summary>
        private void RestoreCommand(object sender, ExecutedRoutedEventArgs e) {
            this.PageController.GetService<IRestoreBackupSetView>().ShowRestoreBackupSet(dialogCore.BackupSet);
        }

        /// <summary>
        /// The page has no input to check or save, so the navigation and close requests below
        /// always agree.
        /// </summary>
        public bool ValidatePage(bool allowUserInteraction) {
            return true;
        }

        public bool RequestHide(string nextPageToShow) {
            return true;
        }

        public void Hide() {
            // nothing todo
        }

        public bool RequestClose() {
            return true;
        }

        public void Close() {
            // nothing todo
        }

        /// <summary>
        /// The link's RequestNavigate is handled here, so the folder opens through SystemUtilities
        /// rather than by the hyperlink's own navigation.
        /// </summary>
        private void BackupTargetDirectoryLinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            SystemUtilities.ShowDirectoryInExplorer(dialogCore.BackupTargetDirectory);
        }

        private void BackupLogLinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            SystemUtilities.ShowFileInNotepad(dialogCore.BackupLogFile);
        }
    }
}
