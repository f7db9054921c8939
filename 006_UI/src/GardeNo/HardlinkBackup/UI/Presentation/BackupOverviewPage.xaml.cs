/*
 * Shows the open backup definition through a BackupOverviewDialogCore: the source directories, the
 * target, the existing backup sets and links to the settings pages. Show reloads the core and
 * joins the descriptions of the settings pages registered as services into one document. Sources
 * are added and edited through the directory view service, with the core's SourceDirectoryUpdated
 * as callback. They are removed directly on the definition, followed by a reload. ValidatePage
 * requires at least one source and a non-blank target.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.HardlinkBackup.UI.Presentation.Controls;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>
    /// The open backup definition at a glance: sources, target, the existing backup sets, and links to the
    /// pages of its settings with their descriptions.
    /// </summary>
    public partial class BackupOverviewPage : UserControl, IPage
    {
        public static readonly string NAME = typeof(BackupOverviewPage).Name;

        private readonly BackupOverviewDialogCore dialogCore = new BackupOverviewDialogCore();

        public BackupOverviewPage()
        {
            InitializeComponent();
            ExecuteButton.Content = GlobalStrings.ExecuteButtonContent();
            SaveButton.Content = GlobalStrings.SaveButtonContent();
            SaveAsButton.Content = GlobalStrings.SaveAsButtonContent();
            CloseButton.Content = GlobalStrings.ClosePageButtonContent();
            SourceDirectoriesLabel.Content = BackupOverviewPageResources.SourceDirectoriesLabel();
            AddSourceDirectoryButton.Content = BackupOverviewPageResources.AddSourceDirectoryButton();
            TargetDirectoryLabel.Content = BackupOverviewPageResources.TargetDirectoryLabel();
            ChooseTargetButton.Content = GlobalStrings.DirectoryChooseButtonContent();
            BackupModeLink.Content = BackupOverviewPageResources.BackupModeLink();
            BackupOptionsLink.Content = BackupOverviewPageResources.BackupOptionsLink();
            SchedulingLink.Content = BackupOverviewPageResources.SchedulingLink();
            NotificationLink.Content = BackupOverviewPageResources.NotificationLink();
            CleanUpLink.Content = BackupOverviewPageResources.CleanUpLink();
            ExistingBackupSetsLabel.Content = BackupOverviewPageResources.ExistingBackupSetsLabel();
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
            dialogCore.ServiceLocator = controller;
            DataContext = dialogCore;
            // The backup set list gets the model's GetTargetNumber as a delegate in its Tag; the
            // delegate is bound to the BackupModel instance the core holds at Initialize.
            ExistingBackupSetsListView.Tag = new System.Func<string, int>(dialogCore.BackupModel.GetTargetNumber);
        }

        public void Show(params object[] parameters)
        {
            // Reloaded on every Show, so changes made on other pages appear.
            dialogCore.Load();
            PageController.GetService<ITitleService>().UpdateTitle(dialogCore.BackupModel.NiceFileName, this);

            // the descriptions of the settings pages, one after the other
            var document = new FlowDocument();
            // A service that is not registered yields null through ?., and Where drops it, so a
            // missing help service only leaves its description out; the array order is the order
            // in the document.
            foreach (FlowDocument part in new[]
                     {
                         PageController.GetService<IBackupModeHelp>()?.BackupModeDescription,
                         PageController.GetService<IBackupOptionsHelp>()?.BackupOptionsDescription,
                         PageController.GetService<IScheduleEditor>()?.SchedulingDescription,
                         PageController.GetService<INotificationHelp>()?.NotificationDescription,
                         PageController.GetService<ICleanUpHelp>()?.CleanUpDescription,
                     }.Where(d => d != null))
            {
                // The blocks are copied to a list first because adding a block to this document
                // takes it out of its source, which would change the collection being enumerated.
                document.Blocks.AddRange(part.Blocks.ToList());
            }
            DescriptionView.Document = document;
        }

        public bool ValidatePage(bool allowUserInteraction)
        {
            BackupDefinitionTO definition = dialogCore.BackupModel.BackupDefinition;
            // Valid needs at least one source directory and a target that is not null, empty or
            // whitespace; one source with the target "   " fails.
            bool valid = definition.SourceDirectories.Count > 0 && !string.IsNullOrWhiteSpace(definition.TargetDirectory);
            // With allowUserInteraction false the check stays silent and only returns the result.
            if (!valid && allowUserInteraction)
            {
                MessageBoxHelper.ShowErrorMessage(GlobalStrings.ErrorValidation());
            }
            return valid;
        }

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }

        private void AddSourceDirectoryButtonClick(object sender, RoutedEventArgs e)
        {
            // New sources start from an empty SourceDirectoryTO, and the core's
            // SourceDirectoryUpdated is handed over as the callback for when the dialog saves.
            PageController.GetService<IDirectoryView>().LoadAndShowNewDirectory(new SourceDirectoryTO(),
                dialogCore.BackupModel.BackupDefinition.AllowSingleRootDirectory, dialogCore.SourceDirectoryUpdated);
        }

        private void SourceDirectoryControlOpen(object sender, RoutedEventArgs e)
        {
            var directory = (SourceDirectoryTO)((FrameworkElement)sender).DataContext;
            // Passing null as the valid names lets the source take any name.
            PageController.GetService<IDirectoryView>().LoadAndShowExisting(directory,
                dialogCore.BackupModel.BackupDefinition.AllowSingleRootDirectory, dialogCore.SourceDirectoryUpdated, null);
        }

        private void SourceDirectoryControlRemove(object sender, RoutedEventArgs e)
        {
            // Removes the clicked control's source from the definition and reloads the core so the
            // list shows the change.
            dialogCore.BackupModel.BackupDefinition.SourceDirectories.Remove((SourceDirectoryTO)((FrameworkElement)sender).DataContext);
            dialogCore.Load();
        }

        private void ChooseTargetButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowserDialog { SelectedPath = dialogCore.BackupModel.BackupDefinition.TargetDirectory, ShowNewFolderButton = true };
            // The target changes only when the dialog returns true; cancelling keeps the current
            // path.
            if (dialog.ShowDialog(this.GetParentWindow()) == true)
            {
                dialogCore.BackupModel.BackupDefinition.TargetDirectory = dialog.SelectedPath;
            }
        }

        private void PageLinkClick(object sender, RoutedEventArgs e)
        {
            // Each page link carries the name of the page to show in its Tag.
            PageController.ShowPage((string)((FrameworkElement)sender).Tag);
        }

        private void BackupSetControlOpen(object sender, RoutedEventArgs e)
        {
            // The clicked control's DataContext is the backup set to show.
            PageController.GetService<IBackupSetView>().ShowBackupSet((BackupSetTO)((FrameworkElement)sender).DataContext);
        }
    }
}
