/*
 * Shows the progress of deleting backup sets: a status icon and text, the backup sets being
 * deleted, the current directories or files, and a progress bar. UpdateProgress takes the delete
 * worker status, gathers the running statuses below its children and passes them to UpdateDisplay.
 * UpdateDisplay sets the status message and fills the texts. RefreshDeleteView resets the view, or
 * forces it to a stopped look with the hasError flag set. DeleteWorkerState and hasError together
 * decide the bound flag properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    public sealed partial class BackupProgressDeletePart : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Reused for each stop reason; every call re-reads a reason string into it.
        /// </summary>
        private readonly StringParameters _stopReasonParameters;

        public BackupProgressDeletePart(){
            InitializeComponent();
            DataContext = this;
            _stopReasonParameters = new StringParameters();
            DialogCore.BackupStringParameters.AddBackUpVariableResolver(_stopReasonParameters);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String propertyName){
            if (PropertyChanged != null){
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// While working, the bar is set from the top status as an integer out of 1000, and every
        /// running status under each child is collected. UpdateDisplay then gets updateProgress
        /// false so it does not overwrite that value.
        /// </summary>
        public void UpdateProgress(WorkerStatus deleteBackupSetWorkerStatus){
            List<WorkerStatus> runningStatus = new List<WorkerStatus>();
            if (deleteBackupSetWorkerStatus.WorkerState.IsWorking()){
                progressBar.Value = deleteBackupSetWorkerStatus.Progress.GetProgressAsInt(1000);
                foreach (WorkerStatus childStatus in deleteBackupSetWorkerStatus.ChildWorkerStatus){
                    runningStatus.AddRange(childStatus.FindAllRunningWorkerStatus(true));
                }
            }
            UpdateDisplay(deleteBackupSetWorkerStatus.WorkerState, runningStatus, false);
        }

        /// <summary>
        /// Throws for a null list. An empty list still updates the status message but leaves the
        /// running and item texts as they were.
        /// </summary>
        public void UpdateDisplay(WorkerState backupState, List<WorkerStatus> runningStatus, bool updateProgress){
            ArgumentChecker.CheckNotNull(runningStatus, "runningStatus");

            UpdateDeleteStatusMessage(backupState, runningStatus);

            if (backupState.IsWorking()){
                if (updateProgress){
                    double percent = ProgressHelper.CalculateProgress(runningStatus);
                    // A negative combined progress means unknown and is drawn as 0. Otherwise the
                    // fraction is scaled by 1000.
                    progressBar.Value = (percent < 0?0:percent*1000);
                }

                if (runningStatus.Count > 0){
                    runningText.Text = string.Format(BackupProgressDeletePageResources.CurrentDeleteBackupSets(), runningStatus.ToString(status => status.GetDeleteBackupSetDirectory(), ", ", GlobalStrings.LastEnumerationSeparator()));
                    // Lists only the statuses that have a delete directory name. A status that
                    // also has a file name uses the file message, and the others use the directory
                    // message.
                    itemsText.Text = runningStatus.Where(status => status.GetDeleteDirectoryName() != null).ToString(status => (status.GetDeleteFileName() == null ? status.FormatMessage(BackupProgressDeletePageResources.CurrentDeleteDirectory()) : status.FormatMessage(BackupProgressDeletePageResources.CurrentDeleteFile())), ", ", GlobalStrings.LastEnumerationSeparator());
                }
            }
        }

        /// <summary>
        /// Clears hasError first. In any state other than Unknown, the view is forced to stopped
        /// with hasError set. hasError is set before DeleteWorkerState so that the notifications
        /// raised by the setter already see it, which makes IsDeleteRunningOrStopped false.
        /// </summary>
        public void RefreshDeleteView(){
            hasError = false;
            if (DeleteWorkerState == WorkerState.Unknown){
                Visibility = Visibility.Collapsed;
                statusImage.ShowSleep();
                statusText.Text = BackupProgressPageStrings.WorkerStateInit();
                itemsText.Text = "";
            } else{
                hasError = true;
                DeleteWorkerState = WorkerState.StopRequested;
                Visibility = Visibility.Visible;
                statusImage.ShowSleep();
                statusText.Text = BackupProgressPageStrings.WorkerStateStopped();
                runningText.Text = "";
                itemsText.Text = "";
            }
        }

        /// <summary>
        /// Resets hasError, then stores the state, which raises the flag notifications.
        /// </summary>
        private void UpdateDeleteStatusMessage(WorkerState state, List<WorkerStatus> runningStatus){
            hasError = false;
            DeleteWorkerState = state;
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

                // Checks every running status. When more than one stop reason resolves to a
                // resource message, the last one wins.
                foreach (WorkerStatus workerStatus in runningStatus){
                    if (workerStatus.StopReason != null){
                        _stopReasonParameters.ReadFromParameterString(workerStatus.StopReason);
                        string message = BackupProgressPageStrings.GetResourceManager().GetString(_stopReasonParameters.Message);
                        if (message != null){
                            statusText.Text = _stopReasonParameters.Format(message);
                        }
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

        private WorkerState _deleteWorkerState = WorkerState.Unknown;

        /// <summary>
        /// Has no equality check, so every assignment raises all four notifications.
        /// </summary>
        public WorkerState DeleteWorkerState{
            get { return _deleteWorkerState; }
            set{
                _deleteWorkerState = value;
                OnPropertyChanged("DeleteWorkerState");
                OnPropertyChanged("IsDeleteStarted");
                OnPropertyChanged("IsDeleteNotRunning");
                OnPropertyChanged("IsDeleteRunningOrStopped");
            }
        }

        private bool hasError = false;

        public bool IsDeleteRunningOrStopped{
            // hasError suppresses this flag after RefreshDeleteView has forced the stopped state.
            get { return (DeleteWorkerState == WorkerState.Running || DeleteWorkerState == WorkerState.StopRequested) && !hasError; }
        }

        public bool IsDeleteNotRunning{
            get { return DeleteWorkerState != WorkerState.Running; }
        }

        public bool IsDeleteStarted{
            get { return DeleteWorkerState != WorkerState.Unknown; }
        }
    }
}
