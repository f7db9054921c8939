using System;
using System.Collections.Concurrent;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileInfo;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.Workers.Restore
{
  /// <summary>
  /// Class for calculating the <see cref="BackupWorkItem"/> for a <see cref="IFileVariant"/>
  /// </summary>
  /// <remarks>
  /// This class should not contain any logic which may be triggerd at runtime (random)
  /// Such runtime logic should be placed within the corresponding BackupWorker<br/>
  /// If the logic is random or dynamic, this corresponding worker should re-check whether the action is still the same or not
  /// </remarks>
  public class RestoreWorkItemCalculator : AbstractBackupWorkItemCalculator
  {
    #region Private Fields

    /// <summary>
    /// By default deleted and changed files are restored; unchanged files are kept and new files
    /// are left in place.
    /// </summary>
    private RestoreMode _restoreMode = RestoreMode.DeletedFiles | RestoreMode.ChangedFiles;

    #endregion

    #region Constructor

    /// <summary>
    /// Creates a new Calculator for defining the actions for particular files within differenz <see cref="LinkTraversalBehaviour"/>s  
    /// </summary>
    /// <param name="backupSettings">the file system entries for a given item and external setting</param>
    public RestoreWorkItemCalculator(FileBackupSettings backupSettings)
      : base(backupSettings)
    {
    }

    #endregion

    #region Properties

    /// <summary>
    /// The restore mode indicating which file types should be restored
    /// </summary>
    public RestoreMode RestoreMode
    {
      get { return _restoreMode; }
      set { _restoreMode = value; }
    }

    /// <summary>
    /// Indicates whether the provided restore mode is active or not
    /// </summary>
    /// <param name="mode">the mode to check</param>
    public bool IsRestoreMode(RestoreMode mode)
    {
      // True only when every flag in the mode is set, so a combined mode needs all its parts.
      return (RestoreMode & mode) == mode;
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Variant index 1 is the backed-up state to restore from; index 0 is the restore target.
    /// </summary>
    protected override int SourceVariantIndex => 1;

    /// <summary>
    /// Gets the <see cref="BaseEntry.RootPaths"/> at the index <c>0</c> for the given name
    /// </summary>
    public override String GetTargetRootDirectoryForName(String fullName)
    {
      ArgumentChecker.CheckNotNull(fullName, nameof(fullName));

      var be = FileVariantStore.GetBaseEntry(fullName);
      return be.RootPaths[0];
    }

    /// <summary>
    /// Gets the target path for the <see cref="IFileVariant"/> at the index <c>0</c> within the <see cref="BaseEntry.RootPaths"/>
    /// </summary>
    public override String GetTargetPathForName(String name)
    {
      ArgumentChecker.CheckNotNull(name, nameof(name));

      var be = FileVariantStore.GetBaseEntry(name);
      return be.GetPathForName(0, name);
    }

    /// <summary>
    /// Creates the <see cref="BackupWorkItem"/> for the <see cref="IFileVariant"/>
    /// </summary>
    public override BackupWorkItem CreateBackupWorkItem(IFileVariant fileVariant)
    {
      var baseEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);
      var targetPath = GetTargetPathForName(fileVariant.FullName);

      IFileInfo source;
      return new BackupWorkItem(CalculateBackupAction(baseEntry, fileVariant, out source), source, targetPath, fileVariant, baseEntry);
    }

    /// <summary>
    /// Recalculates the <see cref="BackupWorkItem"/> for the <see cref="BackupWorkItem.FileVariant"/>
    /// </summary>
    public override void RecalculateBackupWorkItem(BackupWorkItem backupWorkItem)
    {
      ArgumentChecker.CheckNotNull(backupWorkItem, nameof(backupWorkItem));

      IFileInfo source;
      var backupAction = CalculateBackupAction(backupWorkItem.BaseEntry, backupWorkItem.FileVariant, out source);
      backupWorkItem.SetBackupOperation(backupAction, source);
    }

    /// <summary>
    /// Calculate the required backup action for given file variant, based on its <c>file name</c> and <see cref="FileType"/>
    /// </summary>
    public override BackupOperation CalculateBackupAction(IFileVariant fileVariant)
    {
      var baseEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);

      IFileInfo source;
      return CalculateBackupAction(baseEntry, fileVariant, out source);
    }

    protected virtual BackupOperation CalculateBackupAction(BaseEntry baseEntry, IFileVariant fileVariant, out IFileInfo source)
    {
      ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
      ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));

      // No variant at index 1 means the file exists only at the target and is a new file there.
      source = fileVariant[1];

      if (Equals(source, null))
      {
        if (IsRestoreMode(RestoreMode.RemoveNewFiles))
          return fileVariant.IsDirectory ? BackupOperation.DirectoryDelete : BackupOperation.FileDelete;

        return BackupOperation.None;
      }

      switch (source.FileType)
      {
        case FileType.Directory: return BackupOperation.DirectoryCreate;
        case FileType.Symlink:
        case FileType.Junction:

          return CalculateLinkOperation(fileVariant, out source, out bool effectiveFileTime);

        case FileType.FileShredded: return BackupOperation.ShreddedFileRebuild;

        case FileType.File:

          return CalculateBackupActionFromCompareState(baseEntry, fileVariant, out source);

        case FileType.HardLink:

          // A hard link whose content is unchanged or can be linked to another variant keeps that
          // result; anything else is handled as a link.
          var operationFile = CalculateBackupActionFromCompareState(baseEntry, fileVariant, out source);
          if ((BackupOperation.None == operationFile) ||
            (BackupOperation.FileVariantHardlink == operationFile)) return operationFile;

          return CalculateLinkOperation(fileVariant, out source, out effectiveFileTime);

        case FileType.ReparsePoint:

          return CalculateLinkOperation(fileVariant, out source, out effectiveFileTime);

        default: return BackupOperation.None;
      }
    }

    /// <summary>
    /// Maps the compare state to an operation through the restore mode flags; a mode flag that is
    /// not set always yields None.
    /// </summary>
    protected override BackupOperation CalculateBackupActionFromCompareState(BaseEntry baseEntry, IFileVariant fileVariant, out IFileInfo source, int minCompatibility = 3)
    {
      ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
      ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));

      source = fileVariant[1];      
      
      var compareState = GetCompareState(fileVariant, minCompatibility);
      switch (compareState)
      {
        case FileCompareState.NotExisting:

          break;

        case FileCompareState.Unchanged:
        case FileCompareState.Reverted:

          return IsRestoreMode(RestoreMode.UnchangedFiles) ? BackupOperation.FileCopy : BackupOperation.None;

        case FileCompareState.New:

          // New files are deleted only when RemoveNewFiles is set, matching the handling of
          // missing backed-up variants.
          return IsRestoreMode(RestoreMode.RemoveNewFiles) ? BackupOperation.FileDelete : BackupOperation.None;

        case FileCompareState.Changed:

          return IsRestoreMode(RestoreMode.ChangedFiles) ? BackupOperation.FileCopy : BackupOperation.None;

        case FileCompareState.Deleted:

          return IsRestoreMode(RestoreMode.DeletedFiles) ? BackupOperation.FileCopy : BackupOperation.None;
      }

      return BackupOperation.None;
    }

    #endregion
  }
}
