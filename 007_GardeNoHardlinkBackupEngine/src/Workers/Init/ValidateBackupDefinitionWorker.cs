using System;
using System.Collections.Generic;

using GardeNo.Utilities;
using GardeNo.Progress;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.Engine.Workers.Init
{
  /// <summary>
  /// A worker for validating the backup definition.
  /// </summary>
  public class ValidateBackupDefinitionWorker : AbstractSimpleWorker
  {
    #region Task Constants

    /// <summary>
    /// The task id for initializing the validation of the backup definition
    /// </summary>
    public const String TASKID_INITIALIZE_VALIDATE_BACKUP_DEFINITION = "Initialize.ValidateBackupDefinition";

    #endregion

    #region Fields

    private readonly BackupDefinitionTO _backupDefinition;
    private readonly bool _resume;

    #endregion

    #region Constructor

    /// <summary>
    /// Create a new worker for validating the backup definition
    /// </summary>
    /// <param name="backupDefinition">The <see cref="BackupDefinitionTO"/> to be validated</param>
    /// <param name="resume">Indicates, whether this is a resume backup or not</param>
    public ValidateBackupDefinitionWorker(BackupDefinitionTO backupDefinition, bool resume)
      : base(null)
    {
      ArgumentChecker.CheckNotNull(backupDefinition, "backupDefinition");

      _backupDefinition = backupDefinition;
      _resume = resume;

      ProgressCalculator.TypicalDuration = TimeSpan.FromMilliseconds(100);
    }

    #endregion

    #region Properties

    /// <summary>
    /// The <see cref="BackupDefinitionTO"/> to be validated
    /// </summary>
    protected BackupDefinitionTO BackupDefinition
    {
      get { return _backupDefinition; }
    }

    #endregion

    #region Overrides

    protected override bool Work()
    {
      ProgressCalculator.TotalWork = 1;
      String name;

      var recordTask = RecordTask(TASKID_INITIALIZE_VALIDATE_BACKUP_DEFINITION, 1);
      Logger.Info("Validate Backup Definition: {0}", BackupDefinition.FileName);

      var targetDirectories = new HashSet<String>(System.IO.Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

      // Target directories must be non-blank and unique; on Windows comparison ignores case,
      // so paths differing only in case are duplicates there.
      foreach (var targetDirectory in BackupDefinition.TargetDirectories)
      {
        if (string.IsNullOrWhiteSpace(targetDirectory)) throw new BackupException("Empty Target Directory", "Backup Aborted");
        if (targetDirectories.Contains(targetDirectory)) throw new BackupException("Target Directory Duplicate", "Backup Aborted", targetDirectory, targetDirectory);
        targetDirectories.Add(targetDirectory);
      }

      var sourceNames = new HashSet<String>();

      // Drive letters as source names are only considered valid in mirror mode with a single
      // source directory.
      var considerBackupModeForDriveLetter = BackupDefinition.BackupMode == BackupMode.Mirror && BackupDefinition.SourceDirectories.Count == 1;

      foreach (var sourceDirectory in BackupDefinition.SourceDirectories)
      {
        if (String.IsNullOrEmpty(sourceDirectory.EffectivePath)) throw new BackupException("Empty Source Directory", "Backup Aborted");

        if (!PathUtilities.IsValidPathName(sourceDirectory.Name, considerBackupModeForDriveLetter))
          throw new BackupException("Restricted Source Directory", sourceDirectory.Path);

        // Duplicate and nesting checks work on the cleaned name, so two sources whose names clean
        // to the same value collide.
        name = PathUtilities.GetCleanPathName(sourceDirectory.Name);

        if (sourceNames.Contains(name))
          throw new BackupException("Source Directory Duplicate", sourceDirectory.Path, name);

        // Rejects sources nested in one another in either direction, such as "A" and "A\B", so no
        // file is backed up twice.
        foreach (var existingName in sourceNames)
        {
          if (PathUtilities.IsParentOrEqual(existingName, name) ||
            PathUtilities.IsParentOrEqual(name, existingName))
            throw new BackupException("Source Directory Contained", sourceDirectory.Path, name, existingName);
        }

        sourceNames.Add(name);
      }

      recordTask.Finish();

      // A resumed backup must not be a move backup and needs stored scheduling credentials;
      // otherwise it aborts after the other checks have passed.
      if (_resume)
      {
        if ((_backupDefinition.BackupMode == BackupMode.Move) ||
            String.IsNullOrEmpty(_backupDefinition.Scheduling.UserName) ||
            String.IsNullOrEmpty(_backupDefinition.Scheduling.PasswordEncrypted))
          throw new BackupException("Backup Definition Incomplete", "Backup Aborted");
      }

      return true;
    }

    #endregion
  }
}
