/*
 * Extension methods on BackupOperationClass. GetBigger picks the more significant of two classes
 * using a small set of precedence rules. The other methods sort a class into directory or file
 * operations and build a scan sub-operation name from that.
 */
using GardeNo.Utilities;
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public static class BackupOperationClassExtension
    {
        /// <summary>
        /// Nothing yields to anything. DirectoryLink yields only to DirectoryCreate,
        /// FileShreddedCopy only to FileCopy, and FileLink to FileCopy or FileShreddedCopy. Every
        /// other pair keeps the receiver, so the order of the arguments matters. For example,
        /// DirectoryCreate.GetBigger(FileCopy) gives DirectoryCreate, while
        /// FileCopy.GetBigger(DirectoryCreate) gives FileCopy.
        /// </summary>
        public static BackupOperationClass GetBigger(this BackupOperationClass backupOperationClass, BackupOperationClass otherBackupOperationClass)
        {
            switch (backupOperationClass)
            {
                case BackupOperationClass.Nothing:
                    return otherBackupOperationClass;
                case BackupOperationClass.DirectoryCreate:
                    return backupOperationClass;
                case BackupOperationClass.DirectoryLink:
                    if (otherBackupOperationClass == BackupOperationClass.DirectoryCreate)
                        return otherBackupOperationClass;
                    return backupOperationClass;
                case BackupOperationClass.DirectoryDelete:
                    return backupOperationClass;
                case BackupOperationClass.FileCopy:
                    return backupOperationClass;
                case BackupOperationClass.FileShreddedCopy:
                    if (otherBackupOperationClass == BackupOperationClass.FileCopy)
                        return otherBackupOperationClass;
                    return backupOperationClass;
                case BackupOperationClass.FileLink:
                    if (otherBackupOperationClass == BackupOperationClass.FileCopy || otherBackupOperationClass == BackupOperationClass.FileShreddedCopy)
                        return otherBackupOperationClass;
                    return backupOperationClass;
                case BackupOperationClass.FileMove:
                    return backupOperationClass;
                case BackupOperationClass.FileDelete:
                    return backupOperationClass;
                default:
                    throw new ArgumentOutOfRangeException(nameof(otherBackupOperationClass));
            }
        }

        public static bool IsDirectoryOperation(this BackupOperationClass operation)
        {
            ArgumentChecker.CheckNotNull(operation, nameof(operation));
            // The three directory classes give true; Nothing and the file classes give false.
            switch (operation)
            {
                case BackupOperationClass.DirectoryCreate:
                case BackupOperationClass.DirectoryLink:
                case BackupOperationClass.DirectoryDelete:
                    return true;
            }
            return false;
        }

        public static bool IsFileOperation(this BackupOperationClass operation)
        {
            ArgumentChecker.CheckNotNull(operation, nameof(operation));
            // The five file classes give true; Nothing and the directory classes give false.
            switch (operation)
            {
                case BackupOperationClass.FileCopy:
                case BackupOperationClass.FileShreddedCopy:
                case BackupOperationClass.FileLink:
                case BackupOperationClass.FileMove:
                case BackupOperationClass.FileDelete:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefixes the enum name with its group; for example, FileLink gives "Files.FileLink",
        /// DirectoryCreate gives "Directories.DirectoryCreate" and Nothing gives null.
        /// </summary>
        public static string GetAsScanSubOperation(this BackupOperationClass backupOperationClass)
        {
            if (backupOperationClass.IsDirectoryOperation())
                return "Directories." + backupOperationClass;
            if (backupOperationClass.IsFileOperation())
                return "Files." + backupOperationClass;
            return null;
        }
    }
}
