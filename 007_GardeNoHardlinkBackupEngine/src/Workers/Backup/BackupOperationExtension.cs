/*
 * Groups BackupOperation values into static arrays and adds extension methods that classify
 * operations, map them to a coarser BackupOperationClass and compute their work units. Most arrays
 * are built from earlier ones with Add or AddAll, so each group widens the one before it. The
 * string arrays mix enum names made by ToStrings with the ShredFile.* step names, giving the raw
 * operation keys for the creating and copying groups.
 */
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public static class BackupOperationExtension
    {
        public const int BACKUP_OPERATION_COUNT = 19;

        /// <summary>
        /// Static initializers run in the order they are written; the arrays below read this one
        /// and each other, so moving one below a field that uses it would leave it null when that
        /// field is built.
        /// </summary>
        public static readonly BackupOperation[] ALL_DIRECTORY_LINK_OPERATIONS =
        {
            BackupOperation.DirectoryInnerJunction,
            BackupOperation.DirectoryOuterJunction,
            BackupOperation.DirectoryInnerSoftlink,
            BackupOperation.DirectoryOuterSoftlink
        };

        /// <summary>
        /// Directory operations that create a target: the four link kinds plus DirectoryCreate.
        /// </summary>
        public static readonly BackupOperation[] ALL_DIRECTORY_CREATING_OPERATIONS =
            ALL_DIRECTORY_LINK_OPERATIONS.Add(BackupOperation.DirectoryCreate);

        /// <summary>
        /// Adds DirectoryDelete, so this group covers all six directory operations.
        /// </summary>
        public static readonly BackupOperation[] ALL_DIRECTORY_OPERATIONS =
            ALL_DIRECTORY_CREATING_OPERATIONS.Add(BackupOperation.DirectoryDelete);

        public static readonly BackupOperation[] SIMPLE_FILE_COPY_OPERATIONS =
        {
            BackupOperation.FileCopy,
            BackupOperation.FileInnerCopy
        };
        /// <summary>
        /// Names of the separate shred steps; they are plain strings because they have no
        /// BackupOperation value.
        /// </summary>
        public const string SHRED_FILE_CREATE_SHRED = "ShredFile.CreateShred";
        public const string SHRED_FILE_DUPLICATE_SHRED = "ShredFile.DuplicateShred";
        public const string SHRED_FILE_LINK_SHRED = "ShredFile.LinkShred";
        public const string SHRED_FILE_MOVE_SHRED = "ShredFile.MoveShred";
        public const string SHRED_FILE_DELETE_SHRED = "ShredFile.DeleteShred";
        public static readonly string[] ALL_SHREDS_OPERATIONS = {SHRED_FILE_CREATE_SHRED, SHRED_FILE_DUPLICATE_SHRED, SHRED_FILE_LINK_SHRED, SHRED_FILE_MOVE_SHRED, SHRED_FILE_DELETE_SHRED };
        /// <summary>
        /// Shred-based file operations; together with the simple copies they make up
        /// ALL_FILE_COPY_OPERATIONS.
        /// </summary>
        public static readonly BackupOperation[] ALL_FILE_SHRED_OPERATIONS =
        {
            BackupOperation.ShredFile,
            BackupOperation.ShreddedFileSync,
            BackupOperation.ShreddedFileRebuild
        };

        public static readonly BackupOperation[] ALL_FILE_COPY_OPERATIONS =
            SIMPLE_FILE_COPY_OPERATIONS.AddAll(ALL_FILE_SHRED_OPERATIONS);

        /// <summary>
        /// Raw names of operations that copy file data: the two simple copy names plus the
        /// create-shred step.
        /// </summary>
        public static readonly string[] ALL_RAW_FILE_COPY_OPERATIONS = SIMPLE_FILE_COPY_OPERATIONS.ToStrings().Add(SHRED_FILE_CREATE_SHRED);

        public static readonly BackupOperation[] ALL_FILE_LINK_OPERATIONS =
        {
            BackupOperation.FileVariantHardlink,
            BackupOperation.FileInnerHardlink,
            BackupOperation.FileInnerSoftlink,
            BackupOperation.FileOuterHardlink,
            BackupOperation.FileOuterSoftlink
        };

        /// <summary>
        /// Also includes FileMove and None, so a move or an operation that does nothing counts as
        /// creating a file.
        /// </summary>
        public static readonly BackupOperation[] ALL_FILE_CREATING_OPERATIONS =
            ALL_FILE_COPY_OPERATIONS
                .AddAll(ALL_FILE_LINK_OPERATIONS)
                .AddAll(BackupOperation.FileMove, BackupOperation.None);

        /// <summary>
        /// Names of the link and simple copy operations plus all five shred step names; shred
        /// operations appear only through their steps, not under their own enum names.
        /// </summary>
        public static readonly string[] ALL_RAW_CREATING_FILE_OPERATIONS = ALL_FILE_LINK_OPERATIONS.AddAll(SIMPLE_FILE_COPY_OPERATIONS).ToStrings().AddAll(ALL_SHREDS_OPERATIONS);

        /// <summary>
        /// Adds FileDelete to the creating group, giving the full set of file operations.
        /// </summary>
        public static readonly BackupOperation[] ALL_FILE_OPERATIONS =
            ALL_FILE_CREATING_OPERATIONS.Add(BackupOperation.FileDelete);

        /// <summary>
        /// Every creating operation, file or directory; the deletes are not included.
        /// </summary>
        public static readonly BackupOperation[] ALL_CREATING_OPERATIONS =
            ALL_FILE_CREATING_OPERATIONS.AddAll(ALL_DIRECTORY_CREATING_OPERATIONS);

        public static string[] ToStrings(this BackupOperation[] operations)
        {
            string[] result = new string[operations.Length];
            for (int operationIndex = 0; operationIndex < operations.Length; operationIndex++)
                result[operationIndex] = operations[operationIndex].GetType().GetEnumName(operations[operationIndex]);
            return result;
        }
        
        /// <summary>
        /// Tells whether an operation produces a target entry under the given filters. FileDelete
        /// is always false. DirectoryOuterJunction and DirectoryOuterSoftlink need both the directory
        /// flag and the outer-link flag. Any operation not listed is true.
        /// </summary>
        public static bool TargetFileCreating(this BackupOperation operation, bool includeDirectories, bool includeOuterLinks, bool includeNone)
        {
            switch (operation)
            {
                case BackupOperation.None:
                    return includeNone;
                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryDelete:
                    return includeDirectories;
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryOuterSoftlink:
                    return includeDirectories && includeOuterLinks;
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileOuterSoftlink:
                    // Outer file links ignore includeDirectories and depend only on
                    // includeOuterLinks.
                    return includeOuterLinks;
                case BackupOperation.FileDelete:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Work units: 0 for None, deletes and moves; 1 for every directory and link operation; for
        /// copy and shred operations, the length divided by 1024 with integer division. For
        /// example, a 5000-byte file gives 4, a 1000-byte file gives 0 and a negative length gives
        /// 0. Any value not listed falls into the default case and gives 0.
        /// </summary>
        public static long GetTotalWork(this BackupOperation operation, IFileInfo fileInfo)
        {
            ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));
            switch (operation)
            {
                default:
                case BackupOperation.None:
                case BackupOperation.DirectoryDelete:
                case BackupOperation.FileMove:
                case BackupOperation.FileDelete:
                    return 0;
                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    return 1;
                case BackupOperation.FileCopy:
                case BackupOperation.FileInnerCopy:
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                case BackupOperation.ShreddedFileRebuild:
                    if (fileInfo.Length < 0)
                        return 0;
                    // Kilobyte units keep large files within the long range used as progress work.
                    return fileInfo.Length / 1024;
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileOuterSoftlink:
                    return 1;
            }
        }

        public static bool IsDirectoryOperation(this BackupOperation operation)
        {
            ArgumentChecker.CheckNotNull(operation, nameof(operation));
            switch (operation)
            {
                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                case BackupOperation.DirectoryDelete:
                    return true;
            }
            return false;
        }

        public static bool IsFileOperation(this BackupOperation operation)
        {
            ArgumentChecker.CheckNotNull(operation, nameof(operation));
            switch (operation)
            {
                case BackupOperation.FileCopy:
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileInnerCopy:
                case BackupOperation.FileOuterSoftlink:
                case BackupOperation.FileMove:
                case BackupOperation.FileDelete:
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                case BackupOperation.ShreddedFileRebuild:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the enum's numeric value, so it can only be used as an index if that value fits
        /// the array being indexed.
        /// </summary>
        public static int GetIndex(this BackupOperation operation)
        {
            return (int) operation;
        }

        /// <summary>
        /// Maps each operation to its coarse class; for example, ShreddedFileSync becomes
        /// FileShreddedCopy and FileOuterSoftlink becomes FileLink. Values not listed map to
        /// Nothing, like None.
        /// </summary>
        public static BackupOperationClass GetBackupOperationClass(this BackupOperation operation)
        {
            ArgumentChecker.CheckNotNull(operation, nameof(operation));
            switch (operation)
            {
                case BackupOperation.None:
                    return BackupOperationClass.Nothing;
                case BackupOperation.DirectoryCreate:
                    return BackupOperationClass.DirectoryCreate;
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    return BackupOperationClass.DirectoryLink;
                case BackupOperation.DirectoryDelete:
                    return BackupOperationClass.DirectoryDelete;
                case BackupOperation.FileCopy:
                case BackupOperation.FileInnerCopy:
                    return BackupOperationClass.FileCopy;
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileOuterSoftlink:
                    return BackupOperationClass.FileLink;
                case BackupOperation.FileMove:
                    return BackupOperationClass.FileMove;
                case BackupOperation.FileDelete:
                    return BackupOperationClass.FileDelete;
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                case BackupOperation.ShreddedFileRebuild:
                    return BackupOperationClass.FileShreddedCopy;
                default:
                    return BackupOperationClass.Nothing;
            }
        }

    }
}
