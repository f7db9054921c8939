/*
 * Reuses the hardlink calculator's decision for each variant and rewrites it for a mirror target.
 * Files that would be hardlinked from an earlier backup, directories and links already present in
 * the variant window, and shredded files that still match all become None. Items with nothing to
 * back up become file or directory deletes when their compare state is Deleted.
 */
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
  public class MirrorFileBackupWorkItemCalculator : HardlinkBackupWorkItemCalculator
  {
    public MirrorFileBackupWorkItemCalculator(IBackupTarget backupTarget,
      FileBackupSettings backupSettings)
      : base(backupTarget, backupSettings)
    {}

    public override IInnerFilesFilter CreateInnerFilesFilter(BaseEntry baseEntry)
    {
      ArgumentChecker.CheckNotNull(baseEntry, nameof(baseEntry));
      return new InnerFilesFilter(this, baseEntry, true);
    }

    protected override BackupOperation CalculateBackupAction(BaseEntry baseEntry,
      IFileVariant fileVariant, out IFileInfo source)
    {
      var backupOperation = base.CalculateBackupAction(baseEntry, fileVariant, out source);
      // Copied to a local because an out parameter cannot be captured by the lambda below.
      var sourceInfo = source;
      switch (backupOperation)
      {
        case BackupOperation.None:
          // Nothing to copy, but a Deleted compare state turns the item into a directory or file
          // delete, chosen from the variant.
          if (GetCompareState(fileVariant, 3) == FileCompareState.Deleted)
            return fileVariant.IsDirectory ? BackupOperation.DirectoryDelete : BackupOperation.FileDelete;
          return BackupOperation.None;
        case BackupOperation.DirectoryCreate:
        case BackupOperation.DirectoryInnerJunction:
        case BackupOperation.DirectoryOuterJunction:
        case BackupOperation.DirectoryInnerSoftlink:
        case BackupOperation.DirectoryOuterSoftlink:
          // A directory or link already present in any variant of the calculator's window with the
          // same file type as the source needs no action.
          if (fileVariant.GetFileInfos(VariantStartIndex, VariantIndexLength).Any(fileInfo => fileInfo != null && fileInfo.FileType == sourceInfo.FileType))
            return BackupOperation.None;
          return backupOperation;
        case BackupOperation.FileVariantHardlink:
          // A file that would be hardlinked from an earlier variant is left as it is.
          return BackupOperation.None;
        case BackupOperation.ShreddedFileRebuild:
        case BackupOperation.ShreddedFileSync:
          break;
        default:
          return backupOperation;
      }
      IFileInfo compareSource;
      // Shredded files are compared again with argument 3; a FileVariantHardlink result means they
      // match and are left alone, otherwise the rebuild or sync stands.
      if (CalculateBackupActionFromCompareState(baseEntry, fileVariant, out compareSource, 3) == BackupOperation.FileVariantHardlink)
        return BackupOperation.None;
      return backupOperation;
    }
  }
}
