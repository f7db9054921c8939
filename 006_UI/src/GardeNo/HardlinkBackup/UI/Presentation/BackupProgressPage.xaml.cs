/*
 * Displays the live progress of one backup or restore session and lets the user pause, cancel or
 * close it. Connect hands the session to the dialog core, fills the scan, backup and delete part
 * controls with descriptions, posts a start message and hooks key handlers on the main window. The
 * core then raises UpdateWorkerStatus with the worker status tree. The page walks that tree to
 * find the scanner, up to two main target workers and the delete workers, and feeds each to its
 * part control along with the times and overall progress. Disconnect posts a result message chosen
 * by the final state, clears the title progress, disconnects the core and unhooks the key
 * handlers.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.Logging;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Worker.Progress;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using static GardeNo.HardlinkBackup.Engine.Workers.Full.FullRestoreWorker;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;
using BackupOperation = GardeNo.HardlinkBackup.UI.DialogCore.BackupOperation;

#endregion

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>
    /// Interaktionslogik fuer BackupProgressPage.xaml
    /// </summary>
    public partial class BackupProgressPage : UserControl, IBackupRunner, IPage
    {
        #region Constants

        /// <summary>
        /// Passed as the prefix argument to FormatMessage when UpdateWorkerStatus resolves the
        /// running work task's text from the page's string resources.
        /// </summary>
        public const string GLOBAL_MESSAGE_PREFIX = "Task_";

        #endregion

        #region Constructor

        /// <summary>
        /// The core is created at field initialization, so it exists before it becomes the binding
        /// source and before its two events are subscribed here.
        /// </summary>
        public BackupProgressPage()
        {
            this.InitializeComponent();
            // XAML bindings on this page resolve against the dialog core, not against the page
            // itself.
            this.DataContext = this.dialogCore;
            this.dialogCore.UpdateWorkerStatus += this.UpdateWorkerStatus;
            this.dialogCore.UpdateBackupDescription += this.UpdateBackupDescription;
        }
        #endregion

        #region Constants
        /// <summary>
        /// Used as PageName, as the page key for ShowPage, and as the source tag on every status
        /// message the page posts.
        /// </summary>
        public static readonly string NAME = typeof (BackupProgressPage).Name;
        /// <summary>
        /// Smallest unit passed to ToNiceString for elapsed, remaining and timeout durations.
        /// </summary>
        public static readonly TimeSpan MINIMUM_DISPLAY_TIMESPAN = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Remaining durations longer than this (1000 days) are treated as unknown by
        /// ShowRemaining, and the remaining and finish fields are hidden.
        /// </summary>
        public static readonly TimeSpan MAXIMUM_DISPLAY_TIMESPAN = TimeSpan.FromDays(1000);
        /// <summary>
        /// Resolution passed to ToNiceRelativeString for the start and finish times.
        /// </summary>
        public static readonly TimeSpan MINIMUM_DISPLAY_TIMERESOLUTION = TimeSpan.FromMinutes(1);
        #endregion

        #region Variables

        /// <summary>
        /// Readonly, so the event handlers subscribed in the constructor stay attached to the one
        /// core instance that Connect and Disconnect use.
        /// </summary>
        private readonly BackupProgressDialogCore dialogCore = new BackupProgressDialogCore();
        /// <summary>
        /// True only while Ctrl+Shift+D is held. While it is set, UpdateWorkerStatus logs each raw
        /// status tree.
        /// </summary>
        private bool debugMode = false;
        /// <summary>
        /// Last global task text that was logged. Keeping it lets the Info line be written once per
        /// change of text, not once per status update.
        /// </summary>
        private string lastmsg = null;

        #endregion
        #region Events
        #region Window Events

        /// <summary>
        /// Both left modifier keys must already be down when D is pressed. Right Ctrl or right
        /// Shift do not count, and any other key press clears the flag.
        /// </summary>
        private void hbw_PreviewKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.D && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                this.debugMode = true;
            }
            else
            {
                this.debugMode = false;
            }
        }

        /// <summary>
        /// Releasing any key ends debug mode, so logging stops as soon as the combination is let
        /// go.
        /// </summary>
        private void hbw_PreviewKeyUp(Object sender, KeyEventArgs e)
        {
            this.debugMode = false;
        }

        #endregion

        #region Events from BackupProgressDialogCore

        /// <summary>
        /// Handler for the core's status event. The whole body runs inside a try/catch that only
        /// logs, so an unexpected status tree cannot throw back into the code that raised the
        /// event.
        /// </summary>
        private void UpdateWorkerStatus(WorkerStatus workerStatus)
        {
            try
            {
                if (this.debugMode)
                {
                    // Logged at warning level, and only while the debug key combination is held.
                    Logger.Warn("WorkerStatus={0}", workerStatus);
                }

                String name = null;
                // The running worker's resource id gives the default label. A formatted message
                // from its current work task replaces that label when the formatting yields
                // non-null text.
                WorkerStatus mainStatus = workerStatus.FindRunningWorkerStatus<WorkerStatus>(true);
                if (mainStatus != null)
                {
                    name = BackupProgressPageStrings.GetResourceManager().GetString(mainStatus.WorkerRessourceId);
                    if (mainStatus.CurrentWorkTask != null)
                    {
                        // CalculateWorkTaskValue is handed in as a callback, so placeholders that
                        // need computing, such as the remaining timeout, are filled in at format
                        // time.
                        String completeName = mainStatus.CurrentWorkTask.FormatMessage(BackupProgressPageStrings.GetResourceManager(), GLOBAL_MESSAGE_PREFIX, null, this.CalculateWorkTaskValue);
                        if (completeName != null)
                        {
                            name = completeName;
                        }
                    }
                }

                // With no running worker, or no resource text for it, the global step line is
                // collapsed, not cleared.
                if (name != null)
                {
                    this.GlobalProgressStep.Visibility = Visibility.Visible;
                    this.GlobalProgressStep.Text = name;
                    if (this.lastmsg != name)
                    {
                        this.lastmsg = name;
                        Logger.Info("Global task: {0}", name);
                    }
                }
                else
                {
                    this.GlobalProgressStep.Visibility = Visibility.Collapsed;
                }

                // The backup scan worker is looked up first, then the restore scan worker.
                // Everything below reads the state and children of whichever is found.
                WorkerStatus mainWorker = workerStatus.FindStatusByWorkerName(ScanBackupWorker.NAME, true) ?? workerStatus.FindStatusByWorkerName(ScanRestoreWorker.NAME, true);

                this.StartTime.Text = workerStatus.Progress.StartTime.ToNiceRelativeString(DateTime.Now, MINIMUM_DISPLAY_TIMERESOLUTION);
                this.ElapsedTime.Text = workerStatus.Progress.TotalDuration.ToNiceString(true, MINIMUM_DISPLAY_TIMESPAN);
                // Until the scan worker has started, TimeSpan.MaxValue is passed, which
                // ShowRemaining treats as unknown and hides the remaining and finish fields.
                this.ShowRemaining((mainWorker.WorkerState.IsStarted() ? workerStatus.Progress.RemainingDuration : TimeSpan.MaxValue), workerStatus.Progress.FinishTime);

                // Overall progress is scaled with a factor of 1000 before it is set on the bar.
                this.TotalProgressBar.Value = workerStatus.Progress.GetProgressAsInt(1000);
                // The title progress is only updated while the root worker is running and its
                // progress is non-negative. Disconnect later clears it with -1 and NONE.
                if (workerStatus.WorkerState.IsRunning() && workerStatus.Progress.Progress >= 0)
                {
                    this.PageController.GetService<ITitleService>().ShowProgress(workerStatus.Progress.Progress, ProgressState.NORMAL);
                }

                // The scanner status is shown on the scan part and also passed to both backup
                // parts.
                WorkerStatus scannerStatus = mainWorker.FindChildStatusByRole("scanner");
                this.ScanPart.UpdateStatus(scannerStatus);

                // Main worker roles are indexed by target: index 0 is the first target and index 1
                // the second. The second target is only examined when the first one exists.
                WorkerStatus master1Worker = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetMainWorkerRole(0));
                List<WorkerStatus> deleteWorkers = new List<WorkerStatus>();
                if (master1Worker != null)
                {
                    // Each backup part receives its main worker, the "post" secondary worker of
                    // the same index and the shared scanner status.
                    WorkerStatus secondaryPostStatus = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetSecondaryWorkerRole(0, "post"));
                    this.BackupPart1.UpdateStatus(master1Worker, secondaryPostStatus, scannerStatus);
                    WorkerStatus secondaryOptionalStatus = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetSecondaryWorkerRole(0, "optional"));
                    // For the first target, the optional worker must also have child statuses.
                    // Running workers under it whose names start with the delete set prefix are
                    // collected for the delete part.
                    if (secondaryOptionalStatus != null && secondaryOptionalStatus.ChildWorkerStatus != null && secondaryOptionalStatus.ChildWorkerStatus.Length > 0)
                    {
                        deleteWorkers.AddRange(secondaryOptionalStatus.FindAllRunningWorkerStatus(true).Where(e=>e.WorkerName.StartsWith(DeleteBackupSetWorker.NAME_PREFIX)));
                    }

                    WorkerStatus master2Worker = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetMainWorkerRole(1));
                    if (master2Worker != null)
                    {
                        secondaryPostStatus = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetSecondaryWorkerRole(1, "post"));
                        this.BackupPart2.UpdateStatus(master2Worker, secondaryPostStatus, scannerStatus);
                        secondaryOptionalStatus = mainWorker.FindChildStatusByRole(ScanBackupWorker.GetSecondaryWorkerRole(1, "optional"));
                        if (secondaryOptionalStatus != null)
                        {
                            // Running delete set workers under the second target's optional worker
                            // are added to the same list, so the delete part shows both targets
                            // together.
                            deleteWorkers.AddRange(secondaryOptionalStatus.FindAllRunningWorkerStatus(true).Where(e=>e.WorkerName.StartsWith(DeleteBackupSetWorker.NAME_PREFIX)));
                        }
                    }
                }

                // Standalone delete worker found by name anywhere in the tree. It is used only
                // when no per-target delete workers were collected.
                WorkerStatus deleteWorker = workerStatus.FindStatusByWorkerName("DeleteWorker", true);

                // Priority: collected running delete set workers first, then the standalone delete
                // worker once it has left NOT_STARTED, and otherwise a plain refresh of the delete
                // view.
                if (deleteWorkers.Count > 0)
                {
                    this.DeletePart.UpdateDisplay(WorkerState.RUNNING, deleteWorkers, true);
                }
                else if (deleteWorker != null && deleteWorker.WorkerState != WorkerState.NOT_STARTED)
                {
                    this.DeletePart.UpdateProgress(deleteWorker);
                }
                else
                {
                    this.DeletePart.RefreshDeleteView();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Exception(ex, "Error on UpdateWorkerStatusInfo");
            }
        }

        /// <summary>
        /// Computes placeholder values for work task messages. Only "TimeoutRemaining" is handled,
        /// and every other key yields null. The task must carry a TimeSpan under "Timeout".
        /// </summary>
        private Object CalculateWorkTaskValue(WorkTaskInfo workTaskInfo, String key)
        {
            switch (key)
            {
                case "TimeoutRemaining":
                    TimeSpan timeout = (TimeSpan)workTaskInfo["Timeout"];
                    TimeSpan tryduration = workTaskInfo.Progress.TotalDuration;
                    // Example: a 5 minute timeout after 2 minutes of trying gives 3 minutes. After
                    // 6 minutes the difference is negative, so the full 5 minute timeout is shown.
                    TimeSpan remaining = timeout.Subtract(tryduration);
                    if (remaining.Ticks >= 0)
                    {
                        return remaining.ToNiceString(true, MINIMUM_DISPLAY_TIMESPAN);
                    }

                    return timeout.ToNiceString(true, MINIMUM_DISPLAY_TIMESPAN);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the remaining duration and the finish time, or marks both unknown. The label and
        /// value for each share one visibility.
        /// </summary>
        private void ShowRemaining(TimeSpan remainingDuration, DateTime finishTime)
        {
            Visibility visibility = Visibility.Visible;
            // Unknown when the remaining time is TimeSpan.MaxValue, when the finish time is
            // DateTime.MaxValue, or when the remaining time exceeds 1000 days. For example, 2 days
            // is shown, while 1001 days is hidden.
            if (remainingDuration.Equals(TimeSpan.MaxValue) || finishTime.Equals(DateTime.MaxValue) || (MAXIMUM_DISPLAY_TIMESPAN.CompareTo(remainingDuration) < 0))
            {
                visibility = Visibility.Collapsed;
                this.RemainingTime.Text = GlobalStrings.UnkownTimespan();
                this.FinishTime.Text = GlobalStrings.UnkownTimespan();
            }
            else
            {
                this.RemainingTime.Text = remainingDuration.ToNiceString(true,MINIMUM_DISPLAY_TIMESPAN);
                this.FinishTime.Text = finishTime.ToNiceRelativeString(DateTime.Now, MINIMUM_DISPLAY_TIMERESOLUTION);
            }

            this.RemainingLabel.Visibility = visibility;
            this.RemainingTime.Visibility = visibility;
            this.FinishTimeLabel.Visibility = visibility;
            this.FinishTime.Visibility = visibility;
        }

        #endregion
        #endregion

        #region IPage

        #region Property PageController

        /// <summary>
        /// Set only by Initialize. Every service lookup in Connect, Disconnect, Close and the
        /// button handlers depends on Initialize having run first.
        /// </summary>
        private IPageController PageController
        {
            get;
            set;
        }

        #endregion

        #region Implementation of IPage

        #region Property PageName

        public string PageName
        {
            get
            {
                return NAME;
            }
        }

        #endregion

        public void Initialize(IPageController controller)
        {
            this.PageController = controller;
            // Registers the page as the IBackupRunner service, which exposes Connect, Disconnect,
            // RequestCloseBackup and BackupFinishAction to the controller's other users.
            controller.RegisterService<IBackupRunner>(this);
        }

        /// <summary>
        /// Nothing to do here, because the page's content is filled by Connect.
        /// </summary>
        public void Show(params object[] parameters)
        {
        }

        /// <summary>
        /// Sets the same visibility on all four part controls.
        /// </summary>
        private void ShowParts(Boolean show)
        {
            this.ScanPart.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.BackupPart1.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.BackupPart2.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.DeletePart.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Order matters. The page is shown and the core connected before the overloads run,
        /// because they read ScanSourcesText and the descriptions from the core. Any session that
        /// is not a BackupSessionClient is handled as a restore session.
        /// </summary>
        public void Connect(IWorkerSessionClient session)
        {
            ArgumentChecker.CheckNotNull(session, "session");

            this.ShowParts(false);
            this.PageController.ShowPage(NAME);
            this.dialogCore.Connect(session);
            String message = "";
            if (session is BackupSessionClient)
            {
                message = this.Connect((BackupSessionClient)session);
            }
            else
            {
                message = this.Connect((RestoreSessionClient)session);
            }

            // The start message carries the description text built by the matching Connect
            // overload.
            this.PageController.GetService<IStatusMessageService>().PostMessage(MessageBoxType.INFORMATION, BackupProgressPageStrings.StatusMessageStartedTitle(), message, this.PageName);

            // --- register window events
            HardlinkBackupWindow window = (HardlinkBackupWindow)Application.Current.MainWindow;
            // The key handlers go on the main window so the debug combination works whatever has
            // focus. Disconnect removes them again.
            window.PreviewKeyDown += this.hbw_PreviewKeyDown;
            window.PreviewKeyUp += this.hbw_PreviewKeyUp;
        }

        /// <summary>
        /// Configures the parts for a backup and builds the start message. Descriptions are joined
        /// with "." and a line break, and the message ends with "."; for example, target "A" plus
        /// delete text "D" gives "A.", a line break, then "D.".
        /// </summary>
        private string Connect(BackupSessionClient backupSession)
        {
            BackupRunDefinitionTO runDefinition = backupSession.BackupRunDefinition;
            StringBuilder message = new StringBuilder();
            this.ScanPart.ScanSourcesText = this.dialogCore.ScanSourcesText;
            this.BackupPart1.SetOperation(BackupOperation.Backup, runDefinition.BackupDefinition.BackupMode, runDefinition.BackupTargets[0]);
            String text = this.dialogCore.GetBackupDescription(runDefinition.BackupTargets[0]);
            this.BackupPart1.BackupDescriptionText = text;
            message.Append(text);
            // A second target is configured only when there are at least two target directories.
            // Otherwise the second part is set to backup with a null target.
            if (runDefinition.BackupDefinition.TargetDirectories.Length > 1)
            {
                this.BackupPart2.SetOperation(BackupOperation.Backup, runDefinition.BackupDefinition.BackupMode, runDefinition.BackupTargets[1]);
                text = this.dialogCore.GetBackupDescription(runDefinition.BackupTargets[1]);
                this.BackupPart2.BackupDescriptionText = text;
                message.AppendLine(".");
                message.Append(text);
            }
            else
            {
                this.BackupPart2.SetOperation(BackupOperation.Backup, runDefinition.BackupDefinition.BackupMode, null);
            }

            this.DeletePart.detailText.Text = this.dialogCore.GetDeleteDescription();
            // The delete part starts as NOT_STARTED until UpdateWorkerStatus reports delete
            // workers.
            this.DeletePart.DeleteWorkerState = WorkerState.NOT_STARTED;
            if (this.dialogCore.GetDeleteDescription() != null)
            {
                message.AppendLine(".");
                message.Append(this.dialogCore.GetDeleteDescription());
            }
            message.Append(".");
            return message.ToString();
        }

        /// <summary>
        /// Both parts are set to Restore with Normal mode and no target. The start message is only
        /// the restore description followed by ".".
        /// </summary>
        private string Connect(RestoreSessionClient restoreSession)
        {
            StringBuilder message = new StringBuilder();
            this.ScanPart.ScanSourcesText = this.dialogCore.ScanSourcesText;
            this.BackupPart1.SetOperation(BackupOperation.Restore, BackupMode.Normal, null);
            String text = this.dialogCore.GetRestoreDescription();
            this.BackupPart1.BackupDescriptionText = text;
            message.Append(text);
            message.Append(".");

            this.BackupPart2.SetOperation(BackupOperation.Restore, BackupMode.Normal, null);
            this.DeletePart.detailText.Text = this.dialogCore.GetDeleteDescription();
            this.DeletePart.DeleteWorkerState = WorkerState.NOT_STARTED;
            return message.ToString();
        }

        /// <summary>
        /// Handler for the core's description event. A null run definition is taken to mean a
        /// restore, so only the first part gets the restore description.
        /// </summary>
        private void UpdateBackupDescription()
        {
            BackupRunDefinitionTO runDefinition = this.dialogCore.BackupRunDefinition;
            if (runDefinition != null)
            {
                BackupTargetTO backupTarget;

                // The first part is updated when at least one target exists, and the second part
                // only when a second target exists.
                if (runDefinition.BackupTargets.Count > 0)
                {
                    backupTarget = runDefinition.BackupTargets[0];
                    this.BackupPart1.BackupDescriptionText = this.dialogCore.GetBackupDescription(backupTarget);
                    if (runDefinition.BackupTargets.Count > 1)
                    {
                        backupTarget = runDefinition.BackupTargets[1];
                        this.BackupPart2.BackupDescriptionText = this.dialogCore.GetBackupDescription(backupTarget);
                    }
                }
            }
            else
            {
                this.BackupPart1.BackupDescriptionText = this.dialogCore.GetRestoreDescription();
            }
        }

        /// <summary>
        /// Returns whether closing may go ahead and, through abortBackup, whether the caller should
        /// abort. When the core is not connected, or the user may not cancel, closing is allowed
        /// without an abort.
        /// </summary>
        public bool RequestCloseBackup(out bool abortBackup)
        {
            if (this.dialogCore.IsConnected && this.dialogCore.PermissionCancelBackup)
            {
                switch (this.dialogCore.BackupOperation)
                {
                    case BackupOperation.Backup:
                        {
                            MessageBoxButton action = MessageBoxHelper.Show2ActionCancelMessage(MessageBoxType.WARNING, BackupProgressPageStrings.QuestionCancelOrContinueBackupTitle(), BackupProgressPageStrings.QuestionCancelOrContinueBackup(), BackupProgressPageStrings.QuestionCancelOrContinueBackupAbort(), BackupProgressPageStrings.QuestionCancelOrContinueBackupContinue());
                            switch (action)
                            {
                                // BUTTON2 requests an abort but refuses the close, and BUTTON3
                                // allows the close without an abort. Any other result refuses the
                                // close and requests no abort.
                                case MessageBoxButton.BUTTON2:
                                    abortBackup = true;
                                    return false;
                                case MessageBoxButton.BUTTON3:
                                    abortBackup = false;
                                    return true;
                                default:
                                    abortBackup = false;
                                    return false;
                            }
                        }
                    case BackupOperation.Restore:
                        MessageBoxButton action2 = MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.WARNING, BackupProgressPageStrings.QuestionCancelRestoreTitle(), BackupProgressPageStrings.QuestionCancelRestore(), BackupProgressPageStrings.QuestionCancelRestoreAction());
                        {
                            switch (action2)
                            {
                                // A running restore never allows the close here. BUTTON4 only
                                // decides whether an abort is requested.
                                case MessageBoxButton.BUTTON4:
                                    abortBackup = true;
                                    break;
                                default:
                                    abortBackup = false;
                                    break;
                            }

                            return false;
                        }
                }

            }

            abortBackup = false;
            return true;
        }

        /// <summary>
        /// Passed through unchanged from the dialog core.
        /// </summary>
        public BackupFinishAction BackupFinishAction
        {
            get
            {
                return this.dialogCore.FinishAction;
            }
        }

        /// <summary>
        /// Picks the status message type, title and text from the operation and the final worker
        /// state. States other than FINISHED, FINISHED_WITH_ERROR and CANCELED post no message.
        /// </summary>
        public void Disconnect()
        {
            MessageBoxType statusMessageType = MessageBoxType.NONE;
            String statusMessageTitle = null;
            String statusMessageText = null;
            bool isRestore = this.dialogCore.BackupOperation == BackupOperation.Restore;
            if (isRestore)
            {
                switch (this.dialogCore.WorkerState)
                {
                    case WorkerState.FINISHED:
                        statusMessageType = MessageBoxType.INFORMATION;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageRestoreFinishedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageRestoreFinishedMessage();
                        break;
                    case WorkerState.FINISHED_WITH_ERROR:
                        statusMessageType = MessageBoxType.WARNING;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageRestoreFinishedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageRestoreFinishedWEMessage();
                        break;
                    case WorkerState.CANCELED:
                        statusMessageType = MessageBoxType.ERROR;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageRestoreFailedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageRestoreFailedMessage();
                        break;
                }

            }
            else
            {
                switch (this.dialogCore.WorkerState)
                {
                    case WorkerState.FINISHED:
                        statusMessageType = MessageBoxType.INFORMATION;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageFinishedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageFinishedMessage();
                        break;
                    case WorkerState.FINISHED_WITH_ERROR:
                        statusMessageType = MessageBoxType.WARNING;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageFinishedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageFinishedWEMessage();
                        break;
                    case WorkerState.CANCELED:
                        statusMessageType = MessageBoxType.ERROR;
                        statusMessageTitle = BackupProgressPageStrings.StatusMessageFailedTitle();
                        statusMessageText = BackupProgressPageStrings.StatusMessageFailedMessage();
                        break;
                }
            }

            if (statusMessageText != null)
            {
                BackupSummaryTO backupSummary = this.dialogCore.BackupSummary;
                BackupErrorEntryTO[] backupErrors = backupSummary.BackupErrorsAsArray;
                // The text is a format string filled with the duration, the total error count and
                // the count of entries with severity ERROR. For example, 3 entries, 1 of them
                // ERROR, gives 3 and 1.
                statusMessageText = String.Format(statusMessageText, backupSummary.Duration.ToNiceString(false), backupErrors.Length, backupErrors.Where(e => e.Severity == ErrorSeverity.ERROR).Count());
                Logger.Debug("Show finish message on status.");
                this.PageController.GetService<IStatusMessageService>().PostMessage(statusMessageType, statusMessageTitle, statusMessageText, this.PageName);
            }

            Logger.Debug("Finish progress.");
            // The title progress is cleared before the core disconnects, so nothing from the
            // finished session is left shown.
            this.PageController.GetService<ITitleService>().ShowProgress(-1, ProgressState.NONE);
            this.dialogCore.Disconnect();

            // --- unregister window events
            HardlinkBackupWindow window = (HardlinkBackupWindow)Application.Current.MainWindow;
            window.PreviewKeyDown -= this.hbw_PreviewKeyDown;
            window.PreviewKeyUp -= this.hbw_PreviewKeyUp;
        }

        public bool ValidatePage(bool allowUserInteraction)
        {
            // This page never blocks validation.
            return true;
        }

        public bool RequestHide(string nextPageToShow)
        {
            // Hiding is never refused.
            return true;
        }

        public void Hide()
        {
        }

        public bool RequestClose()
        {
            bool abortBackup;
            // Only the close decision is used here. The abort flag is discarded.
            return this.RequestCloseBackup(out abortBackup);
        }

        public void Close()
        {
            // Closing the page stops the backup through the controller.
            this.PageController.GetService<IBackupController>().StopBackup();
        }

        #endregion
        #endregion

        /// <summary>
        /// Asks for confirmation only when the core is connected and the user may cancel. Otherwise
        /// the click does nothing.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.dialogCore.IsConnected && this.dialogCore.PermissionCancelBackup)
            {
                switch (this.dialogCore.BackupOperation)
                {
                    case BackupOperation.Backup:
                        {
                            MessageBoxButton action = MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.WARNING, BackupProgressPageStrings.QuestionCancelBackupTitle(), BackupProgressPageStrings.QuestionCancelBackup(), BackupProgressPageStrings.QuestionCancelBackupAction());
                            switch (action)
                            {
                                // Only BUTTON4 stops the run, and any other result leaves it
                                // running.
                                case MessageBoxButton.BUTTON4:
                                    this.PageController.GetService<IBackupController>().StopBackup();
                                    break;
                            }

                        }
                        break;
                    case BackupOperation.Restore:
                        {
                            MessageBoxButton action = MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.WARNING, BackupProgressPageStrings.QuestionCancelRestoreTitle(), BackupProgressPageStrings.QuestionCancelRestore(), BackupProgressPageStrings.QuestionCancelRestoreAction());
                            switch (action)
                            {
                                case MessageBoxButton.BUTTON4:
                                    this.PageController.GetService<IBackupController>().StopBackup();
                                    break;
                            }

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Execution is paused before the dialog opens, so work stays paused while the user
        /// decides. Any operation other than Restore uses the backup texts.
        /// </summary>
        private void PauseButton_OnClick(object sender, RoutedEventArgs e)
        {
            String textPauseYes;
            String textPauseNo;
            switch (this.dialogCore.BackupOperation)
            {
                default:
                    textPauseYes = BackupProgressPageStrings.OperationBackupPausedMessage();
                    textPauseNo = BackupProgressPageStrings.QuestionCancelBackupAction();
                    break;

                case BackupOperation.Restore:
                    textPauseYes = BackupProgressPageStrings.QuestionOperationRestorePausedMessage();
                    textPauseNo = BackupProgressPageStrings.QuestionCancelRestoreAction();
                    break;
            }

            this.dialogCore.PauseExecution(true);
            MessageBoxWindow msgBox = MessageBoxHelper.BuildMessageBoxWindow(MessageBoxType.QUESTION, BackupProgressPageStrings.QuestionOperationPausedTitle(), textPauseYes);
            msgBox.AddButton(textPauseNo, MessageBoxButton.BUTTON3);
            msgBox.AddButton(BackupProgressPageStrings.QuestionOperationPausedResume(), MessageBoxButton.BUTTON2);
            msgBox.ShowDialog();
            switch ((MessageBoxButton)msgBox.Result)
            {
                // BUTTON1 is handled like resume (BUTTON2), so it also resumes execution.
                case MessageBoxButton.BUTTON1:
                case MessageBoxButton.BUTTON2:
                    this.dialogCore.PauseExecution(false);
                    break;

                case MessageBoxButton.BUTTON3:
                    // BUTTON3 aborts the run through the core with a fixed reason text.
                    this.dialogCore.Abort("Abort by user");
                    break;
            }
        }

    }
}
