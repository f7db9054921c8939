using GardeNo.Component;
using GardeNo.Worker;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

[ServiceInterface]
public interface ISummaryView
{
  /// <summary>
  /// Shows a <c>BackupSummary</c> dialog, based on given (worker) <c>BackupDefinitionTO</c> and <c>BackupSummaryTO</c>
  /// </summary>
  /// <param name="source">The <c>BackupDefinitionTO</c> to show.</param>
  /// <param name="summary">The <c>BackupSummaryTO</c> to show.</param>
  void ShowSummary(BackupDefinitionTO source, WorkerState state, BackupSetTO[] targetBackupSets, BackupSummaryTO summary, bool cleanUpPending);
  void ShowRestoreSummary(BackupDefinitionTO source, WorkerState state, BackupSetTO targetBackupSet, BackupSummaryTO summary, bool cleanUpPending);
}
