/*
 * Supplies the initialization steps that prepare a backup target directory, each recorded as a
 * progress task. The steps check that the marked comparison backup sets still exist, decide
 * whether an existing target is allowed, create the target directory, compare the target file
 * system's capabilities with the required ones, and write the target backup set's info with status
 * InProgress. Subclasses call them in that order from Work. A failed check throws BackupException,
 * and a step that throws leaves its task unfinished.
 */
using System;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init {
  public abstract class AbstractCreateTargetDirectoryWorker : AbstractFileSystemWorker {

    public const string TASKID_INITIALIZE_CHECK_BACKUP_SETS = "Initialize.CheckBackupSets";

    public const string TASKID_INITIALIZE_CREATE_TARGET_DIRECTORY = "Initialize.CreateTargetDirectory";

    public const string TASKID_INITIALIZE_WRITE_BACKUP_SET_INFO = "Initialize.WriteBackupSetInfo";

    public const string TASKID_INITIALIZE_CHECK_ACCESS_RIGHTS = "Initialize.CheckAccessRights";

    /// <summary>
    /// Passed to MaintainLogDirectory when an existing target may be reused.
    /// </summary>
    public const int MAX_MIRROR_BACKUP_LOGS = 5;

    /// <summary>
    /// Level for the success messages of the capability checks, so they are logged as Debug.
    /// </summary>
    public const LogLevel LOG_LEVEL = LogLevel.Debug;

    protected AbstractCreateTargetDirectoryWorker(FileSystem fileSystem) : base(ArgumentChecker.CheckNotNull(fileSystem, "fileSystem")) {
    }

    /// <summary>
    /// Adds one unit of total work for each marked set, then records and finishes one task per set.
    /// The first set whose TargetDirectory is missing stops with an exception, leaving its task
    /// unfinished and later sets unchecked. With no marked sets nothing is recorded and nothing is
    /// thrown.
    /// </summary>
    protected void CheckCompareBackupSets(BackupTargetTO backupTarget) {
      ArgumentChecker.CheckNotNull(backupTarget, "backupTarget");
      var target = backupTarget.TargetBackupSetTO;
      var backupSets = backupTarget.MarkedBackupSets;
      // record work
      ProgressCalculator.AddTotalWork(backupSets.Length);

      // check marked backup sets
      IWorkTask task = null;
      foreach (var backupSet in backupSets) {
        task = RecordTask(TASKID_INITIALIZE_CHECK_BACKUP_SETS, 1, Message.Directory, target.TargetDirectory, Message.CompareDirectory, backupSet.TargetDirectory);
        Logger.Info(Message.InitializeCheckBackupSetsMessage, backupSet.TargetDirectory);
        if (!FileSystem.DirectoryExists(backupSet.TargetDirectory)) {
          throw new BackupException(ErrorMessage.InitializeCheckBackupSetsMessage, backupSet.TargetDirectory, null, backupSet.TargetDirectory);
        }
        task.Finish();
      }
    }

    protected void WriteTargetNewBackupSetInProgress(BackupTargetTO backupTarget, BackupMode backupMode) {
      ArgumentChecker.CheckNotNull(backupTarget, "backupTarget");
      BackupSetTO target = backupTarget.TargetBackupSetTO;
      BackupSetTO source;
      var backupSets = backupTarget.MarkedBackupSets;
      IWorkTask task = RecordTask(TASKID_INITIALIZE_WRITE_BACKUP_SET_INFO, 1, Message.Directory, target.TargetDirectory);
      // The stored info of each Completed set is read fresh from its directory and rewritten,
      // while the marked TO is also set to Modified, so the in-memory and stored status agree.
      if (backupMode == BackupMode.Move) {
        foreach (var backupSet in backupSets) {
          if (backupSet.BackupStatus == BackupStatus.Completed) {
            // ensure, only last is marked as successful
            Logger.Info(Message.MarkOldBackupSetModified, backupSet.TargetDirectory);
            source = BackupSetTO.Read(backupSet.TargetDirectory, true, FileSystem);
            source.BackupStatus = BackupStatus.Modified;
            backupSet.BackupStatus = BackupStatus.Modified;
            try {
              source.Write(FileSystem, true, true);
            } catch (Exception ex) {
              throw new BackupException(ErrorMessage.WriteBackupSetMessage, backupSet.TargetDirectory, null, backupSet.TargetDirectory, null, ex);
            }
          }
        }
      }
      // The target is written only after every Completed set was downgraded; if writing an old set
      // fails, the exception comes before the target is touched.
      Logger.Debug(Message.WriteTargetNewBackupSetInProgress, target.TargetDirectory);
      target.BackupMode = backupMode;
      target.BackupStatus = BackupStatus.InProgress;
      try {
        target.Write(FileSystem, true, false);
      } catch(Exception ex) {
        throw new BackupException(ErrorMessage.WriteBackupSetMessage, target.TargetDirectory, null, target.TargetDirectory, null, ex);
      }

      task.Finish();
    }

    /// <summary>
    /// A missing target passes without action; an existing one is either accepted, with its log
    /// directory maintained using MAX_MIRROR_BACKUP_LOGS, or rejected with an exception.
    /// </summary>
    protected void CheckBackupSetExits(BackupSetTO target, bool allowTargetExists) {
      ArgumentChecker.CheckNotNull(target, "target");
      // check target relatively to given options
      string targetDirectory = target.TargetDirectory;
      if (target.Exists(FileSystem)) {
        if (allowTargetExists) {
          target.MaintainLogDirectory(MAX_MIRROR_BACKUP_LOGS);
        } else {
          throw new BackupException(ErrorMessage.CreateTargetExists, targetDirectory, null, targetDirectory);
        }
      }
    }

    protected void CreateTarget(string targetDirectory) {
      ArgumentChecker.CheckNotNull(targetDirectory, "targetDirectory");
      IWorkTask taskTargetDirectoy = RecordTask(TASKID_INITIALIZE_CREATE_TARGET_DIRECTORY, 1, Message.Directory, targetDirectory);
      // initalize target
      if (!FileSystem.DirectoryExists(targetDirectory)) {
        Logger.Info(Message.InitializeCreateTargetDirectory, targetDirectory);
        FileSystem.CreateDirectory(targetDirectory);
        // Existence is checked again after CreateDirectory, so a call that returns without the
        // directory appearing is still reported as a fatal failure.
        if (!FileSystem.DirectoryExists(targetDirectory)) {
          Logger.Fatal(Message.InitializeCreateTargetDirectoryFailed, targetDirectory);
          throw new BackupException(ErrorMessage.CreateTargetNotAvailable, targetDirectory, targetDirectory, targetDirectory);
        }
      }
      taskTargetDirectoy.Finish();
    }

    protected void CheckAccessRights(string targetDirectory, FileSystemCapability requiredCapabilities) {
      // The task has two units: one after the capability probe, the rest when Finish is called at
      // the end.
      IWorkTask taskAccess = RecordTask(TASKID_INITIALIZE_CHECK_ACCESS_RIGHTS, 2, Message.Directory, targetDirectory);
      Logger.Info(Message.TargetInitializeFileSystemAccessCheck, targetDirectory);
      FileSystemCapabilities capablities = FileSystem.GetFileSystemCapabilities(targetDirectory, true);
      taskAccess.Worked(1);

      // check file system capabilities
      Logger.Info(Message.AccessRightsCheckNessecaryFileSystemCapabilities, capablities.ToStringCapabilitySupport());

      // Case sensitivity never stops the backup; a case-sensitive target is only logged at error
      // level.
      if (capablities.IsSupported(FileSystemCapability.CaseSensitive)) {
        Logger.Error(Message.AccessRightsCheckFileSensitiveSupportWarning, targetDirectory);
      } else {
        Logger.Log(LOG_LEVEL, Message.AccessRightsCheckFileSensitiveSupport, targetDirectory);
      }
      // Exactly one security check runs: SecurityFile if it is required, otherwise
      // SecurityFileFAT; unsupported throws and undetermined only warns. Example:
      // CreateBackupTargetsWorker without CopySecurityInformation requires SecurityFileFAT |
      // MetaData, so only the SecurityFileFAT branch is evaluated.
      if (requiredCapabilities.IsIncluded(FileSystemCapability.SecurityFile)) {
        if (capablities.IsUnsupported(FileSystemCapability.SecurityFile)) {
          throw new BackupException(ErrorMessage.AccessRightsCheckACLSupportError, targetDirectory, null, targetDirectory, true);
        } else if (capablities.IsUndetermined(FileSystemCapability.SecurityFile)) {
          Logger.Warn(Message.AccessRightsCheckACLSupportUndetermined, targetDirectory);
        } else {
          Logger.Log(LOG_LEVEL, Message.AccessRightsCheckACLSupport, targetDirectory);
        }
      } else {
        if (capablities.IsUnsupported(FileSystemCapability.SecurityFileFAT)) {
          throw new BackupException(ErrorMessage.AccessRightsCheckNTFSPermissionsSupportError, targetDirectory, null, targetDirectory, false);
        } else  if (capablities.IsUndetermined(FileSystemCapability.SecurityFileFAT)) {
          Logger.Warn(Message.AccessRightsCheckNTFSPermissionsUndetermined, targetDirectory);
        } else {
          Logger.Log(LOG_LEVEL, Message.AccessRightsCheckNTFSPermissionsSupport, targetDirectory);
        }
      }
      // Missing metadata support is only added as a warning to ErrorProtocol instead of being
      // thrown; an undetermined result is not reported at all.
      if (requiredCapabilities.IsIncluded(FileSystemCapability.MetaData)) {
        if (capablities.IsUnsupported(FileSystemCapability.MetaData)) {
          BackupException warning = new BackupException(ErrorMessage.AccessRightsCheckAlternativeDataStreamsSupportSupportWarning, targetDirectory, null, targetDirectory);
          ErrorProtocol.AddWarning(warning);
        }
      }
      // Hard links and directory symbolic links follow the same rule when required: unsupported
      // throws and undetermined warns.
      if (requiredCapabilities.IsIncluded(FileSystemCapability.HardLinks)) {
        if (capablities.IsUnsupported(FileSystemCapability.HardLinks)) {
          throw new BackupException(ErrorMessage.AccessRightsCheckHardLinkSupport, targetDirectory, null, targetDirectory);
        } else if (capablities.IsUndetermined(FileSystemCapability.HardLinks)) {
          Logger.Warn(Message.AccessRightsCheckHardLinkSupportUndetermined, targetDirectory);
        } else {
          Logger.Log(LOG_LEVEL, Message.AccessRightsCheckHardLinkSupport, targetDirectory);
        }
      }
      if (requiredCapabilities.IsIncluded(FileSystemCapability.SymbolicLinksDirectory)) {
        if (capablities.IsUnsupported(FileSystemCapability.SymbolicLinksDirectory)) {
          throw new BackupException(ErrorMessage.AccessRightsCheckSymbolicLinksDirectorySupport, targetDirectory, null, targetDirectory);
        } else if (capablities.IsUndetermined(FileSystemCapability.SymbolicLinksDirectory)) {
          Logger.Warn(Message.AccessRightsCheckSymbolicLinksDirectorySupportUndetermined, targetDirectory);
        } 
      }
      // This support report is logged whether or not directory symbolic links are required, and
      // extended symbolic links are only examined when directory links are supported.
      if (capablities.IsSupported(FileSystemCapability.SymbolicLinksDirectory)) {
        Logger.Log(LOG_LEVEL, Message.AccessRightsCheckSymbolicLinksDirectorySupport, targetDirectory);

        if (capablities.IsSupported(FileSystemCapability.ExtendedSymbolicLinks)) {
          Logger.Log(LOG_LEVEL, Message.AccessRightsCheckSymbolicLinksDirectorySupportExtended, targetDirectory);
        } else {
          Logger.Log(LOG_LEVEL, Message.AccessRightsCheckSymbolicLinksDirectorySupportBasic, targetDirectory);
        }
      }
      taskAccess.Finish();
    }
  }
}
