/*
 * Runs one complete backup job as an ordered chain of child workers. The stages are validation, an
 * optional pre-backup command, calculation of target directories and variant index ranges, backup
 * initialization, optional shadow copy creation, a combined scan-and-backup stage, removal of
 * obsolete backup sets, summary and notification, and optional shadow copy release. Configure must
 * be called first: it wires per-target loggers, creates one file backup worker per backup target
 * sharing one FileVariantStore with the scan worker, and registers each stage with Add. Initialize
 * then prepares per-target summaries. BuildSummaryAndNotify aggregates statistics and writes each
 * target's backup set. Finalize logs totals, runs the post-backup command and disposes the session
 * log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Delegate;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.WorkerSettings;
using LogManager=GardeNo.Logging.LogManager;

namespace GardeNo.HardlinkBackup.Engine.Workers {
  /// <summary>
  /// Coordinates the full backup for one BackupRunDefinitionTO; the delegate stages registered in
  /// Configure read the fields below when they execute, so those fields must be assigned before the
  /// worker runs.
  /// </summary>
  public class FullBackupWorker : AbstractFullWorker {
    /// <summary>
    /// Scans the source directories; created in Configure and shared by the scan-and-backup stage,
    /// the directory-calculation delegate, IsCanceled and the summary code.
    /// </summary>
    private FileScanWorker fileScanWorker;
    /// <summary>
    /// One summary per backup target, index-aligned with BackupRunDefinition.BackupTargets;
    /// allocated in Initialize and filled in BuildSummaryAndNotify.
    /// </summary>
    private BackupSummaryTO[] targetBackupSummaries;
    /// <summary>
    /// One backup worker per backup target, in the same order as BackupTargets; the
    /// directory-calculation delegate updates their target directories and variant index ranges
    /// before they run.
    /// </summary>
    private AbstractFileBackupWorker[] targetBackupWorkers;
    /// <summary>
    /// Kept so Initialize and Finalize can clear, reattach or record unavailable backup sets with
    /// the per-target file log adapters it holds.
    /// </summary>
    private InitializeBackupWorker initializeBackupWorker;
    private BackupRunDefinitionTO backupRunDefinition;

    /// <summary>
    /// Only hands the file system to the base class; nothing is usable until Configure has been
    /// called.
    /// </summary>
    public FullBackupWorker(FileSystem fileSystem)
      : base(fileSystem) {
    }

    public BackupRunDefinitionTO BackupRunDefinition {
      get { return backupRunDefinition; }
    }

    /// <summary>
    /// Private setter so the run definition can only be replaced through Configure.
    /// </summary>
    private void BackupRunDefinitionInternal(BackupRunDefinitionTO value) {
      backupRunDefinition = value;
    }

    /// <summary>
    /// Supplies the base class with the definition taken from the current run definition, so it
    /// throws if read before Configure has set one.
    /// </summary>
    protected override BackupDefinitionTO BackupDefinition {
      get { return BackupRunDefinition.BackupDefinition; }
    }

    /// <summary>
    /// Raised with a target index and that target's backup set, once for every target after
    /// initialization and again per target after its summary has been written.
    /// </summary>
    public event Action<int, BackupSetTO> TargetBackupSetChangedEvent;

    #region configuration
    /// <summary>
    /// Builds the whole worker chain: loggers first, then the stage workers in execution order. The
    /// backupOptions threshold feeds the error protocol, so a null backupOptions fails here after
    /// the loggers are set up.
    /// </summary>
    public void Configure(BackupRunDefinitionTO backupRunDefinition, Impersonator backupImpersonator, BackupSettingsTO backupOptions) {
      ArgumentChecker.CheckNotNull(backupRunDefinition, "backupRunDefinition");

      // Applies impersonator and settings through the base overload before anything below uses
      // Impersonator or BackupSettings.
      Configure(backupImpersonator, backupOptions);

      // Clear first because the LogAdapterWorker crashes otherwise
      base.Clear();

      // Stored before the loggers are built, because the rest of Configure and every delegate read
      // BackupRunDefinition.
      BackupRunDefinitionInternal(backupRunDefinition);

      // The session log forwards to the global LogManager; each target logger below also gets this
      // adapter, so target messages reach the session log as well.
      var backupLogAdapter = new LogManagerLogAdapter(GardeNo.Logging.LogManager.Instance);
      SessionLogManager.Install(backupLogAdapter);

      // Both arrays are index-aligned with BackupTargets; an entry of targetFileLogger stays null
      // when its file adapter could not be created, and Finalize checks for that null.
      var targetInstanceLoggers = new InstanceLogger[backupRunDefinition.BackupTargets.Count];
      var targetFileLogger = new FileLogAdapter[backupRunDefinition.BackupTargets.Count];
      for (int backupTargetIndex = 0; backupTargetIndex < backupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
        BackupTargetTO backupTarget = backupRunDefinition.BackupTargets[backupTargetIndex];

        // Each target gets its own log manager so its backup worker, index writer and move
        // detector log only to that target's file plus the session log.
        var backupTargetLogger = new DefaultLogManager();

        try {
          // add file logger for backup set
          var fileLogAdapter =
            new FileLogAdapter(string.Format("LogFile for Backup to [{0}]", backupTarget.BackupSet.TargetDirectory),
              backupTarget.BackupSet.TargetDirectory,
              "backup.log",
              backupTarget.BackupSet.BackupDate,
              false,
              false);

          // Called before the adapter is stored or installed, so if this throws the target keeps
          // no file logger.
          ConfigureLogAdapter(fileLogAdapter);

          targetFileLogger[backupTargetIndex] = fileLogAdapter;

          // set target logger to the same log adapters like the session log
          backupTargetLogger.Install(fileLogAdapter);
          // Because both Install calls sit inside the try, a failure to create the file adapter
          // leaves this target logger with no adapters at all, not even the session one.
          backupTargetLogger.Install(backupLogAdapter);
          // The session log also writes into every target's backup.log, so job-wide messages
          // appear in each target directory.
          SessionLogManager.Install(fileLogAdapter);
        }
        catch (Exception ex) {
          // Failure is only logged; the backup continues for this target without a file log.
          GardeNo.Logging.Logger.Exception(ex, "Could not create File Log Adapter for [{0}] - proceeding without logging to file.", backupTarget.BackupSet.TargetDirectory);
        }

        // Wrapped even when the try failed, so targetInstanceLoggers never holds null.
        targetInstanceLoggers[backupTargetIndex] = new InstanceLogger(backupTargetLogger, 1);
      }
      // Replaces the base Logger with one bound to the session log manager that now contains every
      // installed adapter.
      Logger = new InstanceLogger(SessionLogManager, 1);
      ((ErrorProtocol)ErrorProtocol).Threshold = backupOptions.MaxErrorsThreshold;

      // Logged only after Logger has been rebound, so this line reaches every target's file log.
      Logger.Info("Starting backup definition [{0}].", BackupRunDefinition.BackupDefinition.FileName);

      // 0. Forwarding worker  for validation of backup definition
      Add(new MethodDelegateWorker(ValidateBackupDefinition), 0, WorkerExecutionMode.AlwaysExecute);

      // 1. Forwarding worker for execution of pre backup command
      if (BackupRunDefinition.BackupDefinition.BackupOptions.IsPreBackupCommandEnabled) {
        // The command is registered only when enabled, and ExecutePreBackupCommand checks the same
        // flag again when it runs.
        Add(new MethodDelegateWorker(ExecutePreBackupCommand), 1, WorkerExecutionMode.AlwaysExecute);
      }

      // 2. Forwarding worker for calculation of target backup set directories
      Add(new MethodDelegateWorker((e, x) => {
        // This delegate runs after the code below it in Configure has executed, so it may use
        // fileScanWorker and targetBackupWorkers, which are assigned later in this method.
        if (BackupRunDefinition.AllExistingBackupSets.Length <= 0) {
          Logger.Info("Could not find any existing backup sets in repository but index files are needed - assuming all new file are up to date.");

          // Recomputing targets touches the repository file system, so it runs under the backup
          // user's impersonation.
          using (Impersonator.CreateImpersonation()) {
            // Recalculates the backup targets when no backup set exists yet in the repository; the
            // nulls are passed straight through to UpdateBackupTargets.
            BackupRunDefinition.UpdateBackupTargets(null, FileSystem, null, false);

            // exclude broken backup sets!!
            foreach (var backupTarget in BackupRunDefinition.BackupTargets) {
              // For each target, the newest sets are marked as used, broken ones are marked for
              // deletion, and the clean-up rules are applied with the current time.
              backupTarget.MarkNewestBackupSetsAsUsed(BackupSettings.MarkBackupSetCount,
                BackupRunDefinition.BackupDefinition.BackupMode);
              backupTarget.MarkBrokenBackupSetsForDeletion(BackupRunDefinition.BackupDefinition.BackupMode);

              // mark backup sets to keep
              CleanUpRulesMarker.MarkBackupSetsToKeep(DateTime.Now,
                BackupRunDefinition.BackupDefinition.CleanUpRules,
                backupTarget.ExistingBackupSets);
            }

            // A naming rule from the backup definition wins; otherwise the global settings rule is
            // used.
            BackupSetDirectoryNameHelper _backupSetDirectoryName;

            if (BackupRunDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule != null) {
              _backupSetDirectoryName =
                new BackupSetDirectoryNameHelper(BackupRunDefinition.BackupDefinition.BackupOptions.BackupSetNamingRule);
            }
            else {
              _backupSetDirectoryName = new BackupSetDirectoryNameHelper(BackupSettings.BackupSetNamingRule);
            }

            // Directory names are derived from the overall start time, so every target's new
            // backup set gets a name based on the same moment.
            BackupRunDefinition.UpdateBackupTargetDirectories(_backupSetDirectoryName.CalculateBackupDirectoryName, OverallBackupSummary.StartTime);
            
            // The backup workers were created in Configure with the old target directories, so
            // their TargetDirectory must be refreshed to match the recalculated backup sets.
            for (int backupTargetIndex = 0; backupTargetIndex < BackupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
              BackupTargetTO backupTarget = BackupRunDefinition.BackupTargets[backupTargetIndex];
              targetBackupWorkers[backupTargetIndex].TargetDirectory = backupTarget.BackupSet.TargetDirectory;
            }
          }
        }

        // Marked sets of all targets are concatenated in target order; the variant index ranges
        // computed below depend on this same order.
        var markedBackupSets = new List<BackupSetTO>();
        foreach (var backupTarget in BackupRunDefinition.BackupTargets) {
          markedBackupSets.AddRange(backupTarget.MarkedBackupSets);
        }

        string[] existingBackupDirectories = markedBackupSets.Select(backupSet => backupSet.TargetDirectory).ToArray();
        
        Logger.Info("Using {0} as existing backup directories as base for incremental backup.",
          existingBackupDirectories.ToString(e1 => string.Format("#[{0}]#", e1), "#{", "}#"));

        // The scan worker uses these directories as the base for the incremental comparison; an
        // empty array is possible when no target has marked sets.
        fileScanWorker.ExistingBackupDirectories = existingBackupDirectories;

        // One base scan entry is created for each configured source, with its name, filter and
        // path.
        foreach (var source in BackupRunDefinition.BackupDefinition.SourceDirectories) {
          fileScanWorker.CreateBaseEntry(source.Name, source.Filter, source.Path);
        }

        // adjust indexes based on the number of existing backup sets per target
        int indexStart = 1;
        // Each target gets a contiguous range of variant indexes starting at 1. With targets
        // having 2 and 3 marked sets, target 0 gets start 1 and length 2, and target 1 gets start
        // 3 and length 3, after which indexStart is 6.
        for (int backupTargetIndex = 0; backupTargetIndex < BackupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
          BackupTargetTO backupTarget= BackupRunDefinition.BackupTargets[backupTargetIndex];
          targetBackupWorkers[backupTargetIndex].VariantStartIndex = indexStart;
          targetBackupWorkers[backupTargetIndex].VariantIndexLength = backupTarget.MarkedBackupSets.Length;
          
          Logger.Debug("Target [{0}] has using [VariantIndexStart={1}] and [VariantIndexLength={2}].",
            backupTarget.BackupSet.TargetDirectory,
            targetBackupWorkers[backupTargetIndex].VariantStartIndex,
            targetBackupWorkers[backupTargetIndex].VariantIndexLength);

          // The move detector exists only when move detection is enabled, and it must use the same
          // range as its backup worker.
          if (targetBackupWorkers[backupTargetIndex].MoveDetector != null) {
            targetBackupWorkers[backupTargetIndex].MoveDetector.VariantStartIndex = indexStart;
            targetBackupWorkers[backupTargetIndex].MoveDetector.VariantIndexLength = backupTarget.MarkedBackupSets.Length;
          }

          indexStart += backupTarget.MarkedBackupSets.Length;
        }
      }), 1, WorkerExecutionMode.AlwaysExecute);

      // Receives the per-target file log adapters so it can attach them to the backup sets it
      // initializes; Finalize reads them back through it.
      initializeBackupWorker = new InitializeBackupWorker(backupRunDefinition, backupImpersonator, FileSystem);
      initializeBackupWorker.TargetFileLogAdapters = targetFileLogger;
      Add(initializeBackupWorker, 3, WorkerExecutionMode.AlwaysExecute);

      // 4. Forwarding worker for updating initial target backup workers
      Add(new MethodDelegateWorker((e, x) => {
        // No handler means nothing to report; otherwise every target's current backup set is
        // published once initialization has set it up.
        if (TargetBackupSetChangedEvent != null) {
          for (int backupTargetIndex = 0; backupTargetIndex < BackupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
            TargetBackupSetChangedEvent(backupTargetIndex, BackupRunDefinition.BackupTargets[backupTargetIndex].BackupSet);
          }
        }
      }), 0, WorkerExecutionMode.AlwaysExecute);

      // From here on, every file system access goes through a wrapper that retries under the
      // backup user's impersonation, so the scan and backup workers created below all use it.
      FileSystem.InstallFileSystemAccess(new RetryImpersonatedFileSystemAccess(FileSystem.FileSystemAccess, backupImpersonator));

      // Single store shared by the shadow copy worker, the file scan worker, every target backup
      // worker and every move detector.
      var fileVariantStore = new FileVariantStore();

      // 5. Forwarding worker for creating VSC
      ShadowCopyWorker shadowCopyWorker = null;
      // The prepare step is added here and the matching release step is added at the very end of
      // the chain.
      if (BackupRunDefinition.BackupDefinition.BackupOptions.UseVolumneShadowCopies) {
        shadowCopyWorker = new ShadowCopyWorker(fileVariantStore);
        shadowCopyWorker.Logger = Logger;
        Add(shadowCopyWorker.PrepareShadowCopyWorker, 10, WorkerExecutionMode.AlwaysExecute);
      }

      // Created after the scan-and-backup delegate was registered, but before that delegate can
      // run.
      fileScanWorker = new FileScanWorker(fileVariantStore, FileSystem);
      fileScanWorker.Impersonator = backupImpersonator;

      // Deleted entries are skipped unless the mode is Mirror or move detection is on, since both
      // of those need to know about deleted files.
      fileScanWorker.SkipDeleted = BackupRunDefinition.BackupDefinition.BackupMode != BackupMode.Mirror
                                   && backupRunDefinition.BackupDefinition.BackupOptions.MoveDetectionMode == MoveDetectionMode.Off;

      // The index is copied only for Mirror backups, and network index files are never copied.
      fileScanWorker.CopyIndex = BackupRunDefinition.BackupDefinition.BackupMode == BackupMode.Mirror;
      fileScanWorker.CopyNetworkIndexFiles = false;
      fileScanWorker.InnerLinkBehaviour = backupRunDefinition.BackupDefinition.BackupOptions.InnerLinkBehaviour;
      fileScanWorker.OuterLinkBehaviour = backupRunDefinition.BackupDefinition.BackupOptions.OuterLinkBehaviour;

      // always check backup sets (except for hardlink backup, because they are good anyway if using statistical censor)
      fileScanWorker.AlwaysCheckExistenceOfScannedFiles = backupRunDefinition.BackupDefinition.BackupMode != BackupMode.Hardlink;

      // it is good to check the index files if they are existing even if not needed as they are needed for hardlink backups in future
      switch (backupRunDefinition.BackupDefinition.BackupOptions.IndexMode) {
        // Every mode reads existing index files except CreateIndexOnly and UseNoIndex; unknown
        // modes fall into the reading branch.
        case IndexMode.UseAndCreateIndex:
        case IndexMode.UseAndCreateCachedIndex:
        default:
          fileScanWorker.UseFileIndex = true;
          break;
        case IndexMode.CreateIndexOnly:
        case IndexMode.UseNoIndex:
          fileScanWorker.UseFileIndex = false;
          break;
      }

      // 6. Forwarding worker for parallel scan and backup of all backup targets
      var scanBackupWorker = new ScanBackupWorker(fileScanWorker);
      // The scan-and-backup worker owns fileScanWorker as a child; its index is recorded so the
      // status object can report scan progress separately.
      scanBackupWorker.Logger = Logger;
      scanBackupWorker.ScanBackupStatus.ScanChildIndex = scanBackupWorker.GetWorkerIndex(fileScanWorker);

      // Allocated here, after the delegate above that indexes it was registered; that delegate
      // only runs once the chain executes.
      targetBackupWorkers = new AbstractFileBackupWorker[backupRunDefinition.BackupTargets.Count];
      for (int backupTargetIndex = 0; backupTargetIndex < backupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
        BackupTargetTO backupTarget = backupRunDefinition.BackupTargets[backupTargetIndex];
        // Every target's new backup set takes the mode of the backup definition.
        backupTarget.BackupSet.BackupMode = backupRunDefinition.BackupDefinition.BackupMode;
        AbstractFileBackupWorker targetBackupWorker;
        switch (backupRunDefinition.BackupDefinition.BackupMode) {
          case BackupMode.Hardlink:
          default:
            // Unknown modes fall back to the hardlink worker.
            targetBackupWorker = new HardlinkFileBackupWorker(fileScanWorker.FileVariantStore, backupTarget.BackupSet.TargetDirectory, FileSystem);
            break;
          case BackupMode.LinkScript:
            var hardlinkFileBackupWorker = 
              new HardlinkFileBackupWorker(fileScanWorker.FileVariantStore, backupTarget.BackupSet.TargetDirectory, FileSystem);
            
            // LinkScript uses the hardlink worker with a shell-script writer attached, in which
            // the target root directory is replaced by the literal $BACKUPMIRROR.
            var unixShellCommandFileWriter = new UnixShellCommandFileWriter();

            unixShellCommandFileWriter.AddRootReplacement(backupTarget.TargetDirectory, "$BACKUPMIRROR");
            
            hardlinkFileBackupWorker.LinkScript = unixShellCommandFileWriter;

            targetBackupWorker = hardlinkFileBackupWorker;
            break;
          case BackupMode.Move:
            targetBackupWorker = new MoveFileBackupWorker(fileScanWorker.FileVariantStore, backupTarget.BackupSet.TargetDirectory, FileSystem);
            break;
          case BackupMode.Mirror:
            targetBackupWorker = new MirrorFileBackupWorker(fileScanWorker.FileVariantStore, backupTarget.BackupSet.TargetDirectory, FileSystem);
            break;
        }
        // Stored at the target's index so later code can pair backupTargets[i] with
        // targetBackupWorkers[i].
        targetBackupWorkers[backupTargetIndex] = targetBackupWorker;
        targetBackupWorker.Logger = targetInstanceLoggers[backupTargetIndex];
        targetBackupWorker.Impersonator = backupImpersonator;

        // set backup copy worker behaviour
        targetBackupWorker.UseBackupCopy = backupRunDefinition.BackupDefinition.BackupOptions.CopyAllMetaData;
        // Copying of metadata, security information, checksum recalculation and link handling all
        // come from the backup definition's options, identical for every target.
        targetBackupWorker.CopySecurityInformation = backupRunDefinition.BackupDefinition.BackupOptions.CopySecurityInformation;
        targetBackupWorker.CalculateChecksums = backupRunDefinition.BackupDefinition.BackupOptions.RecalcMissingChecksums;
        targetBackupWorker.InnerLinkBehaviour = backupRunDefinition.BackupDefinition.BackupOptions.InnerLinkBehaviour;
        targetBackupWorker.OuterLinkBehaviour = backupRunDefinition.BackupDefinition.BackupOptions.OuterLinkBehaviour;

        // Every index mode except UseNoIndex writes an index for the new backup set; local caching
        // is switched on only for UseAndCreateCachedIndex.
        switch (backupRunDefinition.BackupDefinition.BackupOptions.IndexMode) {
          case IndexMode.UseAndCreateIndex:
          case IndexMode.UseAndCreateCachedIndex:
          case IndexMode.CreateIndexOnly:
          default:
            targetBackupWorker.FileIndexWriter = new FileIndexWriter(backupTarget.BackupSet.TargetDirectory, backupTarget.TargetDirectory, FileSystem);
            targetBackupWorker.FileIndexWriter.Logger = targetInstanceLoggers[backupTargetIndex];
            targetBackupWorker.FileIndexWriter.CacheIndexLocal = backupRunDefinition.BackupDefinition.BackupOptions.IndexMode == IndexMode.UseAndCreateCachedIndex;
            break;
          case IndexMode.UseNoIndex:
            // With no index writer, this target's backup set gets no index.
            targetBackupWorker.FileIndexWriter = null;
            break;
        }

        // Backup workers are added with true and move detectors with false; the scan worker is
        // already a child of scanBackupWorker.
        scanBackupWorker.Add(targetBackupWorker, true);

        // A move detector is attached per target only when detection is on; DetectRenaming is set
        // only for MovedAndRenamed.
        if (backupRunDefinition.BackupDefinition.BackupOptions.MoveDetectionMode != MoveDetectionMode.Off) {
          var fileMoveDetectionWorker = new FileMoveDetectionWorker(fileScanWorker.FileVariantStore, FileSystem);
          fileMoveDetectionWorker.Impersonator = backupImpersonator;
          fileMoveDetectionWorker.Logger = targetInstanceLoggers[backupTargetIndex];
          fileMoveDetectionWorker.DetectRenaming = backupRunDefinition.BackupDefinition.BackupOptions.MoveDetectionMode == MoveDetectionMode.MovedAndRenamed;
          fileMoveDetectionWorker.CalculateChecksums = backupRunDefinition.BackupDefinition.BackupOptions.RecalcMissingChecksums;
          targetBackupWorker.MoveDetector = fileMoveDetectionWorker;
          scanBackupWorker.Add(fileMoveDetectionWorker, false);
        }

        // add backup worker child indexes to scan backup status
        if (backupTargetIndex == 0) {
          // The status object has slots for only two backup children, so targets after the second
          // get no child index there.
          scanBackupWorker.ScanBackupStatus.Backup1ChildIndex = scanBackupWorker.GetWorkerIndex(targetBackupWorker);
        }
        else if (backupTargetIndex == 1) {
          scanBackupWorker.ScanBackupStatus.Backup2ChildIndex = scanBackupWorker.GetWorkerIndex(targetBackupWorker);
        }

      }

      // The split between the scan-and-backup stage and the deletion stage depends on how many
      // backup sets will be removed.
      int workerCount = DeleteBackupSetsWorker.CountBackupSetsToRemove(backupRunDefinition);
      // Integer division: 0 sets to remove gives 3976 / 4 = 994 and leaves 0 for deletion, while 4
      // sets give 3976 / 8 = 497 for each stage. Both stages together always get 994.
      int percent = 3976 / (workerCount + 4); // scanning & backup on same files

      Add(scanBackupWorker, percent, WorkerExecutionMode.AlwaysExecute);

      // 7. Forwarding worker for removal of obsolete backup sets
      var deleteBackupSetsWorker = new DeleteBackupSetsWorker(backupRunDefinition, FileSystem);
      deleteBackupSetsWorker.Impersonator = backupImpersonator;
      // Deletions run one after another only when the parallel execution mode is
      // SerializeDeletion.
      deleteBackupSetsWorker.SerializeDeletion = backupOptions.ParallelExecutionMode == ParallelExecutionMode.SerializeDeletion;
      Add(deleteBackupSetsWorker, 994 - percent, WorkerExecutionMode.AlwaysExecute);

      // 8. Worker that notifies about backup result
      Add(new MethodDelegateWorker(BuildSummaryAndNotify), 3, WorkerExecutionMode.ForceExecute, WorkerExecutionMode.ForceExecute);

      // 9. Release shadow copies (if used)
      if (BackupRunDefinition.BackupDefinition.BackupOptions.UseVolumneShadowCopies && shadowCopyWorker != null) {
        // The null check repeats the condition under which shadowCopyWorker was created above;
        // release uses AlwaysExecute for both modes.
        Add(shadowCopyWorker.ReleaseShadowCopyWorker, 1, WorkerExecutionMode.AlwaysExecute, WorkerExecutionMode.AlwaysExecute);
      }
    }
    #endregion

    /// <summary>
    /// Workers are checked in order: any canceled worker before the scan-and-backup stage means
    /// canceled. At that stage the answer is the file scan worker's state, and later workers are
    /// never looked at.
    /// </summary>
    private bool IsCanceled() {
      for (int i = 0; i < Workers.Count; i++) {
        // because parallel backup worker is not canceled
        if (Workers[i].State == WorkerState.Canceled) {
          return true;
        }

        if (Workers[i] is ScanBackupWorker) {
          return fileScanWorker.State == WorkerState.Canceled;
        }
      }
      // Reached only when no ScanBackupWorker is in the chain and no worker is canceled.
      return false;
    }

    #region overrides
    /// <summary>
    /// Calls the base first so OverallBackupSummary.StartTime is available for the log line and the
    /// per-target summaries.
    /// </summary>
    protected override void Initialize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask) {
      base.Initialize(workerRunControl, workingTask);

      Logger.Info("Starting backup at [{0}] with HardlinkBackup [{1}].", OverallBackupSummary.StartTime.ToString("dd.MM.yyyy HH:mm:ss"), AssemblyHelper.AssemblyVersionAsString);

      // Every target summary starts with the overall start time, so per-target durations share one
      // origin.
      targetBackupSummaries = new BackupSummaryTO[BackupRunDefinition.BackupTargets.Count];
      for (int backupTargetIndex = 0; backupTargetIndex < BackupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
        targetBackupSummaries[backupTargetIndex] = new BackupSummaryTO();
        targetBackupSummaries[backupTargetIndex].StartTime = OverallBackupSummary.StartTime;

        // Unavailable backup set records in the target directory are cleared, and such sets are
        // dropped from the in-memory target as well.
        initializeBackupWorker.ClearUnavailableBackupSets(FileSystem, BackupRunDefinition.BackupTargets[backupTargetIndex].TargetDirectory);
        BackupRunDefinition.BackupTargets[backupTargetIndex].RemoveUnavailableBackupSets();
      }
    }
    #endregion

    /// <summary>
    /// Runs a command as the backup user: impersonation first, then the token and quota privileges
    /// are enabled for the duration of process creation. The returned value is what callers treat
    /// as the exit code.
    /// </summary>
    private uint ExecuteCommand(string executable, string commandLineArgs) {
      uint processExitCode;
      using (Impersonator.CreateImpersonation()) {
        using (new PrivilegeEnabler(Privilege.AssignPrimaryToken, Privilege.IncreaseQuota)) {
          // Both scopes end before the method returns, so privileges and impersonation are dropped
          // even when process creation throws.
          processExitCode = ProcessUtilities.CreateProcessAsUser(executable, commandLineArgs, true);
        }
      }
      return processExitCode;
    }

    private void ExecutePreBackupCommand(IWorkerRunControl e, IProgressMonitorTask x) {
      // Checked again here, although Configure only registers this delegate when the flag is set.
      if (BackupRunDefinition.BackupDefinition.BackupOptions.IsPreBackupCommandEnabled) {
        // One-unit subtask so progress shows the command as a separate step.
        IProgressMonitorTask preBackupTask = x.StartTask("Executing pre backup command...", 1, 1);

        string executable = BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommandExe;
        string commandLineArgs = BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommandArgs;

        uint processExitCode;

        try {
          Logger.Info("Executing pre backup command [{0}].", executable);

          // A failure to launch cancels the subtask and is wrapped in a BackupException carrying
          // the original exception.
          processExitCode = ExecuteCommand(executable, commandLineArgs);

          // The subtask is finished before the exit code is checked, so a non-zero exit still
          // leaves it finished.
          preBackupTask.Finish();
        }
        catch (Exception exc) {
          preBackupTask.Cancel();
          throw new BackupException("Failed to execute pre backup command",
            executable, null, BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommand, null, exc);
        }

        // Any non-zero exit code fails the stage with a BackupException that carries the code.
        if (processExitCode != 0u) {
          throw new BackupException("An error occured while executing command.",
            executable, null, BackupRunDefinition.BackupDefinition.BackupOptions.PreBackupCommand, processExitCode);
        }
      }
    }

    private void ExecutePostBackupCommand(IWorkerRunControl e, IProgressMonitorTask x) {
      // Mirrors the pre-backup command; it is called only from Finalize, which catches its
      // exceptions.
      if (BackupRunDefinition.BackupDefinition.BackupOptions.IsPostBackupCommandEnabled) {
        IProgressMonitorTask postBackupTask = x.StartTask("Executing post backup command...", 1, 1);

        string executable = BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommandExe;
        string commandLineArgs = BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommandArgs;

        uint processExitCode;

        try {
          Logger.Info("Executing post backup command [{0}].", executable);

          processExitCode = ExecuteCommand(executable, commandLineArgs);

          postBackupTask.Finish();
        }
        catch (Exception exc) {
          // Launch failures are wrapped with the exception; the check below handles non-zero exit
          // codes with the code.
          postBackupTask.Cancel();
          throw new BackupException("An error occured while executing command.",
            executable, null, BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommand, null, exc);
        }

        if (processExitCode != 0u) {
          throw new BackupException("An error occured while executing command.",
            executable, null, BackupRunDefinition.BackupDefinition.BackupOptions.PostBackupCommand, processExitCode);
        }
      }
    }


    /// <summary>
    /// Runs as the ForceExecute summary stage. It sets each target's status, adds the scan
    /// statistics and every target's statistics to the overall summary, sends the notification,
    /// then writes and publishes every target's backup set.
    /// </summary>
    public void BuildSummaryAndNotify(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask) {
      // 12 equals the 1 + 10 + 1 passed as the first work value to the three StartTask calls
      // below.
      workingTask.TotalWork = 12;
      workingTask.CancelEnabled = false;

      DateTime endDateTime = DateTime.Now;
      // A cancellation is detected through the state of the worker that ran just before this
      // stage.
      bool workerJobWasCanceled = PreviousWorkerState == WorkerState.Canceled;

      IProgressMonitorTask targetBackupSummaryTask = workingTask.StartTask("Building backup summaries for monitoring", 1, 1);

      // One end time is shared by the overall summary and every target summary.
      OverallBackupSummary.EndTime = endDateTime;

      // Scan figures are added once for files and once for directories; directories are added with
      // a size of 0.
      OverallBackupSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanFile,
        fileScanWorker.ScanStatus.FileStatistics.TotalFilesCount, fileScanWorker.ScanStatus.FileStatistics.TotalFilesSize, fileScanWorker.ScanStatus.Duration);
      OverallBackupSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanDirectory,
        fileScanWorker.ScanStatus.FileStatistics.TotalSubDirsCount, 0L, fileScanWorker.ScanStatus.Duration);

      // first loop: update all backup sets to see information in GUI as soon as possible
      for (int targetIndex = 0; targetIndex < BackupRunDefinition.BackupTargets.Count; targetIndex++) {
        BackupTargetTO backupTarget = BackupRunDefinition.BackupTargets[targetIndex];
        AbstractFileBackupWorker targetBackupWorker = targetBackupWorkers[targetIndex];

        // A target counts as canceled when the job was canceled before or at the scan stage, or
        // when its own worker was canceled; otherwise it is Completed.
        backupTarget.BackupSet.BackupStatus = IsCanceled() || targetBackupWorker.State == WorkerState.Canceled
                                                ? BackupStatus.Canceled
                                                : BackupStatus.Completed;
        BackupStatusInfo backupStatusInfo = targetBackupWorker.BackupStatus;
        OperationStatisticsTO stats = backupStatusInfo.Statistics;
        // Statistics are merged into the overall summary only when present.
        if (stats != null) { // worker may not have been started
          OverallBackupSummary.UpdateFrom(stats, true);
        }
      }

      // Errors are merged before the notification so WriteSummary can use ErrorCount to decide
      // whether to notify.
      OverallBackupSummary.UpdateFrom(ErrorProtocol);

      targetBackupSummaryTask.Finish();

      IProgressMonitorTask overallBackupSummaryTask = workingTask.StartTask("Writing overall backup summary", 10, 1);

      // write overall backup summary for easy eyeing
      try {
        // Notification failures are not rethrown; they become a general error in the protocol.
        WriteSummary(workerJobWasCanceled, OverallBackupSummary);

        overallBackupSummaryTask.Finish();
      }
      catch (Exception exc) {
        overallBackupSummaryTask.Cancel();

        ErrorProtocol.AddGeneral(ErrorSeverity.Error, exc);
      }
      // Merged again so a notification failure recorded above appears in the overall summary.
      OverallBackupSummary.UpdateFrom(ErrorProtocol, true);

      IProgressMonitorTask backupSummariesTask =
        workingTask.StartTask("Writing target backup based summaries", 1, BackupRunDefinition.BackupTargets.Count);
      for (int targetIndex = 0; targetIndex < BackupRunDefinition.BackupTargets.Count; targetIndex++) {
        BackupTargetTO backupTarget = BackupRunDefinition.BackupTargets[targetIndex];
        BackupSummaryTO targetSummary = targetBackupSummaries[targetIndex];
        AbstractFileBackupWorker targetBackupWorker = targetBackupWorkers[targetIndex];
        // Shows the current target directory as the subtask name.
        backupSummariesTask["SubTaskName"] = backupTarget.TargetDirectory;

        BackupStatusInfo backupStatusInfo = targetBackupWorker.BackupStatus;
        OperationStatisticsTO stats = backupStatusInfo.Statistics;

        try {
          Logger.Debug("Writing backup summary into target directory [{0}].", backupTarget.TargetDirectory);

          targetSummary.EndTime = endDateTime;

          // An Idle worker never ran, so only the job-wide error protocol is copied; the scan
          // statistics are not applied to this target.
          if (targetBackupWorker.State == WorkerState.Idle) {
            // target worker did not run!!
            // copy overall backup summary and error protocol if, not, we have intruded mirror target information into first target
            targetSummary.UpdateFrom(ErrorProtocol);
          }
          else {
            // build target summary
            targetSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanFile,
              fileScanWorker.ScanStatus.FileStatistics.TotalFilesCount, fileScanWorker.ScanStatus.FileStatistics.TotalFilesSize,
              fileScanWorker.ScanStatus.Duration);
            targetSummary.OperationStatistics.AddFiles(OperationStatisticsTO.Operation.ScanDirectory,
              fileScanWorker.ScanStatus.FileStatistics.TotalSubDirsCount, 0L, fileScanWorker.ScanStatus.Duration);
            
            // A worker that ran contributes its own error protocol and statistics, next to the
            // shared scan figures.
            targetSummary.UpdateFrom(targetBackupWorker.ErrorProtocol);
            if (stats != null) {
              targetSummary.UpdateFrom(stats, true);
            }
          }

          // The summary is attached before Write, so the written backup set contains it.
          backupTarget.BackupSet.BackupSummary = targetSummary;

          // write backup summary to all target directories as XML
          Logger.Info("Writing backup summary to [{0}].", backupTarget.BackupSet.TargetDirectory);

          // A write failure for one target is only logged, and the loop continues with the next
          // target.
          backupTarget.BackupSet.Write(FileSystem);
        }
        catch (Exception exc) {
          Logger.Exception(exc, "Could not write backup summary to [{0}].", backupTarget.BackupSet.TargetDirectory);
        }

        // Raised even when writing failed, so listeners still receive the backup set's updated
        // status.
        if (TargetBackupSetChangedEvent != null) {
          TargetBackupSetChangedEvent(targetIndex, backupTarget.BackupSet);
        }

        backupSummariesTask.Worked(1);
      }
    }

    /// <summary>
    /// Decides whether a notification is due and delivers it either as a run-once startup entry for
    /// the backup user or by e-mail; delivery failures are thrown as BackupException to
    /// BuildSummaryAndNotify.
    /// </summary>
    private void WriteSummary(bool workerJobWasCanceled, BackupSummaryTO summary) {
      // Backup sets in target order, used for the startup-entry directories and the e-mail
      // message.
      var allBackupSets = BackupRunDefinition.BackupTargets.Select(bt => bt.BackupSet).ToArray();
      bool notifyForFailure = false;

      // mail notification
      switch (BackupRunDefinition.BackupDefinition.Notifications.NotificationCause) {
        // Always notifies; OnlyIfErrorsOccured also covers a canceled job; OnlyIfFailed reacts to
        // cancellation only; any other cause never notifies.
        case NotificationCause.Always:
          notifyForFailure = true;
          break;
        case NotificationCause.OnlyIfErrorsOccured:
          notifyForFailure = workerJobWasCanceled || summary.ErrorCount > 0;
          break;
        case NotificationCause.OnlyIfFailed:
          notifyForFailure = workerJobWasCanceled;
          break;
        default:
          break;
      }

      if (!notifyForFailure) {
        return;
      }

      
      // NotificationMode.None and any unlisted mode do nothing.
      switch (BackupRunDefinition.BackupDefinition.Notifications.NotificationMode) {
        case NotificationMode.None:
          break;
        case NotificationMode.ShowSummary:
          GardeNo.Logging.Logger.Info("Executing Notification via running windows startup.");

          using (Impersonator.CreateImpersonation()) {
            try {
              // Directories are collected so they can be joined into one /eval argument for the
              // startup entry.
              string[] backupTargetDirectories = new string[allBackupSets.Length];
              for (int i = 0; i < allBackupSets.Length; i++) {
                backupTargetDirectories[i] = allBackupSets[i].TargetDirectory;
              }

              Logger.Debug("Using [{0}] to create notification startup entry for [{1}].",
                WindowsIdentity.GetCurrent().Name,
                WindowsIdentity.GetCurrent().Owner.Value);

              // The run-once entry is written into the impersonated user's HKCU hive, so it runs
              // when that user next logs on; the key is disposed after use.
              using (var hkcuKey = Impersonator.UserProfile.HKCURegistryKey) {
                SystemUtilities.AddStartupOnceEntry("HardlinkBackupNotification",
                  string.Format("{0} /eval \"{1}\"", BackupSettings.BackupApplicationLocation,
                    backupTargetDirectories.ToString("#[{0}]#", "#", null)), hkcuKey);
              }
            }
            catch (Exception ex) {
              // Any failure in building the entry is rethrown as a BackupException with the
              // original exception attached.
              throw new BackupException("Could not prepare execution of Notification via running windows startup.",
                ServiceErrorMessageResources.BackupException_Notification_Location, BackupSettings.BackupUserName,
                BackupSettings.BackupUserName, null, ex);
            }
          }
          break;
        case NotificationMode.SendMail:
          GardeNo.Logging.Logger.Info("Executing Notification via e-mail.");
          // Unusable mail settings raise a BackupException before any message is built; this throw
          // lies outside the try below and is not wrapped again.
          using (var eMailHelper = new EMailHelper(BackupSettings.EMailOptions)) {
            if (!eMailHelper.IsEMailEnabled) {
              throw new BackupException("Could not prepare execution of Notification via e-mail. Invalid e-mail settings.",
                ServiceErrorMessageResources.BackupException_Notification_Location, BackupSettings.BackupUserName,
                BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailToAsString);
            }

            try {
              // Subject and body are both produced from the definition's templates by the same
              // helper, using all backup sets and the summary.
              var backupMessageHelper = new BackupMessageHelper(BackupRunDefinition.BackupDefinition, allBackupSets, summary);
              backupMessageHelper.BackupUser = BackupSettings.BackupUserName;
              eMailHelper.SendMail(
                BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailTo,
                BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailCc,
                backupMessageHelper.GenerateMessage(BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailSubject),
                backupMessageHelper.GenerateMessage(BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailMessage));
            }
            catch (Exception ex) {
              // Exactly one level of inner exception is unwrapped before it is wrapped in the
              // BackupException.
              if (ex.InnerException != null) {
                ex = ex.InnerException;
              }

              throw new BackupException("Could not execute Notification via e-mail.",
                ServiceErrorMessageResources.BackupException_Notification_Location, BackupSettings.BackupUserName,
                BackupRunDefinition.BackupDefinition.Notifications.NotificationEMailToAsString, null, ex);
            }
          }
          break;
      }
    }

    #region finalize
    /// <summary>
    /// Runs after the chain with failed set when it did not finish normally. It logs totals,
    /// handles unavailable targets, runs the post-backup command, then disposes the session log.
    /// </summary>
    protected override void Finalize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, bool failed) {
      base.Finalize(workerRunControl, workingTask, failed);

      Logger.Info("Finalizing backup.");

      // Relies on OverallBackupSummary.EndTime, which BuildSummaryAndNotify set.
      WriteStatistics();

      // final completion message
      if (failed) {
        // For a failed job, a target whose file log adapter exists but is offline and cannot be
        // reattached to its backup set gets an unavailable-backup-set record in its target
        // directory.
        for (int backupTargetIndex = 0; backupTargetIndex < BackupRunDefinition.BackupTargets.Count; backupTargetIndex++) {
          if (initializeBackupWorker.TargetFileLogAdapters[backupTargetIndex] != null &&
              !initializeBackupWorker.TargetFileLogAdapters[backupTargetIndex].IsOnline &&
              !initializeBackupWorker
                .AttachLogAdapter(BackupRunDefinition.BackupTargets[backupTargetIndex].BackupSet,
                  initializeBackupWorker.TargetFileLogAdapters[backupTargetIndex])) {
            initializeBackupWorker.WriteUnavailableBackupSet(FileSystem,
                BackupRunDefinition.BackupTargets[backupTargetIndex].TargetDirectory,
                BackupRunDefinition.BackupTargets[backupTargetIndex].BackupSet,
                initializeBackupWorker.TargetFileLogAdapters[backupTargetIndex]);
          }
        }

        Logger.Info("Backup finished with [{0}] errors.", ErrorProtocol.ErrorCount);
      }
      else {
        // Errors take precedence over warnings in the closing message.
        if (ErrorProtocol.ErrorCount > 0) {
          Logger.Info("Backup finished => please check [{0}] error messages.",
            ErrorProtocol.ErrorCount);
        }
        else if (ErrorProtocol.WarningCount > 0) {
          Logger.Info("Backup finished => please check [{0}] warning messages.",
            ErrorProtocol.WarningCount);
        }
        else {
          Logger.Info("Backup finished successfully - everything worked fine.");
        }
      }

      // execute post backup command
      if (BackupRunDefinition.BackupDefinition.BackupOptions.IsPostBackupCommandEnabled) {
        // Any failure of the post-backup command is logged and counted as a warning, not an error,
        // and the overall summary is refreshed with it.
        try {
          ExecutePostBackupCommand(workerRunControl, workingTask);
        }
        catch (Exception ex) {
          Logger.Exception(ex, "Error while executing post backup command.");
          // additional exception should be added to error protocol!!!
          ErrorProtocol.AddWarning(ex);
          OverallBackupSummary.UpdateFrom(ErrorProtocol, true);
        }
      }

      // Disposed only after the post-backup command, so its messages still reach the session and
      // target logs.
      SessionLogManager.Dispose();

      // Standby is allowed again for the current thread at the very end.
      SystemUtilities.SetAllowStandbyInCurrentThread(true);
    }

    /// <summary>
    /// Logs totals from the overall summary; the line with the mode-specific figure depends on
    /// BackupMode.
    /// </summary>
    private void WriteStatistics() {
      TimeSpan backupTimeSpan;

      {
        // Duration is EndTime minus StartTime.
        DateTime backupEndTime = OverallBackupSummary.EndTime;
        backupTimeSpan = backupEndTime.Subtract(OverallBackupSummary.StartTime);
      }

      // set thread culture to neutral CultureInfo.InvariantCulture for consistent number formatting in Log output
      // localized versions would be translated in the log output as xx,xx instead of xx.xx otherwise
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      // The culture change stays in effect for the current thread after this method returns.
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

      Logger.Info("=== Totals ===");
      Logger.Info("Backup from [{0}] to [{1}] took [{2}].", OverallBackupSummary.StartTime,
        OverallBackupSummary.EndTime, backupTimeSpan.ToNiceString(true));

      // Copied files are logged for every mode.
      Logger.Info("Copied [{0}] files with summary size of [{1}].",
        OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CopyFile),
        OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.CopyFile).ConvertByteToByteUnitString(true));

      // Hardlink and LinkScript report linked files, Move reports moved files and Mirror reports
      // deleted files; any other mode throws ArgumentOutOfRangeException, so Finalize stops before
      // the closing messages.
      switch (BackupRunDefinition.BackupDefinition.BackupMode) {
        case BackupMode.Hardlink:
        case BackupMode.LinkScript:
          Logger.Info("Linked [{0}] files with summary size of [{1}].",
            OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.LinkFile),
            OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.LinkFile).ConvertByteToByteUnitString(true));
          break;
        case BackupMode.Move:
          Logger.Info("Moved [{0}] files with summary size of [{1}].",
            OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.MoveFile),
            OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.MoveFile).ConvertByteToByteUnitString(true));
          break;
        case BackupMode.Mirror:
          Logger.Info("Deleted [{0}] files with summary size of [{1}].",
            OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.DeleteFile),
            OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.DeleteFile).ConvertByteToByteUnitString(true));
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      // The backup set line sums copy, link, move and delete operations for files, and create,
      // link and delete operations for directories.
      Logger.Info("Backup set of [{0}] files with summary size of [{1}] in [{2}] directories.",
        OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CopyFile, OperationStatisticsTO.Operation.LinkFile,
          OperationStatisticsTO.Operation.MoveFile, OperationStatisticsTO.Operation.DeleteFile),
        OverallBackupSummary.OperationStatistics.GetSize(OperationStatisticsTO.Operation.CopyFile, OperationStatisticsTO.Operation.LinkFile,
          OperationStatisticsTO.Operation.MoveFile, OperationStatisticsTO.Operation.DeleteFile).ConvertByteToByteUnitString(true),
        OverallBackupSummary.OperationStatistics.GetCount(OperationStatisticsTO.Operation.CreateDirectory, OperationStatisticsTO.Operation.LinkDirectory, OperationStatisticsTO.Operation.DeleteDirectory));

      // The same counts decide the closing message in Finalize.
      Logger.Info("Got [{0}] errors and [{1}] warnings during backup job.", ErrorProtocol.ErrorCount, ErrorProtocol.WarningCount);
    }
    #endregion
  }
}
