/*
 * Shows the backup or restore half of the progress page: a status icon and text, processed-count
 * and size lines, speed lines, the current task and a progress bar. SetOperation must run first;
 * it picks the message templates for the operation and mode and binds them to the shared _uiData
 * object. The caller then feeds UpdateStatus the backup and post-processing worker statuses.
 * UpdateStatus merges them into one state, refreshes _uiData and reads the replaced template
 * texts. Changing BackupWorkerState moves the count and size lines within the grid and raises
 * change notifications for the bound flag properties.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.Transfer;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using BackupOperation = GardeNo.HardlinkBackup.UI.DialogCore.BackupOperation;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    public sealed partial class BackupProgressBackupPart : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the figures the four text replacers read; UpdateStatus refreshes it from the
        /// backup worker status before any ReplacedText is read.
        /// </summary>
        private readonly BackupProgressInfo _uiData = new BackupProgressInfo();
        private WorkerState _backupWorkerState = WorkerState.Unknown;
        private BackupMode _mode = BackupMode.Normal;
        private BackupOperation _backupOperation = BackupOperation.Backup;
        private BackupTargetTO _backupTarget = null;

        /// <summary>
        /// Backing field for BackupDescriptionText.
        /// </summary>
        private string _backupDescriptionText; 
        /// <summary>
        /// The four replacers are rebuilt on every SetOperation call, so their templates always
        /// match the last operation and mode given.
        /// </summary>
        private TextVariableReplacer _filesCountReplacer;
        private TextVariableReplacer _sizeReplacer;
        private TextVariableReplacer _currentSpeedReplacer;
        private TextVariableReplacer _averageSpeedReplacer;
        /// <summary>
        /// Reused for each stop reason; every call re-reads a reason string into it, replacing the
        /// earlier content.
        /// </summary>
        private readonly StringParameters _backupMessageParameters; 

        public BackupProgressBackupPart(){
            InitializeComponent();
            // Makes this control the binding source for its own XAML, so the properties below and
            // their change notifications drive the view.
            DataContext = this;
            // Gives the replacers default templates so UpdateStatus works before the owner calls
            // SetOperation. This call does not use _backupMessageParameters, so it can run before
            // that field is assigned.
            SetOperation(BackupOperation.Backup, BackupMode.Normal, null);
            _backupMessageParameters = new StringParameters();
            _backupMessageParameters.AddBackUpVariableResolver();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name when a handler is attached.
        /// </summary>
        protected void OnPropertyChanged(String propertyName){
            if (PropertyChanged != null){
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        // **** Public Properties ****

        public bool RestoreMode{
            get{
                return _backupOperation == BackupOperation.Restore;
            }
        }

        /// <summary>
        /// Stores the operation, mode and target, sets the group box header, and builds the
        /// replacers from the template set that fits the case.
        /// </summary>
        public void SetOperation(BackupOperation backupOperation, BackupMode mode, BackupTargetTO backupTarget){
            _backupOperation = backupOperation;

            _mode = mode;
            _backupTarget = backupTarget;

            BackupMode? realMode = mode;  // null: restore (the engine's BackupMode has no Restore)
            if (backupOperation == BackupOperation.Backup){
                backupGroup.Header = BackupProgressBackupPartStrings.BackupStatusGroupBoxHeader();
            } else{
                backupGroup.Header = BackupProgressBackupPartStrings.BackupStatusGroupBoxRestoreHeader();
                // A restore ignores the mode argument. It always uses the Delete* message
                // templates below.
                realMode = null;
            }

            // A mode not listed here leaves the replacers from the previous call in place. All
            // templates share the same delimiters and the same _uiData source.
            switch (realMode){
            case BackupMode.Normal:
            case BackupMode.DataStore:
                _filesCountReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.LinkFilesCountProcessedMessage(), _uiData, "${", "}", ":", ",");
                _sizeReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.LinkSizeProcessedMessage(), _uiData, "${", "}", ":", ",");
                _currentSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.LinkCurrentSpeedMessage(), _uiData, "${", "}", ":", ",");
                _averageSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.LinkAverageSpeedMessage(), _uiData, "${", "}", ":", ",");
                break;
            case BackupMode.Move:
                _filesCountReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.MoveFilesCountProcessedMessage(), _uiData, "${", "}", ":", ",");
                _sizeReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.MoveSizeProcessedMessage(), _uiData, "${", "}", ":", ",");
                _currentSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.MoveCurrentSpeedMessage(), _uiData, "${", "}", ":", ",");
                _averageSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.MoveAverageSpeedMessage(), _uiData, "${", "}", ":", ",");
                break;
            case null:
                _filesCountReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.DeleteFilesCountProcessedMessage(), _uiData, "${", "}", ":", ",");
                _sizeReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.DeleteSizeProcessedMessage(), _uiData, "${", "}", ":", ",");
                _currentSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.DeleteCurrentSpeedMessage(), _uiData, "${", "}", ":", ",");
                _averageSpeedReplacer = TextVariableReplacer.FromText(BackupProgressBackupPartStrings.DeleteAverageSpeedMessage(), _uiData, "${", "}", ":", ",");
                break;
            }
        }

        /// <summary>
        /// Merges the backup and post worker states through ActiveState. A stop requested before
        /// either worker reports progress counts as not started. For example, StopRequested with
        /// both progress values at 0 returns Unknown, which collapses the control.
        /// </summary>
        private WorkerState CalculateWorkerState(WorkerStatus backupStatus, WorkerStatus postStatus){
            WorkerState backupState = backupStatus.WorkerState.ActiveState(postStatus.WorkerState);
            if (backupState == WorkerState.StopRequested
                && backupStatus.Progress.Progress <= 0
                && postStatus.Progress.Progress <= 0
            ){
                return WorkerState.Unknown;
            } else{
                return backupState;
            }
        }

        /// <summary>
        /// Updates the visual state and contents with the details of the current backup execution state. Updated part: Backup status part.
        /// </summary>
        public void UpdateStatus(WorkerStatus backupStatus, WorkerStatus postStatus, IProgressReportable totalProgress){
            // The property setter also rearranges the grid. The setter runs first so the layout
            // and the message below follow the same merged state.
            BackupWorkerState = CalculateWorkerState(backupStatus, postStatus);
            UpdateBackupStatusMessage(BackupWorkerState, backupStatus.StopReason);

            _uiData.Update(backupStatus);
            // Update the processed files count and size.
            primaryText.SetFormattedText(_filesCountReplacer.ReplacedText);
            secondaryText.SetFormattedText(_sizeReplacer.ReplacedText);

            // Update the progress bar and progress text.
            double totalPercent = ProgressHelper.CalculateProgress(new IProgressReportable[]{backupStatus, postStatus});
            if (totalPercent >= 0){
                progressBar.IsIndeterminate = false;
                progressBar.Value = ProgressHelper.CalculateProgress(new IProgressReportable[]{backupStatus, postStatus}) * 1000;
            } else{
                progressBar.IsIndeterminate = true;
            }

            // Backup task and speed lines appear only while the backup worker runs and names a
            // target path. If the backup is not running and the post worker is idle,
            // currentTaskText keeps its last text.
            if (backupStatus.WorkerState.IsRunning() && !string.IsNullOrEmpty(backupStatus.GetCurrentTargetPath())){
                currentTaskText.Text = backupStatus.FormatCurrentWorkTaskMessage(BackupProgressBackupPartStrings.ResourceManager(), "Backup_Message_", null, BackupWorkerStatusExtension.GetCalculateValue);
                runningDetailText.SetFormattedText(_currentSpeedReplacer.ReplacedText);
                runningExtraText.SetFormattedText(_averageSpeedReplacer.ReplacedText);
            } else{
                runningDetailText.Inlines.Clear();
                runningExtraText.Inlines.Clear();
                if (postStatus.WorkerState.IsWorking()){
                    currentTaskText.Text = postStatus.FormatCurrentWorkTaskMessage(BackupProgressBackupPartStrings.ResourceManager(), "Post_Message_", null, BackupWorkerStatusExtension.GetCalculateValue);
                }
            }
        }

        /// <summary>
        /// Sets visibility, icon and text for the merged state. Unknown hides the whole control.
        /// </summary>
        private void UpdateBackupStatusMessage(WorkerState state, string reason){
            switch (state){
            case WorkerState.Unknown:
                Visibility = Visibility.Collapsed;
                statusImage.ShowSleep();
                statusText.Text = BackupProgressPageStrings.WorkerStateInit();
                break;
            case WorkerState.Stopped:
            case WorkerState.StopRequested:
                Visibility = Visibility.Visible;
                statusImage.ShowSleep();
                statusText.Text = BackupProgressPageStrings.WorkerStateStopped();

                // The stop reason is a parameter string whose Message part is a resource key. When
                // the key resolves, the formatted message replaces the generic stopped text.
                // Otherwise the generic text stays.
                if (reason != null){
                    _backupMessageParameters.ReadFromParameterString(reason);
                    string message = BackupProgressPageStrings.GetResourceManager().GetString(_backupMessageParameters.Message);
                    if (message != null){
                        statusText.Text = _backupMessageParameters.Format(message);
                    }
                }
                break;
            case WorkerState.Running:
                Visibility = Visibility.Visible;
                statusImage.ShowRunning();
                statusText.Text = null;
                break;
            case WorkerState.Failed:
                Visibility = Visibility.Visible;
                statusImage.ShowError();
                statusText.Text = BackupProgressPageStrings.WorkerStateFailed();
                break;
            case WorkerState.HintsOrInfo:
                Visibility = Visibility.Visible;
                statusImage.ShowWarning();
                statusText.Text = BackupProgressPageStrings.WorkerStateFinishedWithErrors();
                break;
            case WorkerState.Success:
                Visibility = Visibility.Visible;
                statusImage.ShowOk();
                statusText.Text = BackupProgressPageStrings.WorkerStateFinishedSuccessful();
                break;
            default:
                break;
            }
        }

        // *** MODEL PROPERTIES ***

        public string BackupDescriptionText{
            get { return _backupDescriptionText; }
            set{
                _backupDescriptionText = value;
                OnPropertyChanged("BackupDescriptionText");
            }
        }

        /// <summary>
        /// The merged state of the backup and post workers. The setter returns early when the value
        /// is unchanged, which skips the relayout and the notifications.
        /// </summary>
        public WorkerState BackupWorkerState{
            get { return _backupWorkerState; }
            set{
                if (_backupWorkerState == value){
                	return;
                }
                _backupWorkerState = value;

                // While working, the count and size lines take full-width rows 5 and 6. Otherwise
                // they sit in column 2 of rows 0 and 1.
                if (_backupWorkerState.IsWorking()){
                    Grid.SetRow(primaryText, 5);
                    Grid.SetColumn(primaryText, 0);
                    Grid.SetColumnSpan(primaryText, 2);
                    Grid.SetRow(secondaryText, 6);
                    Grid.SetColumn(secondaryText, 0);
                    Grid.SetColumnSpan(secondaryText, 2);
                } else{
                    Grid.SetRow(primaryText, 0);
                    Grid.SetColumn(primaryText, 2);
                    Grid.SetColumnSpan(primaryText, 1);

                    Grid.SetRow(secondaryText, 1);
                    Grid.SetColumn(secondaryText, 2);
                    Grid.SetColumnSpan(secondaryText, 1);
                }

                OnPropertyChanged("BackupWorkerState");
                OnPropertyChanged("IsBackupNotRunning");
                OnPropertyChanged("IsBackupRunningOrStopped");
            }
        }

        /// <summary>
        /// True for Running and StopRequested. A fully Stopped state does not count.
        /// </summary>
        public bool IsBackupRunningOrStopped{
            get { return BackupWorkerState == WorkerState.Running || BackupWorkerState == WorkerState.StopRequested; }
        }

        public bool IsBackupNotRunning{
            get { return BackupWorkerState != WorkerState.Running; }
        }

        public bool IsBackupStarted{
            get { return BackupWorkerState != WorkerState.Unknown; }
        }
    }
}
