/*
 * Contract for deciding what happens to each file variant. It maps names to target paths, compares
 * a variant, chooses its BackupOperation, and builds or recalculates its BackupWorkItem.
 */
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem;

public interface IBackupWorkItemCalculator {
    int VariantStartIndex { get; set; }
    int VariantIndexLength { get; set; }

    string GetTargetRootDirectoryForName(string fullName);

    string GetTargetPathForName(string fullName);

    /// <summary>
    /// The default of 3 is compiled into each call that omits minCompatibility, so changing it
    /// requires rebuilding those callers.
    /// </summary>
    FileCompareState GetCompareState(IFileVariant fileVariant, int minCompatibility = 3);

    BackupOperation CalculateBackupAction(IFileVariant fileVariant);

    BackupWorkItem CreateBackupWorkItem(IFileVariant fileVariant);

    void RecalculateBackupWorkItem(BackupWorkItem backupWorkItem);

    IInnerFilesFilter CreateInnerFilesFilter(BaseEntry baseEntry);
}
