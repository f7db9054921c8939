/*
 * Work item phases are numbered 0 to 4 in order, while Failed is fixed at 255.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem;

public enum BackupWorkItemState {
    Created,
    PreBackupOperation,
    BackupOperation,
    PostBackupOperation,
    Complete,
    Failed = 255
}
