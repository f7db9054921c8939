/*
 * Binds backup set naming, the latest-set link, index mode, move detection, duplicate detection
 * and the pre/post command options to a BackupOptionsDialogCore. The constructor sets every label
 * and check box text from the string resources and lists the IndexMode and MoveDetectionMode
 * values. Initialize gives the core the controller and makes it the DataContext. Show then updates
 * the window title and the description. The page accepts hiding and closing at any time.
 */
using System;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>Naming of the backup sets, the latest-set link, index and move detection, and the pre/post commands.</summary>
    public partial class BackupOptionsPage : UserControl, IPage
    {
        public static readonly string NAME = typeof(BackupOptionsPage).Name;

        private readonly BackupOptionsDialogCore dialogCore = new BackupOptionsDialogCore();

        public BackupOptionsPage()
        {
            InitializeComponent();
            BackupNamingGroupLabel.Content = BackupOptionsPageStrings.BackupNamingGroupLabelContent();
            UseCustomNamingRuleCheckBox.Content = BackupOptionsPageStrings.UseCustomNamingRuleCheckBoxContent();
            CreateLatestBackupSetLinkCheckBox.Content = BackupOptionsPageStrings.CreateLatestBackupSetLinkCheckBoxContent();
            IndexModeLabel.Content = BackupOptionsPageStrings.IndexModeLabelContent();
            MoveDetectionModeLabel.Content = BackupOptionsPageStrings.MoveDetectionModeLabelContent();
            DetectDuplicatesCheckBox.Content = BackupOptionsPageStrings.DetectDuplicatesContent();
            PrePostScriptGroupLabel.Content = BackupOptionsPageStrings.PrePostScriptGroupLabelContent();
            EnablePreBackupScriptCheckBox.Content = BackupOptionsPageStrings.EnablePreBackupScriptContent();
            EnablePostBackupScriptCheckBox.Content = BackupOptionsPageStrings.EnablePostBackupScriptContent();
            // Enum.GetValues lists every member in the order of their underlying values, so a new
            // IndexMode or MoveDetectionMode member appears here without further change.
            IndexModeComboBox.ItemsSource = Enum.GetValues(typeof(IndexMode));
            MoveDetectionModeComboBox.ItemsSource = Enum.GetValues(typeof(MoveDetectionMode));
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
            // The core looks up services through the same controller as the page; this must happen
            // before Show, which reads the core's description.
            dialogCore.ServiceLocator = controller;
            DataContext = dialogCore;
        }

        public void Show(params object[] parameters)
        {
            // Titled with the open definition file's display name from the editor service.
            PageController.GetService<ITitleService>().UpdateTitle(PageController.GetService<IBackupDefinitionEditor>().NiceFileName, this);
            DescriptionView.Document = dialogCore.BackupOptionsDescription;
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }
    }
}
