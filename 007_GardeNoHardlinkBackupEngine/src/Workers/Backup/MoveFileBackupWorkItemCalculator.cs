using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    /// <summary>
    /// Calculates work for a move operation from a source directory into a target directory. It is 
    /// extended by the file variant move operation
    /// </summary>
    public class MoveFileBackupWorkItemCalculator : HardlinkBackupWorkItemCalculator
    {
        public MoveFileBackupWorkItemCalculator(IBackupTarget backupTarget, FileBackupSettings backupSettings) :
            base(backupTarget, backupSettings) { }

        /// <inheritdoc/>
        /// <remarks>
        /// Extends the base method by the fact that file variant hardlinks are of type file movements.
        /// </remarks>
        protected override BackupOperation CalculateBackupAction(BaseEntry baseEntry, IFileVariant fileVariant, out IFileInfo source)
        {
            // In a move backup a file that would become a variant hard link is moved instead, so
            // the source is emptied.
            BackupOperation operation = base.CalculateBackupAction(baseEntry, fileVariant, out source);
            if (operation == BackupOperation.FileVariantHardlink)
                operation = BackupOperation.FileMove;
            return operation;
        }
    }
}
