/*
 * Derives summary figures for a run from an OperationStatisticsTO, whose counters are kept per
 * operation of the backup worker's enum, aliased here as BackupFileOperation, and of the delete
 * worker's DeleteOperation enum. Each method adds up the count or byte size of one or more
 * operations, taken either from the groups defined in BackupOperationExtension or from single
 * members. Every figure therefore follows those group definitions, and changing a group changes
 * every figure built from it.
 */
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.Worker.Statistics;
// the per-file operations of the workers, not TO.BackupOperation (None/Backup/Restore)
using BackupFileOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    public static class BackupOperationsTOExtensions
    {
        /// <summary>
        /// Processed files combine every backup file operation with the files removed by the delete
        /// worker; e.g. 10 backup file operations and 4 deletions give 14.
        /// </summary>
        public static ulong GetProcessedFileCount(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetCount<BackupFileOperation>(BackupOperationExtension.ALL_FILE_OPERATIONS)
                + statistics.GetCount<DeleteOperation>(DeleteOperation.DeleteFile);
        }

        /// <summary>
        /// The same split as for files, using the directory group and the deleted directories.
        /// </summary>
        public static ulong GetProcessedDirectoryCount(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetCount<BackupFileOperation>(BackupOperationExtension.ALL_DIRECTORY_OPERATIONS)
                + statistics.GetCount<DeleteOperation>(DeleteOperation.DeleteDirectory);
        }

        public static ulong GetProcessedFileSize(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetSize<BackupFileOperation>(BackupOperationExtension.ALL_FILE_OPERATIONS)
                + statistics.GetSize<DeleteOperation>(DeleteOperation.DeleteFile);
        }

        public static ulong GetCopiedFileCount(this OperationStatisticsTO statistics)
        {
            // Only the simple copy group counts here; linked, moved and shredded files have their
            // own getters below.
            return statistics.GetCount<BackupFileOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS);
        }

        public static ulong GetCopiedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS);
        }

        public static ulong GetShreddedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupFileOperation>(BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS);
        }

        public static ulong GetShreddedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS);
        }

        public static ulong GetLinkedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupFileOperation>(BackupOperationExtension.ALL_FILE_LINK_OPERATIONS);
        }

        public static ulong GetLinkedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupOperationExtension.ALL_FILE_LINK_OPERATIONS);
        }

        public static ulong GetMovedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupFileOperation>(BackupFileOperation.FileMove);
        }

        public static ulong GetMovedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupFileOperation.FileMove);
        }

        public static ulong GetDeletedFileCount(this OperationStatisticsTO statistics)
        {
            // Counters are matched by operation name, so the backup worker's FileDelete and the
            // delete worker's DeleteFile are added together.
            return statistics.GetCount(BackupFileOperation.FileDelete.ToString(), DeleteOperation.DeleteFile.ToString());
        }

        public static ulong GetDeletedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize(BackupFileOperation.FileDelete.ToString(), DeleteOperation.DeleteFile.ToString());
        }

        public static ulong GetBackupSetFileCount(this OperationStatisticsTO statistics)
        {
            // Counts the whole file-creating group, not only newly copied files.
            return statistics.GetCount<BackupFileOperation>(BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS);
        }

        public static ulong GetBackupSetSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS);
        }

        public static ulong GetBackupSetGrowthFileCount(this OperationStatisticsTO statistics)
        {
            // Growth is simple copies plus moves; e.g. 3 copies and 2 moves give 5.
            return statistics.GetCount<BackupFileOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS)
                + statistics.GetCount(nameof(BackupFileOperation.FileMove));
        }

        public static ulong GetBackupSetGrowthSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupFileOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS)
                + statistics.GetSize(nameof(BackupFileOperation.FileMove));
        }

        public static ulong GetBackupSetShrinkFileCount(this OperationStatisticsTO statistics)
        {
            // Shrink is deletions plus moves, so moves count on both sides: with 1 deletion and 2
            // moves the shrink is 3, while the growth also includes those 2 moves.
            return statistics.GetCount(BackupFileOperation.FileDelete.ToString())
                + statistics.GetCount(nameof(BackupFileOperation.FileMove));
        }

        public static ulong GetBackupSetShrinkSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize(BackupFileOperation.FileDelete.ToString())
                + statistics.GetSize(nameof(BackupFileOperation.FileMove));
        }
    }
}
