/*
 * Shows the outcome of a finished backup or restore run, then brings itself forward through the
 * page controller. ShowSummary and ShowRestoreSummary both lead into Load. Load sets the state
 * icon and text, then fills the statistics panel, the backup set list, the log link and the error
 * list from the first backup set and the given summary. Initialize must run before either call,
 * because Load ends with PageController.ShowPage. The log path that Load keeps is the one the log
 * link opens later.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>The result of a backup or restore run: its state, figures, backup sets, log and errors.</summary>
    public partial class SummaryPage : UserControl, IPage, ISummaryView
    {
        /// <summary>
        /// Page name used both to show this page and to look up its help id in PageIdLookup.
        /// </summary>
        public static readonly string NAME = typeof(SummaryPage).Name;

        /// <summary>
        /// Log path of the first backup set from the last Load, or null; BackupLogLinkClick reads
        /// it.
        /// </summary>
        private string logFile;

        public SummaryPage()
        {
            InitializeComponent();
            BackButton.Content = SummaryPageStrings.BackButtonContent();
            CloseButton.Content = GlobalStrings.ClosePageButtonContent();
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
        }

        public void ShowSummary(BackupDefinitionTO source, WorkerState state, BackupSetTO[] targetBackupSets, BackupSummaryTO summary, bool cleanUpPending)
        {
            Load(state, targetBackupSets, summary, false);
        }

        public void ShowRestoreSummary(BackupDefinitionTO source, WorkerState state, BackupSetTO targetBackupSet, BackupSummaryTO summary, bool cleanUpPending)
        {
            // A restore has a single target set, wrapped in an array so it takes the same path
            // through Load as a backup.
            Load(state, new[] { targetBackupSet }, summary, true);
        }

        private void Load(WorkerState state, BackupSetTO[] backupSets, BackupSummaryTO summary, bool isRestore)
        {
            switch (state)
            {
                case WorkerState.FinishedSuccessful:
                    StatusImage.ShowOk();
                    StatusText.Text = BackupProgressPageStrings.WorkerStateFinishedSuccessful();
                    break;
                case WorkerState.FinishedWithErrors:
                    StatusImage.ShowWarning();
                    StatusText.Text = BackupProgressPageStrings.WorkerStateFinishedWithErrors();
                    break;
                case WorkerState.Stopped:
                    StatusImage.ShowSleep();
                    StatusText.Text = BackupProgressPageStrings.WorkerStateStopped();
                    break;
                // Any state not handled above, a failed run included, shows the error icon and
                // text.
                default:
                    StatusImage.ShowError();
                    StatusText.Text = BackupProgressPageStrings.WorkerStateFailed();
                    break;
            }

            // With no sets, or a null restore target, first is null, and the statistics, log and
            // errors rely on the given summary alone.
            BackupSetTO first = backupSets.FirstOrDefault();
            summary = summary ?? first?.BackupSummary;
            Statistics.Load(first, summary, isRestore);
            // A restore lists no backup sets, so only its state, figures, log and errors show.
            BackupSetsListView.ItemsSource = isRestore ? null : backupSets;
            logFile = first?.LogFile;
            BackupTargetLog.Text = logFile == null ? null : string.Format(SummaryPageStrings.BackupTargetLogText(), logFile);
            // With no summary the error list is empty and the header reports that there are no
            // errors.
            BackupErrorEntryTO[] errors = summary?.BackupErrorsAsArray ?? new BackupErrorEntryTO[0];
            ErrorListHeader.Content = errors.Length > 0 ? SummaryPageStrings.ErrorListHeaderErrors() : SummaryPageStrings.ErrorListHeaderNoErrors();
            ErrorEntriesListView.ItemsSource = errors;

            // Relies on Initialize having set the controller.
            PageController.ShowPage(NAME);
        }

        public void Show(params object[] parameters)
        {
            PageController.GetService<ITitleService>().UpdateTitle(PageController.GetService<IBackupController>().NiceFileName, this);
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }

        private void BackupSetControlOpen(object sender, RoutedEventArgs e)
        {
            // Each row's DataContext is the BackupSetTO it shows, because BackupSetsListView is
            // filled with the backup sets from Load.
            PageController.GetService<IBackupSetView>().ShowBackupSet((BackupSetTO)((FrameworkElement)sender).DataContext);
        }

        private void BackupLogLinkClick(object sender, RoutedEventArgs e)
        {
            if (logFile != null)
            {
                SystemUtilities.ShowFileInNotepad(logFile);
            }
        }
    }
}
