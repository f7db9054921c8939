/*
 * Identifiers for backup work. They include message keys for scan, processing, deletion, checksum,
 * index download and error events, the scan's task ids, and operation statistics tags for shred
 * blocks.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers;

/// <summary>
/// Members have no explicit values, so their numbers follow declaration order, and inserting a
/// member shifts every later value.
/// </summary>
public enum BackupMessages {
    ScanEnterDirectory,
    ScanFinishDirectory,
    ScanProcessFile,
    ProcessCreateDirectory,
    ProcessDeleteDirectory,
    ProcessLinkDirectory,
    ProcessCopyFile,
    ProcessMoveFile,
    ProcessLinkFile,
    ProcessMovedFile,
    ProcessDeleteFile,
    ProcessShredFile,
    ProcessFileShred,
    DeleteBackupSet,
    DeleteDirectory,
    DeleteFile,
    CalculateFileChecksum,
    DownloadIndex,
    DownloadIndexCache,
    ErrorWhileCalcChecksum,
    AccessDenied,
    DirectoryNotEmpty,
    MissingFile,
    BackupFailed,
    BackupTokenExpired,
    StoreFileFailed,
    ErrorCreateLink,
    ErrorCreateHardLink,
    ErrorCreateSoftlink
}

/// <summary>Task ids of the scan.</summary>
public static class BackupTaskIds {
    /// <summary>
    /// These are const strings, so their values are compiled into every using assembly, and
    /// changing one needs those assemblies rebuilt.
    /// </summary>
    public const string SCAN_DELETED_IN_ORIGINAL = "ScanDeletedInOriginal";
    public const string SCAN_ADDITIONS_IN_ORIGINAL = "ScanAdditionsInOriginal";
}

/// <summary>Operation statistics tags of the shred blocks a worker reads.</summary>
public static class BackupWorkerStatus {
    public const string OPERATION_TAG_RAWREADBLOCKS = "RawReadBlocks";
    public const string OPERATION_TAG_SHAREDBLOCKS = "SharedBlocks";
    public const string OPERATION_TAG_DUPLICATEDBLOCKS = "DuplicatedBlocks";
}
