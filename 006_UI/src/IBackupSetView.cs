/*
 * Declares two service interfaces, each with one method that receives a BackupSetTO to show.
 */
using GardeNo.Component;
using GardeNo.HardlinkBackup.Engine.TO;

[ServiceInterface]
public interface IBackupSetView
{
  void ShowBackupSet(BackupSetTO backupSet);
}

[ServiceInterface]
public interface IRestoreBackupSetView
{
  void ShowRestoreBackupSet(BackupSetTO backupSet);
}
