/*
 * Binds the backup mode settings to a BackupModeDialogCore and fills the choice lists from the
 * BackupMode and BackupFinishAction enums and the core's offline timeout units. Initialize must
 * run before Show, because Show reaches the title service and the definition editor through the
 * controller stored there.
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
    /// <summary>The backup mode, the finish action and waiting for an offline target.</summary>
    public partial class BackupModePage : UserControl, IPage
    {
        public static readonly string NAME = typeof(BackupModePage).Name;

        private readonly BackupModeDialogCore dialogCore = new BackupModeDialogCore();

        public BackupModePage()
        {
            InitializeComponent();
            BackupModeLabel.Content = BackupModePageResources.BackupModeLabel();
            FinishActionLabel.Content = BackupModePageResources.FinishActionLabel();
            OfflineTimeoutLabel.Content = BackupModePageResources.OfflineTimeoutLabel();
            // Enum.GetValues lists every member, so new BackupMode or BackupFinishAction values
            // appear without change here.
            BackupModeComboBox.ItemsSource = Enum.GetValues(typeof(BackupMode));
            FinishActionComboBox.ItemsSource = Enum.GetValues(typeof(BackupFinishAction));
            OfflineTimeoutResolution.ItemsSource = BackupModeDialogCore.OFFLINE_TIMEOUT_UNITS;
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
            // The core looks up services through the same controller as the page, and it is given
            // that controller before it becomes the DataContext.
            dialogCore.ServiceLocator = controller;
            DataContext = dialogCore;
        }

        public void Show(params object[] parameters)
        {
            PageController.GetService<ITitleService>().UpdateTitle(PageController.GetService<IBackupDefinitionEditor>().NiceFileName, this);
            // Read from the core on every Show.
            DescriptionView.Document = dialogCore.BackupModeDescription;
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }
    }
}
