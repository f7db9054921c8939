/*
 * A user control that shows the scan phase of a backup: a status icon and text, a progress bar,
 * the current directory and file, and count and size lines. The control is its own DataContext, so
 * the XAML binds straight to its properties. Each status snapshot goes to UpdateStatus, which
 * stores it, updates the worker state and header, and then re-renders the count and size
 * templates. Those templates read the Scanned* getters, which use the stored snapshot, so
 * UpdateStatus must run before any of them is read.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.UI.Utilities;
using BackupOperation = GardeNo.HardlinkBackup.UI.DialogCore.BackupOperation;

namespace GardeNo.HardlinkBackup.UI.Presentation {
    /// <summary>
    /// Interaction logic for BackupProgressScanPart.xaml
    /// </summary>
    public partial class BackupProgressScanPart : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// The attribute targets the compiler-generated delegate field behind the event, so any
        /// serialization of this object skips the subscribers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when someone has subscribed. The WPF bindings set up by the
        /// constructor's DataContext assignment are the usual listeners.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string scanSourcesText;

        /// <summary>
        /// Last snapshot given to UpdateStatus. It stays null until the first call, and every
        /// Scanned* and Has* getter dereferences it.
        /// </summary>
        private WorkerStatus scanStatus;
        /// <summary>
        /// Starts at NotStarted, so the setter's equality check suppresses notifications until a
        /// different state arrives.
        /// </summary>
        private WorkerState scanWorkerState = WorkerState.NotStarted;

        /// <summary>
        /// Built once in the constructor from the message template, with this control passed in as
        /// well. UpdateStatus reads ReplacedText from it on every call.
        /// </summary>
        private readonly TextVariableReplacer scanCountMessageReplacer;
        private readonly TextVariableReplacer scanSizeMessageReplacer;
        /// <summary>
        /// Reused across calls. ReadFromParameterString refills it whenever a scan stops with a
        /// reason.
        /// </summary>
        private readonly StringParameters stopReasonParameters;

        /// <summary>
        /// DataContext is set to the control itself before the replacers are built. This lets the
        /// Grid.Row and DataTrigger bindings in the XAML resolve against its own properties.
        /// </summary>
        public BackupProgressScanPart() {
            InitializeComponent();
            DataContext = this;
            this.scanCountMessageReplacer = TextVariableReplacer.FromText(BackupProgressScanPartStrings.ScanCountMessage(), this, "${", "}", ":", ",");
            this.scanSizeMessageReplacer = TextVariableReplacer.FromText(BackupProgressScanPartStrings.ScanSizeMessage(), this, "${", "}", ":", ",");
            this.stopReasonParameters = new StringParameters();
            DialogCore.BackupStringParameters.AddBackUpVariableResolver(this.stopReasonParameters);
        }

        /// <summary>
        /// Sub-operation key groups passed to GetSize. The copy group holds both the directory-copy
        /// key and the file-copy key in one array, so ScannedFilesCopySize covers both kinds of
        /// copy.
        /// </summary>
        private static readonly string[] SCAN_SUB_OPERATION_COPY = new string[] { BackupOperationClass.DirectoryCreate.GetAsScanSubOperation(), BackupOperationClass.FileCopy.GetAsScanSubOperation() };
        private static readonly string[] SCAN_SUB_OPERATION_LINK = new string[] { BackupOperationClass.FileLink.GetAsScanSubOperation() };
        private static readonly string[] SCAN_SUB_OPERATION_MOVE = new string[] { BackupOperationClass.FileMove.GetAsScanSubOperation() };
        private static readonly string[] SCAN_SUB_OPERATION_DELETE = new string[] { BackupOperationClass.FileDelete.GetAsScanSubOperation() };

        /// <summary>
        /// The snapshot is stored first because the ScanWorkerState notifications and the replacer
        /// texts read from it. Progress is scaled to 0–1000 to match the ProgressBar's Maximum.
        /// When GetScanFile returns null, the directory and file text keep their previous values.
        /// The count and size lines are refreshed in every state, not only while working.
        /// </summary>
        public void UpdateStatus(WorkerStatus scanStatus) {
            this.scanStatus = scanStatus;

            ScanWorkerState = scanStatus.WorkerState;

            this.UpdateStatusLabel(scanStatus.WorkerState, scanStatus.StopReason);

            if (scanStatus.WorkerState.IsWorking()) {
                ScanProgressBar.Value = scanStatus.Progress.GetProgressAsInt(1000);
                if (scanStatus.GetScanFile() != null) {
                    this.CurrentScanFile.Text = PathUtilities.GetFileName(this.scanStatus.GetScanFile(), true);
                    this.CurrentScanDirectory.Text = this.scanStatus.GetScanDirectory();
                }
            }

            this.ScanCount.SetFormattedText(scanCountMessageReplacer.ReplacedText);
            this.ScanSize.SetFormattedText(scanSizeMessageReplacer.ReplacedText);
        }

        /// <summary>
        /// Maps each worker state to visibility, icon and header text. NotStarted uses Hidden
        /// rather than Collapsed, so the control keeps its layout space. An unlisted state leaves
        /// all three unchanged.
        /// </summary>
        private void UpdateStatusLabel(WorkerState workerState, string stopreason) {
            switch (workerState) {
                case WorkerState.NotStarted:
                    this.Visibility = Visibility.Hidden;
                    this.ScanStatusImage.ShowSleep();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateInit();
                    break;
                case WorkerState.Paused:
                case WorkerState.Stopped:
                    this.Visibility = Visibility.Visible;
                    ScanStatusImage.ShowSleep();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateStopped();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateStopped();
                    // The stop reason is a parameter string, and its Message is used as a resource
                    // key. If the resource manager returns null for that key, the generic stopped
                    // text set above stays.
                    if (stopreason != null) {
                        stopReasonParameters.ReadFromParameterString(stopreason);
                        String stopreasonMessage = BackupProgressPageStrings.GetResourceManager().GetString(stopReasonParameters.Message);
                        if (stopreasonMessage != null) {
                            this.ScanStatusText.Text = stopReasonParameters.Format(stopreasonMessage);
                        }
                    }
                    break;
                case WorkerState.Running:
                    this.Visibility = Visibility.Visible;
                    this.ScanStatusImage.ShowRunning();
                    this.ScanStatusText.Text = null;
                    break;
                case WorkerState.Error:
                    this.Visibility = Visibility.Visible;
                    this.ScanStatusImage.ShowError();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateFailed();
                    break;
                case WorkerState.Alert:
                    this.Visibility = Visibility.Visible;
                    this.ScanStatusImage.ShowWarning();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateFinishedWithErrors();
                    break;
                case WorkerState.OK:
                    this.Visibility = Visibility.Visible;
                    this.ScanStatusImage.ShowOk();
                    this.ScanStatusText.Text = BackupProgressPageStrings.WorkerStateFinishedSuccessful();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// The following getters throw if read before the first UpdateStatus call, because
        /// scanStatus is still null then.
        /// </summary>
        public String ScannedFilesCount {
            get { return StatisticsFormatView.FormatFilesCount(scanStatus.OperationStatistics.GetCount<ScanOperation>(ScanOperation.ScanFile)); }
        }

        public String ScannedDirectoriesCount {
            get { return StatisticsFormatView.FormatInDirectoriesCount(scanStatus.OperationStatistics.GetCount<ScanOperation>(ScanOperation.ScanDirectory)); }
        }

        public String ScannedFilesSize {
            get { return StatisticsFormatView.FormatFileSize(scanStatus.OperationStatistics.GetSize<ScanOperation>(ScanOperation.ScanFile)); }
        }

        public String ScannedFilesCopySize {
            get { return StatisticsFormatView.FormatFileSize(scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_COPY)); }
        }

        /// <summary>
        /// Tests size, not count. An operation group whose total size is zero counts as absent.
        /// </summary>
        public bool HasScannedLinks {
            get { return scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_LINK) != 0L; }
        }

        public String ScannedFilesLinkSize {
            get { return StatisticsFormatView.FormatFileSize(scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_LINK)); }
        }

        public bool HasScannedMoves {
            get { return scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_MOVE) != 0L; }
        }

        public String ScannedFilesMoveSize {
            get { return StatisticsFormatView.FormatFileSize(scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_MOVE)); }
        }

        public bool HasScannedDeletes {
            get { return scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_DELETE) != 0L; }
        }

        public String ScannedFilesDeleteSize {
            get { return StatisticsFormatView.FormatFileSize(scanStatus.OperationStatistics.GetSize(SCAN_SUB_OPERATION_DELETE)); }
        }

        public string ScanSourcesText {
            get { return scanSourcesText; }
            set {
                this.scanSourcesText = value;
                this.OnPropertyChanged("ScanSourcesText");
            }
        }

        /// <summary>
        /// Raises notifications only on a real change. It also notifies the four derived properties
        /// below, because they are computed from this state and have no setters of their own.
        /// </summary>
        public WorkerState ScanWorkerState {
            get { return scanWorkerState; }
            set {
                if (value != scanWorkerState) {
                    scanWorkerState = value;
                    this.OnPropertyChanged("ScanWorkerState");
                    this.OnPropertyChanged("ScannedFilesRow");
                    this.OnPropertyChanged("ScanSizeRow");
                    this.OnPropertyChanged("IsScanNotRunning");
                    this.OnPropertyChanged("IsScanRunningOrStopped");
                }
            }
        }

        /// <summary>
        /// While running, the count line sits in row 4, below the sources, progress bar, directory
        /// and file rows. In any other state, WorkingOnlyStyle collapses those rows, so the count
        /// line moves up to row 0.
        /// </summary>
        public int ScannedFilesRow {
            get { return this.IsScanNotRunning ? 0 : 4; }
        }

        /// <summary>
        /// Follows ScannedFilesRow one row lower: 5 while running, otherwise 1.
        /// </summary>
        public int ScanSizeRow {
            get { return this.IsScanNotRunning ? 1 : 5; }
        }

        /// <summary>
        /// Finished is deliberately excluded here, although UpdateStatusLabel treats Finished and
        /// Stopped alike.
        /// </summary>
        public bool IsScanRunningOrStopped {
            get { return this.ScanWorkerState == WorkerState.Running || this.ScanWorkerState == WorkerState.Stopped; }
        }

        /// <summary>
        /// True for every state except Running, including NotStarted, Error and OK. The XAML uses
        /// this to collapse the working-only rows.
        /// </summary>
        public bool IsScanNotRunning {
            get { return this.ScanWorkerState != WorkerState.Running; }
        }
    }
}
