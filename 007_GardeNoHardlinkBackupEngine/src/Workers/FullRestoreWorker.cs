/*
 * Restores one backup set by running a sequence of child workers. Configure installs a session log
 * in the selected set's directory, then adds four steps in order: a definition check, a target
 * initializer, a step that raises the target-changed event, and a scan-and-restore composite. The
 * scanner fills a new file variant store from the selected set's directory, and the restore worker
 * reads the same store. Configure must run before the pipeline, because Initialize and Finalize
 * read fields it sets. Finalize merges error counts, scan totals and restore statistics into the
 * overall summary and writes them to the log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    /// <summary>
    /// Builds the restore pipeline in Configure and summarizes the results in Finalize; the base
    /// class supplies the worker list, the logger, the error protocol and the overall summary.
    /// </summary>
    public class FullRestoreWorker : AbstractFullWorker
    {
        #region implement worker interface

        /// <summary>
        /// Stays null until Configure sets it; the BackupDefinition property and Initialize read
        /// through it.
        /// </summary>
        private BackupRestoreDefinitionTO restoreDefinition;
        /// <summary>
        /// Created in Configure and run inside the composite worker; Finalize reads its scan status
        /// for file and directory totals.
        /// </summary>
        private FileScanWorker workScan;
        /// <summary>
        /// Holds the restore worker that writes files back; Finalize reads its
        /// BackupStatus.Statistics.
        /// </summary>
        private FileRestoreWorker workRestoreRestore;
        /// <summary>
        /// Private backing delegate for TargetBackupSetChangedEvent; it is raised only by the third
        /// pipeline step.
        /// </summary>
        private event Action<int, BackupSetTO> targetBackupSetChangedEvent;

        /// <summary>
        /// Initialize this worker.
        /// </summary>
        /// <param name="fileSystem">File system to use.</param>
        public FullRestoreWorker(FileSystem fileSystem)
            : base(fileSystem)
        {
        }

        /// <summary>
        /// Called when target back set was changed
        /// </summary>
        public event Action<int, BackupSetTO> TargetBackupSetChangedEvent
        {
            // The accessors only forward subscriptions to the private delegate, so subscribers
            // must attach before that step runs to be notified.
            add
            {
                targetBackupSetChangedEvent += value;
            }
            remove
            {
                targetBackupSetChangedEvent -= value;
            }
        }

        /// <summary>
        /// Configure the restore worker
        /// </summary>
        /// <param name="restoreDefinition">Restore definition</param>
        /// <param name="backupImpersonator">Process impersonator</param>
        /// <param name="backupOptions">Options to use.</param>
        public void Configure(BackupRestoreDefinitionTO restoreDefinition, Impersonator backupImpersonator,
            BackupSettingsTO backupOptions)
        {
            // save config params
            ArgumentChecker.CheckNotNull(restoreDefinition, "restoreDefinition");

            // configure pipeline
            base.Configure(backupImpersonator, backupOptions);

            // store
            this.restoreDefinition = restoreDefinition;

            // configure logging
            FileLogAdapter logAdapter = null;
            // If the file log cannot be created, the error is logged and configuration continues;
            // logAdapter then stays null.
            try
            {
                // The log is named after the restore set's target directory and is written into
                // that same directory, stamped with the base class's StartTime.
                logAdapter = new FileLogAdapter(string.Format("Restore:{0}", restoreDefinition.RestoreBackupSet.TargetDirectory),
                    restoreDefinition.RestoreBackupSet.TargetDirectory,
                    rb.GetString("11012"), StartTime, false, false);
                ConfigureLogAdapter(logAdapter);
                // Installed as the session log, so the messages below also reach it when creation
                // succeeded.
                SessionLogManager.Install(logAdapter);
            }
            catch (Exception e)
            {
                Logger.Exception(e, "error.logRestore.notCreated",
                    restoreDefinition.RestoreBackupSet.TargetDirectory);
            }
            Logger.Info("log.backupDefinition", restoreDefinition.BackupDefinition.FileName,
                restoreDefinition.RestoreBackupSet.TargetDirectory);

            // Validate backup drive
            Add(new MethodDelegateWorker(ValidateBackupDefinition),
                0, WorkerSettings.WorkerExecutionMode.Waiting,
                WorkerSettings.WorkerExecutionMode.Skip);

            // Configure target drive
            RestoreInitializeBackupWorker workInitializeBackup = new RestoreInitializeBackupWorker(restoreDefinition,
                backupImpersonator, FileSystem);
            // This may be null if creating the log adapter failed above.
            workInitializeBackup.RestoreFileLogAdapter = logAdapter;
            Add(workInitializeBackup,
                3, WorkerSettings.WorkerExecutionMode.Waiting,
                WorkerSettings.WorkerExecutionMode.Skip);

            // check for restore target backup set
            Add(new MethodDelegateWorker((workerRunControl, workingTask) =>
                {
                    // With no subscribers the delegate is null, and invoking it directly would
                    // throw.
                    if (targetBackupSetChangedEvent != null)
                    {
                        // Always passes index 0 with the set being restored.
                        targetBackupSetChangedEvent(0, restoreDefinition.RestoreBackupSet);
                    }
                }),
                0, WorkerSettings.WorkerExecutionMode.Waiting,
                WorkerSettings.WorkerExecutionMode.Skip);

            // install a retry file operation file system
            FileSystem.InstallFileSystemAccess(new IO.Delegate.RetryImpersonatedFileSystemAccess(FileSystem.FileSystemAccess,
                backupImpersonator));

            // Configure Scan file worker
            FileVariantStore fileVariantStore = new FileVariantStore();
            // Starts with an empty variant store; the restore worker is later given this same
            // store through workScan.FileVariantStore, so both read the scan results.
            workScan = new FileScanWorker(fileVariantStore, FileSystem);
            workScan.Impersonator = backupImpersonator;
            workScan.SkipDeleted = false;
            // Index copying is turned off for both local and network index files during the
            // restore scan.
            workScan.CopyIndex = false;
            workScan.CopyNetworkIndexFiles = false;
            // The link behaviours come from the backup definition's options; the restore worker
            // receives the same two values, so scan and restore treat links alike.
            workScan.InnerLinkBehaviour = BackupDefinition.BackupOptions.InnerLinkBehaviour;
            workScan.OuterLinkBehaviour = BackupDefinition.BackupOptions.OuterLinkBehaviour;
            // disable scan validation for basic state determination to aleviate the latency
            // issue with network shares.
            workScan.AlwaysCheckExistenceOfScannedFiles = false;

            // Configure base definition for searching existing backup
            Logger.Info("log.lookUpBackupStatus", restoreDefinition.RestoreBackupSet.TargetDirectory);
            // Only the selected set's directory is searched as an existing backup.
            workScan.ExistingBackupDirectories = new[] { restoreDefinition.RestoreBackupSet.TargetDirectory };

            // Configure entries
            foreach (SourceDirectoryTO sourceDirectory in BackupDefinition.SourceDirectories)
            {
                // Creates one scan base entry per source directory of the definition, using its
                // name, filter and path.
                workScan.CreateBaseEntry(sourceDirectory.Name, sourceDirectory.Filter, sourceDirectory.Path);
            }

            // configure the child scan worker
            ScanRestoreWorker workScanRestore = new ScanRestoreWorker(workScan);
            // The composite logs through the same logger as this worker.
            workScanRestore.Logger = Logger;

            // configure target
            workScanRestore.ScanBackupStatus.ScanChildIndex = workScanRestore.GetWorkerIndex(workScan);

            // Configure the copy worker (will get source path from variant file store.)
            workRestoreRestore = new FileRestoreWorker(workScan.FileVariantStore, BackupDefinition.SourceDirectories[0].Path,
                FileSystem);
            workRestoreRestore.Logger = Logger;
            workRestoreRestore.Impersonator = backupImpersonator;
            workRestoreRestore.RestoreMode = restoreDefinition.RestoreMode;
            // Whether a backup copy is used depends on the definition's CopyAllMetaData option.
            workRestoreRestore.UseBackupCopy = BackupDefinition.BackupOptions.CopyAllMetaData;
            workRestoreRestore.CopySecurityInformation = BackupDefinition.BackupOptions.CopySecurityInformation;
            // Checksums are not computed during restore.
            workRestoreRestore.CalculateChecksums = false;
            workRestoreRestore.InnerLinkBehaviour = BackupDefinition.BackupOptions.InnerLinkBehaviour;
            workRestoreRestore.OuterLinkBehaviour = BackupDefinition.BackupOptions.OuterLinkBehaviour;

            // Extra lookup sets are assigned only when the selected set is Modified and a list of
            // existing sets exists; otherwise LookUpBackupSets is left as the worker initialized
            // it.
            if (restoreDefinition.RestoreBackupSet.BackupStatus == BackupStatus.Modified &&
                restoreDefinition.ExistingBackupSets != null)
            {
                // Keeps the sets that order before the selected one by BackupSetTO.CompareTo; for
                // example, with sets ordered A < B < C and C being restored, the array is { A, B
                // }.
                workRestoreRestore.LookUpBackupSets = restoreDefinition.ExistingBackupSets
                    .Where(e => e.CompareTo(restoreDefinition.RestoreBackupSet) < 0).ToArray();
            }

            // configure the child copy worker
            workScanRestore.Add(workRestoreRestore, true);

            // configure target
            workScanRestore.ScanBackupStatus.Backup1ChildIndex = workScanRestore.GetWorkerIndex(workRestoreRestore);

            // append new resulting workers
            Add(workScanRestore,
                994, WorkerSettings.WorkerExecutionMode.Waiting,
                WorkerSettings.WorkerExecutionMode.Skip);
        }

        /// <summary>
        /// Gets the backup definition.
        /// </summary>
        protected override BackupDefinitionTO BackupDefinition
        {
            // Reads through restoreDefinition, so it is only usable after Configure has stored it.
            get { return restoreDefinition.BackupDefinition; }
        }

        /// <summary>
        /// Initialize the worker
        /// </summary>
        /// <param name="workerRunControl">worker run control </param>
        /// <param name="workingTask">working task</param>
        protected override void Initialize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
        {
            // default
            base.Initialize(workerRunControl, workingTask);

            // announce
            Logger.Info("log.startLogSummaryRestore", OverallBackupSummary.StartTime.ToString("d"),
                AssemblyHelper.AssemblyVersionAsString, restoreDefinition.RestoreBackupSet.TargetDirectory);
        }

        /// <summary>
        /// Finalizes worker
        /// </summary>
        /// <param name="workerRunControl">worker run control </param>
        /// <param name="workingTask">working task</param>
        /// <param name="failed"></param>
        protected override void Finalize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, bool failed)
        {
            // log
            base.Finalize(workerRunControl, workingTask, failed);

            // Logging results
            Logger.Info("log.startLogStates");

            // Uses local time, like the start time it is subtracted from in LogStatistics.
            DateTime endTime = DateTime.Now;
            // EndTime has to be set here, before LogStatistics computes the duration from it.
            OverallBackupSummary.EndTime = endTime;

            // collect error states
            OverallBackupSummary.UpdateFrom(base.ErrorProtocol, false);

            // update statistics from scan
            OverallBackupSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanFile,
                workScan.ScanStatus.FileStatistics.TotalFilesCount,
                workScan.ScanStatus.FileStatistics.TotalFilesSize,
                workScan.ScanStatus.Duration);
            // Directories are counted with size 0 and share the scan duration recorded for files.
            OverallBackupSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanDirectory,
                workScan.ScanStatus.FileStatistics.TotalSubDirsCount,
                0,
                workScan.ScanStatus.Duration);

            // update statistics from copy operation
            BackupStatusInfo copyBackStatus = workRestoreRestore.BackupStatus;
            // Restore statistics may be absent; they are merged only when present.
            var copyStatistics = copyBackStatus.Statistics;
            if (copyStatistics != null)
            {
                OverallBackupSummary.UpdateFrom(copyStatistics, true);
            }

            // log statistics
            LogStatistics();
        }

        /// <summary>
        /// Log statistic values
        /// </summary>
        private void LogStatistics()
        {
            // calculate duration
            DateTime startTime = OverallBackupSummary.EndTime;
            // Duration is end minus start; for example, a start at 10:00:00 and an end at 10:05:30
            // give 5 minutes 30 seconds.
            var duration = startTime.Subtract(OverallBackupSummary.StartTime);

            // log time
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Both the formatting culture and the UI culture of the current thread are set to
            // invariant, so log values are formatted the same on every machine; the change remains
            // on the thread after this method returns.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            Logger.Info("log.head.statistics");
            // Logs the start time, end time and duration of the run.
            Logger.Info("log.info.statisticsWriteDuration", OverallBackupSummary.StartTime, OverallBackupSummary.EndTime, duration.ToNiceString(true));
            // The "clean" line reports the count and size of CopyFile operations.
            Logger.Info("log.info.statisticsWriteCleanStates",
                OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CopyFile),
                ByteUnitConverter.ConvertByteToByteUnitString(OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.CopyFile), true));
            // The "dirty" line reports the count and size of DeleteFile operations.
            Logger.Info("log.info.statisticsWriteDirtyStates",
                OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.DeleteFile),
                ByteUnitConverter.ConvertByteToByteUnitString(OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.DeleteFile), true));
            // Totals combine copy, link, move and delete for files, with byte sizes, and the count
            // of create, link and delete operations for directories.
            Logger.Info("log.info.statisticsWriteTotal",
                OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CopyFile,
                    OperationStatisticsTO.Operation.LinkFile, OperationStatisticsTO.Operation.MoveFile, OperationStatisticsTO.Operation.DeleteFile),
                ByteUnitConverter.ConvertByteToByteUnitString(OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.CopyFile,
                    OperationStatisticsTO.Operation.LinkFile, OperationStatisticsTO.Operation.MoveFile, OperationStatisticsTO.Operation.DeleteFile), true),
                OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CreateDirectory,
                    OperationStatisticsTO.Operation.LinkDirectory, OperationStatisticsTO.Operation.DeleteDirectory));
            // Error and warning counts come from the base error protocol, which Finalize also
            // merged into the summary.
            Logger.Info("log.info.statisticsWriteErrorsAndWarnings",
                base.ErrorProtocol.ErrorCount, base.ErrorProtocol.WarningCount);
        }
        #endregion

        /// <summary>
        /// The scan restore workerr
        /// </summary>
        public class ScanRestoreWorker : ScanBackupWorker
        {
            /// <summary>
            /// Adds nothing beyond its base class; Configure adds the restore worker as a child and
            /// records the child indices for the scanner and the restore worker.
            /// </summary>
            public ScanRestoreWorker(FileScanWorker scanner)
                : base(scanner)
            {
            }
        }
    }
}
