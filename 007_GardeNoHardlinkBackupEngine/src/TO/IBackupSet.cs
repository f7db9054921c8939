/*
 * Backup set contracts. IBackupSetHbs carries a read-only id, editable date, name, mode, status,
 * managing mode and definition, plus a read-only summary. IBackupSet adds read-only target and
 * cache directories.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.TO;

using BackupDefinition;
public interface IBackupSetHbs {
    Guid Id { get; }

    DateTime BackupDate { get; set; }
    string BackupName { get; set; }
    BackupMode BackupMode { get; set; }
    BackupStatus BackupStatus { get; set; }
    BackupSetManagingMode ManagingMode { get; set; }
    BackupSummaryTO BackupSummary { get; }

    BackupDefinitionTO BackupDefinition { get; set; }
}

public interface IBackupSet : IBackupSetHbs {
    string TargetDirectory { get; }

    string CacheDirectory { get; }
}
