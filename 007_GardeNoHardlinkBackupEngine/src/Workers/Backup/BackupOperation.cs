/*
 * BackupOperation names each concrete step on a file or directory, such as create, junction,
 * softlink, hardlink, copy, move, delete and shred steps. BackupOperationClass groups such steps
 * into coarser kinds. Only the first enum is Serializable.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup;

[Serializable]
public enum BackupOperation {
    None,
    DirectoryCreate,
    DirectoryInnerJunction,
    DirectoryOuterJunction,
    DirectoryInnerSoftlink,
    DirectoryOuterSoftlink,
    DirectoryDelete,
    FileCopy,
    FileVariantHardlink,
    FileInnerHardlink,
    FileOuterHardlink,
    FileInnerSoftlink,
    FileInnerCopy,
    FileOuterSoftlink,
    FileMove,
    FileDelete,
    ShredFile,
    ShreddedFileSync,
    ShreddedFileRebuild
}

public enum BackupOperationClass {
    Nothing,
    DirectoryCreate,
    DirectoryLink,
    DirectoryDelete,
    FileCopy,
    FileShreddedCopy,
    FileLink,
    FileMove,
    FileDelete
}
