using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>The figures of one backup or restore run: time, and files and sizes per kind of operation.</summary>
    public partial class StatisticsPanel : UserControl
    {
        private readonly BackupSummaryViewModel viewModel = new BackupSummaryViewModel();

        public StatisticsPanel()
        {
            InitializeComponent();
            DataContext = viewModel;
            BackupDateLabel.Content = StatisticsPanelResources.BackupDateLabel();
            DurationLabel.Content = StatisticsPanelResources.DurationLabel();
            CopiedLabel.Content = StatisticsPanelResources.CopiedLabel();
            LinkedLabel.Content = StatisticsPanelResources.LinkedLabel();
            MovedLabel.Content = StatisticsPanelResources.MovedLabel();
            UnchangedLabel.Content = StatisticsPanelResources.UnchangedLabel();
            DeletedLabel.Content = StatisticsPanelResources.DeletedLabel();
            TotalLabel.Content = StatisticsPanelResources.TotalLabel();
        }

        /// <summary>Shows the given summary, or the backup set's own one when none is given.</summary>
        public void Load(BackupSetTO backupSet, BackupSummaryTO summary, bool isRestore)
        {
            viewModel.ApplyBackupSummary(isRestore ? BackupMode.Mirror : backupSet?.BackupMode ?? BackupMode.Normal, summary ?? backupSet?.BackupSummary);
        }
    }
}
