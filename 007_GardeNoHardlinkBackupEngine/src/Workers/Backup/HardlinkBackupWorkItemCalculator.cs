/*
 * Decides which backup operation each file variant needs for a hardlink backup. It packages that
 * operation into a BackupWorkItem with the source file to read from and a path under the current
 * backup set's target directory. CreateBackupWorkItem looks up the variant's base entry first, and
 * RecalculateBackupWorkItem reruns the same decision on an existing item using the base entry and
 * variant stored in it. The decision runs in two passes. CalculateBaseBackupAction picks an
 * operation from the original file's type and compare state, then the protected
 * CalculateBackupAction refines it for partition-file handling through the settings' acceptors.
 * MirrorFileBackupWorkItemCalculator overrides that second pass to rewrite the result again.
 */
using System;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
  public class HardlinkBackupWorkItemCalculator : AbstractBackupWorkItemCalculator
  {
    private readonly IBackupTarget backupTarget;

    public HardlinkBackupWorkItemCalculator(IBackupTarget backupTarget,
      FileBackupSettings backupSettings)
      : base(backupSettings)
    {
      // The target is read on every path calculation, so a null target is rejected at construction
      // rather than on first use.
      ArgumentChecker.CheckNotNull(backupTarget, nameof(backupTarget));
      this.backupTarget = backupTarget;
    }

    public override string GetTargetRootDirectoryForName(string fullName)
    {
      // Every name maps to the same root: fullName is ignored and the current backup set's
      // directory is returned.
      return backupTarget.TargetBackupSet.TargetDirectory;
    }

    public override string GetTargetPathForName(string name)
    {
      ArgumentChecker.CheckNotNull(name, nameof(name));
      return PathUtilities.CombinePaths(backupTarget.TargetBackupSet.TargetDirectory, name);
    }

    public override BackupWorkItem CreateBackupWorkItem(IFileVariant fileVariant)
    {
      var baseEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);
      var targetPath = GetTargetPathForName(fileVariant.FullName);
      IFileInfo source;
      // source receives the file the chosen operation reads from; it is null when the variant has
      // no original file info.
      var backupOperation = CalculateBackupAction(baseEntry, fileVariant, out source);
      return new BackupWorkItem(backupOperation, source, targetPath, fileVariant, baseEntry);
    }

    public override void RecalculateBackupWorkItem(BackupWorkItem backupWorkItem)
    {
      ArgumentChecker.CheckNotNull(backupWorkItem, nameof(backupWorkItem));
      IFileInfo source;
      // Reuses the base entry captured when the item was created instead of looking it up again,
      // then replaces both the operation and its source on the item.
      BackupOperation backupOperation = CalculateBackupAction(backupWorkItem.BaseEntry,
        backupWorkItem.FileVariant, out source);
      backupWorkItem.SetBackupOperation(backupOperation, source);
    }

    /// <summary>
    /// Overload for callers that need only the operation; the chosen source is discarded.
    /// </summary>
    public override BackupOperation CalculateBackupAction(IFileVariant fileVariant)
    {
      var baseEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);
      IFileInfo source;
      return CalculateBackupAction(baseEntry, fileVariant, out source);
    }

    /// <summary>
    /// Second pass: starts from the base decision and, for regular, device and partition files,
    /// switches to shred, shredded-sync or rebuild operations depending on PartitionFileAcceptor
    /// and CalcChecksumFileAcceptor.
    /// </summary>
    protected virtual BackupOperation CalculateBackupAction(BaseEntry baseEntry,
      IFileVariant fileVariant, out IFileInfo source)
    {
      var backupOperation = CalculateBaseBackupAction(baseEntry, fileVariant, out source);
      // Without an original file info the base pass has already returned None with a null source,
      // so there is nothing to refine.
      if (fileVariant.OriginalFileInfo == null)
        return backupOperation;
      switch (fileVariant.OriginalFileInfo.FileType)
      {
        case FileType.Regular:
        case FileType.Device:
          // None, for example from an original whose info has an error, is never turned into a
          // shred operation.
          if (backupOperation == BackupOperation.None)
            return BackupOperation.None;
          // Both acceptors are optional; a missing acceptor counts as a rejection.
          var isPartitionFile = BackupSettings.PartitionFileAcceptor != null && BackupSettings.PartitionFileAcceptor(fileVariant.OriginalFileInfo);
          var calcChecksum = BackupSettings.CalcChecksumFileAcceptor != null && BackupSettings.CalcChecksumFileAcceptor(fileVariant.OriginalFileInfo);
          if (isPartitionFile)
          {
            // A hardlink candidate whose earlier copy is already stored as a partition is
            // synchronised in place, unless a checksum is requested. In every other accepted case
            // the original itself is shredded again.
            if (backupOperation == BackupOperation.FileVariantHardlink && !calcChecksum && source.FileType == FileType.Partition)
              return BackupOperation.ShreddedFileSync;
            source = fileVariant.OriginalFileInfo;
            return BackupOperation.ShredFile;
          }
          if (backupOperation != BackupOperation.FileVariantHardlink)
            return backupOperation;
          // A hardlink candidate is checked again with argument 1 instead of the 3 used in the
          // base pass, and that result and its source replace the base decision.
          return CalculateBackupActionFromCompareState(baseEntry, fileVariant, out source, 1);
        case FileType.Partition:
          if (backupOperation == BackupOperation.None)
            return BackupOperation.None;
          // An original already stored as a partition but not accepted as a partition file is
          // rebuilt from the original. While still accepted, it is synchronised using the source
          // from the base pass.
          if (BackupSettings.PartitionFileAcceptor == null || !BackupSettings.PartitionFileAcceptor(fileVariant.OriginalFileInfo))
          {
            source = fileVariant.OriginalFileInfo;
            return BackupOperation.ShreddedFileRebuild;
          }
          return BackupOperation.ShreddedFileSync;
        default:
          return backupOperation;
      }
    }

    /// <summary>
    /// Base pass. source starts as null and is set to the original before any type-based decision,
    /// so the wrapping exception below can report how far the calculation got.
    /// </summary>
    private BackupOperation CalculateBaseBackupAction(BaseEntry baseEntry, IFileVariant fileVariant, out IFileInfo source)
    {
      ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
      ArgumentChecker.CheckNotNull(fileVariant, nameof(fileVariant));
      source = null;
      try
      {
        if (fileVariant.OriginalFileInfo == null)
        {
          source = null;
          return BackupOperation.None;
        }
        source = fileVariant.OriginalFileInfo;
        // Files whose info carries an error are skipped, but source still points at the original.
        if (fileVariant.OriginalFileInfo.HasError)
          return BackupOperation.None;
        bool inner;
        switch (fileVariant.OriginalFileInfo.FileType)
        {
          case FileType.Directory:
            return BackupOperation.DirectoryCreate;
          case FileType.Junction:
          case FileType.Symlink:
            return CalculateLinkOperation(fileVariant, out source, out inner);
          case FileType.Regular:
          case FileType.Partition:
            return CalculateBackupActionFromCompareState(baseEntry, fileVariant, out source, 3);
          case FileType.Device:
            // A device that the compare state marks for FileVariantHardlink is kept as that
            // hardlink; otherwise it is handled as a link, like Other.
            BackupOperation backupOperationFromCompareState =
              CalculateBackupActionFromCompareState(baseEntry, fileVariant, out source, 3);
            return backupOperationFromCompareState == BackupOperation.FileVariantHardlink
              ? backupOperationFromCompareState
              : CalculateLinkOperation(fileVariant, out source, out inner);
          case FileType.Other:
            return CalculateLinkOperation(fileVariant, out source, out inner);
          default:
            return BackupOperation.None;
        }
      }
      catch (Exception ex)
      {
        // Failures inside the try are rethrown with the base entry, variant and current source in
        // the message; the argument checks above sit outside the try and throw unwrapped.
        throw new Exception(string.Format("could not calculate backup action for base entry {0}, file variant {1}, source file info {2}", baseEntry, fileVariant, source), ex);
      }
    }
  }
}
