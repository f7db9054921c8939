namespace GardeNo.HardlinkBackup.UI.DialogCore
{
  /// <summary>
  /// The kind of operation a backup definition is used for
  /// </summary>
  [System.Serializable]
  public enum BackupOperation
  {
    None,

    Backup,

    Restore,
  }
}
