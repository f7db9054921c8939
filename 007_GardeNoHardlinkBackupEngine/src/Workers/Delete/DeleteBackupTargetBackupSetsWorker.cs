/*
 * Deletes every backup set that a target has marked for deletion, one child worker per set, run in
 * sequence by the base class. The children are created only when Work starts, from
 * MarkedBackupSetsForDeletion minus ExcludedBackupSets, so exclusions must be added before the
 * worker runs. Each child that finishes successfully adds its set to SuccessfulDeleterBackupSets,
 * which Initialize empties at the start of every run.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;
using GardeNo.Worker;
using static GardeNo.Worker.ParentSettings;

namespace GardeNo.HardlinkBackup.Engine.Workers.Delete
{
  public class DeleteBackupTargetBackupSetsWorker : 
    AbstractFileSystemSequentiellWorker<AbstractFileSystemWorker>
  {
    public const string ROLE_DELETE_BACKUPSET = "DeleteBackupSetRole";
    public const string ROLE_EXTRA_BACKUPSET = "ExtraRole";

    private readonly BackupTargetTO backupTarget;
    private readonly ISet<BackupSetTO> excludedBackupSets = new HashSet<BackupSetTO>();
    private readonly ISet<BackupSetTO> successfulDeletedBackupSets = new HashSet<BackupSetTO>();

    public DeleteBackupTargetBackupSetsWorker(
      BackupTargetTO backupTarget,
      string name = null,
      FileSystem fileSystem = null
    ) : base(name, fileSystem)
    {
      ArgumentChecker.CheckNotNull(backupTarget, "backupTarget");
      
      this.backupTarget = backupTarget;
    }

    public BackupTargetTO BackupTarget
    {
      get { return backupTarget; }
    }

    public ISet<BackupSetTO> SuccessfulDeleterBackupSets
    {
      get { return successfulDeletedBackupSets; }
    }

    /// <summary>
    /// Gets the backup sets that are excluded from deletion.
    /// </summary>
    /// <value>
    /// The backup sets excluded from deletion.
    /// </value>
    public ISet<BackupSetTO> ExcludedBackupSets
    {
      get { return excludedBackupSets; }
    }

    #region AbstractWorker implementation

    protected override void Initialize()
    {
      // The set is cleared before base initialization, so a new run reports only its own
      // deletions.
      successfulDeletedBackupSets.Clear();
      base.Initialize();
    }

    protected override bool Work()
    {
      InitSubWorker(); // load first files as backupsets to delete - not in Initialize formula
      return base.Work();
    }

    protected override void OnSubWorkerTerminated(AbstractFileSystemWorker subWorker)
    {
      // Only DeleteBackupSetWorker children count here; any other worker added through Add is
      // ignored.
      if (subWorker.WorkerState == WorkerState.FinishedSuccessful && subWorker is DeleteBackupSetWorker)
      {
        successfulDeletedBackupSets.Add(((DeleteBackupSetWorker) subWorker).BackupSet);
      }
    }

    protected override bool CalculateFailedOnChildWorkerState(WorkerState lastChildWorkerState,
      IWorker lastChildWorker, out IWorker failedChildWorker)
    {
      failedChildWorker = null;
      // Returning false means this check never marks the parent failed because of a child's state.
      return false; // allways depends on handleerror...
    }

    #endregion

    private void InitSubWorker()
    {
      foreach (BackupSetTO backupSet in backupTarget.MarkedBackupSetsForDeletion)
      {
        if (excludedBackupSets == null || !excludedBackupSets.Contains(backupSet))
        {
          DeleteBackupSetWorker dbw = new DeleteBackupSetWorker(backupSet, FileSystem);
          // Every child shares this worker's FileSystem and receives ON_FINISH for both execution
          // modes.
          Add(dbw, WorkerExecutionMode.ON_FINISH, WorkerExecutionMode.ON_FINISH);
        }
      }
    }

    /// <summary>
    /// Hides the base Add to give the two execution modes defaults and to pass null as its fourth
    /// argument.
    /// </summary>
    public new AbstractFileSystemWorker Add(AbstractFileSystemWorker worker,
      WorkerExecutionMode executeOnFinish = WorkerExecutionMode.ON_FINISH,
      WorkerExecutionMode executeOnFail = WorkerExecutionMode.UNDEFINED)
    {
      return base.Add(worker, executeOnFinish, executeOnFail, null);
    }
  }
}
