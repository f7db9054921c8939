/*
 * Defines a worker session that runs a backup from a run definition and settings. It holds the run
 * definition and an adjustable finish action, and returns the overall summary with or without
 * errors.
 */
using System;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    /// <summary>
    /// Name constants that match the session's two properties, BackupRunDefinition and
    /// BackupFinishAction.
    /// </summary>
    public static class BackupSessionProperties
    {
        public const String BACKUP_RUN_DEFINITION_PROPERTY_NAME = "BackupRunDefinition";
        public const String BACKUP_FINISH_ACTION_PROPERTY_NAME = "BackupFinishAction";
    }

    public interface IBackupSession : IWorkerSession
    {
        BackupRunDefinitionTO BackupRunDefinition { get; }
        BackupFinishAction BackupFinishAction { get; set; }

        void ExecuteBackup(BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings);

        // Bereits im Backup gesammelte Report-Daten abrufen.
        BackupSummaryTO GetOverallBackupSummary(bool includeErrors);
    }
}
