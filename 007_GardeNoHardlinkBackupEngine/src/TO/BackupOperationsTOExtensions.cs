using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.Worker.Statistics;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    public static class BackupOperationsTOExtensions
    {
        public static ulong GetProcessedFileCount(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetCount<BackupOperation>(BackupOperationExtension.ALL_FILE_OPERATIONS)
                + statistics.GetCount<DeleteOperation>(DeleteOperation.DeleteFile);
        }

        public static ulong GetProcessedDirectoryCount(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetCount<BackupOperation>(BackupOperationExtension.ALL_DIRECTORY_OPERATIONS)
                + statistics.GetCount<DeleteOperation>(DeleteOperation.DeleteDirectory);
        }

        public static ulong GetProcessedFileSize(this OperationStatisticsTO statistics)
        {
            return
                statistics.GetSize<BackupOperation>(BackupOperationExtension.ALL_FILE_OPERATIONS)
                + statistics.GetSize<DeleteOperation>(DeleteOperation.DeleteFile);
        }

        public static ulong GetCopiedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS);
        }

        public static ulong GetCopiedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS);
        }

        public static ulong GetShreddedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS);
        }

        public static ulong GetShreddedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS);
        }

        public static ulong GetLinkedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperationExtension.ALL_FILE_LINK_OPERATIONS);
        }

        public static ulong GetLinkedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperationExtension.ALL_FILE_LINK_OPERATIONS);
        }

        public static ulong GetMovedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperation.FileMove);
        }

        public static ulong GetMovedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperation.FileMove);
        }

        public static ulong GetDeletedFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount(BackupOperation.FileDelete.ToString(), DeleteOperation.DeleteFile.ToString());
        }

        public static ulong GetDeletedFileSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize(BackupOperation.FileDelete.ToString(), DeleteOperation.DeleteFile.ToString());
        }

        public static ulong GetBackupSetFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS);
        }

        public static ulong GetBackupSetSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS);
        }

        public static ulong GetBackupSetGrowthFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount<BackupOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS)
                + statistics.GetCount(nameof(BackupOperation.FileMove));
        }

        public static ulong GetBackupSetGrowthSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize<BackupOperation>(BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS)
                + statistics.GetSize(nameof(BackupOperation.FileMove));
        }

        public static ulong GetBackupSetShrinkFileCount(this OperationStatisticsTO statistics)
        {
            return statistics.GetCount(BackupOperation.FileDelete.ToString())
                + statistics.GetCount(nameof(BackupOperation.FileMove));
        }

        public static ulong GetBackupSetShrinkSize(this OperationStatisticsTO statistics)
        {
            return statistics.GetSize(BackupOperation.FileDelete.ToString())
                + statistics.GetSize(nameof(BackupOperation.FileMove));
        }
    }
}
