/*
 * Worker session for restores, mirroring IBackupSession. It holds the restore definition and
 * finish action, runs a restore with given settings, and returns the summary with or without
 * errors.
 */
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public interface IRestoreSession : IWorkerSession
    {
        BackupRestoreDefinitionTO RestoreDefinition { get; }
        BackupFinishAction FinishAction { get; set; }

        void ExecuteRestore(BackupRestoreDefinitionTO restoreDefinition, BackupSettingsTO backupSettings);

        BackupSummaryTO GetOverallBackupSummary(bool includeErrors);
    }
}
