/*
 * Restores one backup set into a restore directory by building an ordered list of child workers in
 * Configure and running them as one session. The list validates the backup definition, checks the
 * target and source directories, creates restore targets, and starts an offline watcher and a
 * free-memory watcher. It then raises the target-set event, runs a scan worker that feeds a main
 * and a secondary work-item processor, stops the memory watcher and builds the overall summary.
 * Configure must run first, because Initialize, Finalize and the BackupDefinition property all
 * dereference the restore definition it stores. Finalize stops both watchers, writes the summary
 * to the restore set's own logger and then closes that logger.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Init;
using GardeNo.HardlinkBackup.Engine.Workers.Restore;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using WorkerExecutionMode = GardeNo.Worker.ParentSettings.WorkerExecutionMode;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
    /// <summary>
    /// Holds the restore definition and both watchers between Configure and Finalize, so each
    /// instance runs one configured restore at a time.
    /// </summary>
    public class FullRestoreWorker : AbstractFullWorker {

        #region Constants

        public const string TASKID_BUILD_OVERALL_SUMMARY = "BuildOverallSummary";

        /// <summary>
        /// Passed as the file-name pattern to CreateLogger in Configure, together with the resume
        /// flag.
        /// </summary>
        public const string RESTORELOG_FILENAME_PATTERN = "restore_{0}.log";

        #endregion

		#region Static Fields

		public static readonly string NAME = typeof(FullRestoreWorker).Name;

        #endregion


        #region Nested Types

        /// <summary>
        /// A scan worker whose only additions are its start and end log lines and a trim of the
        /// variant store once the scan ends.
        /// </summary>
        public class ScanRestoreWorker : ScanBackupWorker {

            #region Static Fields

            /// <summary>
            /// Given to the base constructor as the worker name. Abort finds the scan worker in
            /// Workers by this same value, so renaming one without the other breaks that lookup.
            /// </summary>
            public static readonly string NAME = typeof(ScanRestoreWorker).Name;

            #endregion


            #region Constructors

            public ScanRestoreWorker(FileScanWorker scanner) : base(NAME, scanner) {
            }

            #endregion


            #region Protected Methods

            protected override void Initialize() {
                Logger.Info("start scanning for backup items...");
            }

            protected override void Finalize(bool failed) {

                if (failed) {
                    Logger.Info("scanning for backup items has failed");
                } else {
                    Logger.Info("scanning for backup items finished successfully");
                }
                // Runs after both the failed and the successful branch, and passes the store's
                // current Count to Trim.
                FileVariantStore.Trim(FileVariantStore.Count);
            }

            #endregion
        }

        #endregion


        #region Fields

        /// <summary>
        /// Raised by a delegate worker in the Configure sequence, with 0 as the index and the
        /// restore backup set as the argument.
        /// </summary>
        public event Action<int, BackupSetTO> TargetBackupSetChangedEvent;

        private BackupRestoreDefinitionTO _restoreDefinition;

        private FreeMemoryWatcher _freeMemoryWatcher;
        private TargetOfflineWatcher _targetOfflineWatcher;

        #endregion


        #region Constructors

        public FullRestoreWorker(FileSystem fileSystem) : base(fileSystem) {
        }

        #endregion


        #region Methods

        /// <summary>
        /// Clear runs before the base Configure and before any Add, so the worker list is rebuilt
        /// on every call. Child workers are added in the order the restore needs: checks, then
        /// watchers, then the event, then the scan, and then the summary.
        /// </summary>
        public void Configure(IServiceLocator sessionServiceLocator, BackupRestoreDefinitionTO restoreDefinition, BackupSettingsTO backupOptions, bool resume) {
            ArgumentChecker.CheckNotNull(restoreDefinition, "restoreDefinition");

            _restoreDefinition = restoreDefinition;

            Clear();

            Configure(sessionServiceLocator, backupOptions);

            // The set is stamped with StartTime before CreateLogger is called, so the logger is
            // created for a set that already carries the session start.
            restoreDefinition.RestoreBackupSet.BackupDate = StartTime;


            //build logger path and open logger
            FileLogAdapter[] fileLogAdapters = null;
            // A failure while creating the file log is written to the session Logger and not
            // rethrown. The restore then goes on without file log adapters.
            try {
                restoreDefinition.RestoreBackupSet.CreateLogger(false, GlobalLogAdapter, out fileLogAdapters, RESTORELOG_FILENAME_PATTERN, resume);

                foreach (var logAdapter in fileLogAdapters) {
                    // Each adapter is configured before it is installed, and the session log
                    // manager that receives it is disposed in Finalize.
                    ConfigureLogAdapter(logAdapter);

                    //add log adapter to session log manager
                    SessionLogManager.Install(logAdapter);
                }
            } catch (Exception exception) {
                Logger.Exception(exception, "error creating restore log file in directory {0}", restoreDefinition.RestoreBackupSet.TargetDirectory);
            }

            if (resume) {
                Logger.Info("resume stopped session");
            }
            Logger.Info("backup-definition file name: {0}:, restore-directory: {1}", restoreDefinition.BackupDefinition.FileName, restoreDefinition.RestoreBackupSet.TargetDirectory);

			// Watches the restore target directory with the timeout taken from the definition's
			// options. The two item-processor workers are added to its Workers list further down.
			_targetOfflineWatcher = new TargetOfflineWatcher {
				FileSystem = FileSystem,
				Logger = Logger,
				Directory = restoreDefinition.RestoreBackupSet.TargetDirectory,
				MaxOfflineTime = restoreDefinition.BackupDefinition.BackupOptions.TargetOfflineTimeout
			};
			// If CreateLogger threw above, fileLogAdapters may still be null here and the loop
			// then adds no adapters; the catch only logs the error and goes on.
			foreach (var logAdapter in fileLogAdapters ?? new FileLogAdapter[0]) {
                _targetOfflineWatcher.AddLogAdapter(logAdapter);
            }

            //create file variant store and free memory watcher
            var sessionScannerAggregator = new FileVariantStore();
            // Gets the same store instance that is passed to the FileScanWorker below, so the
            // watcher and the scanner refer to one store.
            _freeMemoryWatcher = new FreeMemoryWatcher {
                Logger = Logger,
                FileVariantStore = sessionScannerAggregator
            };
                        
            //create and init validation worker
            Add(new ValidateBackupDefinitionWorker(restoreDefinition.BackupDefinition, resume));

            //check existence of backup- and restore-directory
            var checkRestoreTargetDirExists = new CheckDirectoriesExistsWorker(restoreDefinition.RestoreBackupSet.TargetDirectory, false, restoreDefinition.BackupDefinition.BackupOptions.TargetOfflineTimeout, FileSystem);
            Add(checkRestoreTargetDirExists, WorkerExecutionMode.Regular, WorkerExecutionMode.None, "checkRestoreTargetDirExists");
            var checkSourceDirExists = new CheckDirectoriesExistsWorker(restoreDefinition.BackupDefinition.SourceDirectories.Select(e => e.EffectivePath), true, restoreDefinition.BackupDefinition.BackupOptions.TargetOfflineTimeout, null, FileSystem);
            Add(checkSourceDirExists, WorkerExecutionMode.Regular, WorkerExecutionMode.None, "checkSourceDirExists");
            // Assigns the target check's CheckedRootPaths to the source check, so both checks work
            // with the root paths held by the same property value.
            checkSourceDirExists.CheckedRootPaths = checkRestoreTargetDirExists.CheckedRootPaths;

            //create directories if necessary
            Add(new CreateRestoreTargetsWorker(restoreDefinition.BackupDefinition, FileSystem));


			//start different watcher
            Add(new MethodDelegateWorker(GetType().Name + "_startTargetOfflineTimer", TimeSpan.FromSeconds(0), _targetOfflineWatcher.StartWatching));
            Add(new MethodDelegateWorker(GetType().Name + "_StartFreeMemoryTimer", TimeSpan.FromSeconds(0), _freeMemoryWatcher.StartWatching));
            
            //fire target backup set changed event
            Add(new MethodDelegateWorker(e => {
                // The null check lets the step complete when nobody has subscribed, and returning
                // true reports the step as done.
                if (TargetBackupSetChangedEvent != null) {
                    TargetBackupSetChangedEvent(0, _restoreDefinition.RestoreBackupSet);
                }
                // done
                return true;
            }, TimeSpan.FromMilliseconds(100)));
            
            //create and init scan worker
            var fileScanWorker = new FileScanWorker(sessionScannerAggregator, FileSystem);

            // SkipDeleted is off and existence checks are skipped, while the file index and the
            // hard links of backup sets are read. The only existing set handed to the scanner is
            // the one being restored.
            fileScanWorker.FileScanSettings.SkipDeleted = false;
            fileScanWorker.FileScanSettings.InnerLinkBehaviour = BackupDefinition.BackupOptions.InnerLinkBehaviour;
            fileScanWorker.FileScanSettings.OuterLinkBehaviour = BackupDefinition.BackupOptions.OuterLinkBehaviour;
            fileScanWorker.FileScanSettings.AlwaysCheckExistenceOfScannedFiles = false;
            fileScanWorker.FileScanSettings.UseFileIndex = true;
            fileScanWorker.FileScanSettings.ReadHardLinksOfBackupSets = true;
            fileScanWorker.ExistingBackupSets = new[] {restoreDefinition.RestoreBackupSet};
            
            //create base entries
            foreach (var sourceDirectory in BackupDefinition.SourceDirectories) {
                // Creates one base entry per source directory, using the same EffectivePath values
                // that checkSourceDirExists verified earlier.
                fileScanWorker.CreateBaseEntry(sourceDirectory.Name, sourceDirectory.Filter, sourceDirectory.EffectivePath);
            }

            //create and init scan processor
            var scanRestoreWorker = new ScanRestoreWorker(fileScanWorker);
            scanRestoreWorker.Logger = Logger;

            //add backup work item processors
            var restoreItemProcessor = new RestoreWorkItemProcessor();
            // The calculator receives the processor's BackupSettings and the definition's restore
            // mode, with variant start index 1 and length 1.
            var restoreItemCalculator = new RestoreWorkItemCalculator(restoreItemProcessor.BackupSettings) {
                VariantStartIndex = 1,
                VariantIndexLength = 1,
                RestoreMode = restoreDefinition.RestoreMode,
            };
            var backupTargetDirectory = new TargetBackupSetHandler(restoreDefinition.BackupDefinition.TargetDirectory);
            // The handler is built on the backup definition's target directory and collects the
            // restore set. The container then combines it with index 0, the scanner's variant
            // store and the calculator.
            backupTargetDirectory.Collect(restoreDefinition.RestoreBackupSet);
            var backupWorkItemContainer = new BackupWorkItemContainer(backupTargetDirectory, 0, fileScanWorker.FileVariantStore, restoreItemCalculator, FileSystem);

            // item processor
            var restoreItemProcessorWorker = new BackupWorkItemProcessorWorker("restoreItemProcessor", backupWorkItemContainer, false);
            restoreItemProcessorWorker.Logger = Logger;
            restoreItemProcessorWorker.AddWorkItemProcessor(restoreItemProcessor);
            restoreItemProcessor.RestoreMode = restoreDefinition.RestoreMode;
            restoreItemProcessor.BackupSettings.UseBackupCopy = BackupDefinition.BackupOptions.CopyAllMetaData;
            restoreItemProcessor.BackupSettings.ApplySecurityInformation = BackupDefinition.BackupOptions.CopySecurityInformation;
            restoreItemProcessor.BackupSettings.CalculateChecksums = false;
            restoreItemProcessor.BackupSettings.InnerLinkBehaviour = BackupDefinition.BackupOptions.InnerLinkBehaviour;
            restoreItemProcessor.BackupSettings.OuterLinkBehaviour = BackupDefinition.BackupOptions.OuterLinkBehaviour;

            // Only a Modified restore set with known existing sets gets lookup sets, and only the
            // sets that order before it are kept. For example, if three existing sets compare to
            // the restore set as -1, 0 and 1, only the first is kept. In every other case
            // LookUpBackupSets is not assigned here.
            if (_restoreDefinition.RestoreBackupSet.BackupStatus == BackupStatus.Modified && _restoreDefinition.ExistingBackupSets != null) {
                restoreItemProcessor.LookUpBackupSets = _restoreDefinition.ExistingBackupSets.Where(e => e.CompareTo(_restoreDefinition.RestoreBackupSet) < 0).ToArray();
            }
            
            // The restore processor runs as the scan's main worker in slot 0, and the offline
            // watcher tracks it.
            scanRestoreWorker.AddMainWorker(restoreItemProcessorWorker, 0);
            _targetOfflineWatcher.Workers.Add(restoreItemProcessorWorker);

            // item secondary processor
            var moveItemProcessorWorker = new BackupWorkItemProcessorWorker("secondaryItemProcessor", backupWorkItemContainer, false);
            moveItemProcessorWorker.Logger = Logger;
            // The secondary worker shares backupWorkItemContainer with the main worker but gets
            // its own processors below.
            scanRestoreWorker.AddSecondaryWorker(moveItemProcessorWorker, 0, "secondaryItemProcessor");
            _targetOfflineWatcher.Workers.Add(moveItemProcessorWorker);

            // progress calculator
            moveItemProcessorWorker.ProgressCalculator.DependentProgressReportable = fileScanWorker.ProgressCalculator;

            //add move detection processor
            if (BackupDefinition.BackupOptions.MoveDetectionMode != MoveDetectionMode.Off) {
                // Move detection is added only when the mode is not Off. It is added before the
                // cleanup processor, so in the processor list it always comes before deletion of
                // marked files.
                var moveDetectionProcessor = new FileMoveDetectionProcessor();
                moveItemProcessorWorker.AddWorkItemProcessor(moveDetectionProcessor);
            }
            
            //add cleanup processor
            moveItemProcessorWorker.AddWorkItemProcessor(new DeleteMarkedFilesBackupWorkItemProcessor());
            
            //add workers
            Add(scanRestoreWorker);

            //stop different watcher
            Add(new MethodDelegateWorker(_freeMemoryWatcher.StopWatching, TimeSpan.FromSeconds(0)), WorkerExecutionMode.Regular, WorkerExecutionMode.Regular);

            //write summary
            Add(new MethodDelegateWorker(BuildSummaryAndNotify), WorkerExecutionMode.Final, WorkerExecutionMode.Final);
        }

        #region Overrides of AbstractFullWorker

        public override void Abort(string reason = null) {
            // Aborts the scan worker by name first, then the remaining regular children.
            Workers[ScanRestoreWorker.NAME].Abort(reason);
            AbortRegularChilds(reason);
        }

        #endregion


        #region Properties

        public BackupRestoreDefinitionTO RestoreDefinition {
            get { return _restoreDefinition; }
        }

        /// <summary>
        /// Throws NullReferenceException if read before Configure has set the restore definition.
        /// </summary>
        private BackupDefinitionTO BackupDefinition {
            get { return _restoreDefinition.BackupDefinition; }
        }

        #endregion

        protected override void Initialize() {
            base.Initialize();

            Logger.Info("start restore at {0} with HardlinkBackup-v{1} to directory {2}", OverallBackupSummary.StartTime.ToString(Constants.TIME_FORMAT_DIRECTORY_NAME), AssemblyHelper.GetAssemblyVersionAsString(AssemblyHelper.GetAssembly()), _restoreDefinition.RestoreBackupSet.TargetDirectory);
        }

        /// <summary>
        /// Builds the summary by first clearing its operation statistics, so a repeated run does
        /// not add children's counts twice. It then adds each child status's statistics and merges
        /// the error protocol, and returns true to mark the step finished.
        /// </summary>
        public bool BuildSummaryAndNotify(IDelegateWorker worker)
        {
            worker.ProgressCalculator.TotalWork = 12;
            worker.ProgressCalculator.RegisterWorkTaskOperationStatistics(worker.WorkerStatus.OperationStatistics);
            // The end time is taken before the recording starts, and LogSummary subtracts
            // StartTime from it to get the duration.
            var endTime = DateTime.Now;
            using (var opProxy = worker.ProgressCalculator.RecordTask("task_buildOverallSummary", 1))
            {
                OverallBackupSummary.OperationStatistics.Clear();
                OverallBackupSummary.EndTime = endTime;
                foreach (WorkerStatus workerStatus in QueryStatusInfo<WorkerStatus>().FindChildStatus())
                {
                    OverallBackupSummary.OperationStatistics.Add(workerStatus.OperationStatistics);
                }
                OverallBackupSummary.UpdateFrom(ErrorProtocol);
            }
            return true;
        }

        /// <summary>
        /// Writes to the restore set's own logger, not the session Logger, so Finalize must call it
        /// before CloseLogger.
        /// </summary>
        private void LogSummary(bool failed) {
            var summary = OverallBackupSummary;
            var opSince = summary.OperationStatistics;

            var bsDefinition = _restoreDefinition.RestoreBackupSet;
            var logger = bsDefinition.Logger;

            var totalDuration = summary.EndTime.Subtract(summary.StartTime);

            // Sets invariant number and date formatting for the rest of this thread, not only for
            // this method.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

            var offlineTime = _targetOfflineWatcher.OfflineTime;

            logger.Info("backup summary:");

            // When start and end fall on the same date, the shorter format is used and leaves out
            // {1}. For example, 09:00 to 11:30 on one day logs only the start and the duration.
            // The offline suffix appears only when the offline time exceeds
            // MINIMUM_TARGET_OFFLINE_TIMEOUT.
            logger.Info(summary.StartTime.Date.Equals(summary.EndTime.Date) ? "    backup started at: {0}; duration: {2}{3}" : "    backup started at: {0} / ended at: {1}; duration: {2}{3}",
                summary.StartTime,
                summary.EndTime,
                totalDuration.ToNiceString(true),
                (offlineTime.CompareTo(BackupOptionsTO.MINIMUM_TARGET_OFFLINE_TIMEOUT) <= 0 ? string.Empty : string.Format(", targetdirectory offline: {0}", offlineTime.ToNiceString(true)))
                );

            // copied
            var countOp = opSince.GetCopiedFileCount();
            if (countOp > 0) {
                // Only counts above 1 get the plural "s". For example, 1 gives "file" and 3 gives
                // "files".
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{2} ({1}) copied",
                    countOp,
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetCopiedFileSize(), true),
                    pluralString
                    );
            }
            // shredder
            countOp = opSince.GetShreddedFileCount();
            // The shredded line shows per-reason counts for the Deleted, Moved and Changed
            // operations, next to the total count and the size.
            if (countOp > 0) {
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{6} ({5}) shredded (deleted:{2}, moved:{3}, changed:{4})",
                    countOp,
                    opSince.GetCount(BackupOperationExtension.ALL_SHREDS_OPERATIONS),
                    opSince.GetCount("Deleted"),
                    opSince.GetCount("Moved"),
                    opSince.GetCount("Changed"),
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetShreddedFileSize(), true),
                    pluralString
                    );
            }
            // linking
            countOp = opSince.GetLinkedFileCount();
            if (countOp > 0) {
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{2} ({1}) hardlinked",
                    countOp,
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetLinkedFileSize(), true),
                    pluralString
                    );
            }
            // move
            countOp = opSince.GetMovedFileCount();
            if (countOp > 0) {
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{2} ({1}) moved",
                    countOp,
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetMovedFileSize(), true),
                    pluralString
                    );
            }
            // delete
            countOp = opSince.GetDeletedFileCount();
            if (countOp > 0) {
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{2} ({1}) deleted to cleanup target directory",
                    countOp,
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetDeletedFileSize(), true),
                    pluralString
                    );
            }
            // total
            countOp = opSince.GetProcessedFileCount();
            {
                var pluralString = (countOp > 1 ? "s" : "");
                logger.Info("   {0} file{3} ({1}) and {2} directories processed",
                    countOp,
                    ByteUnitConverter.ConvertByteToByteUnitString(opSince.GetProcessedFileSize(), true),
                    opSince.GetProcessedDirectoryCount(),
                    pluralString
                    );
            }

            logger.Info("    errors: {0}, warnings: {1}",
                summary.ErrorCount,
                summary.WarningCount
                );

            // The outcome check goes in order: failure first, then errors, then warnings. A failed
            // run with warnings but no errors still logs "failed with 0 error(s)".
            if (failed) {
                logger.Info("restore has failed with {0} error(s)", summary.ErrorCount);
            } else if (summary.ErrorCount > 0) {
                logger.Info("restore completed with {0} error(s)", summary.ErrorCount);
            } else if (summary.WarningCount > 0) {
                logger.Info("restore completed with {0} warning(s)", summary.WarningCount);
            } else {
                logger.Info("restore completed successfully");
            }
        }

        /// <summary>
        /// The base Finalize runs first, then both watchers are stopped. The null checks cover a
        /// Finalize that runs without Configure having created the watchers.
        /// </summary>
        protected override void Finalize(bool failed) {
            Logger.Info("RestoreManager.Finalize() called");
            base.Finalize(failed);

            if (_freeMemoryWatcher != null) {
                _freeMemoryWatcher.StopWatching();
            }
            if (_targetOfflineWatcher != null) {
                _targetOfflineWatcher.StopWatching();
            }
            // The summary goes into the restore log, so it must be written before the log is
            // closed on the next call.
            LogSummary(failed);

            //close restore log
            _restoreDefinition.RestoreBackupSet.CloseLogger();

            //remove logger from session log manager
            SessionLogManager.Dispose();
            
            // Standby is allowed again for the current thread once the restore log and the session
            // log manager are released.
            SystemUtilities.SetAllowStandbyInCurrentThread(true);
        }
        #endregion
    }
}
