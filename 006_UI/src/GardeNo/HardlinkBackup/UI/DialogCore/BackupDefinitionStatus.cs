namespace GardeNo.HardlinkBackup.UI.DialogCore
{
  /// <summary>
  /// Determines the status of the current Backup Definition
  /// </summary>
  public enum BackupDefinitionStatus
  {
    Offline,

    TargetOffline,

    Online,
  }
}
