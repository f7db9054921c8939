namespace GardeNo.HardlinkBackup.Engine.Workers;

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
    CalculateFileChecksum
}
