/*
 * Holds five constant names, one for each wrapped operation (backup copy, copy, checksum, delete
 * and move). Code that reports these progress tasks and code that listens for them compare the
 * same strings.
 */
namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// ProgressTask IDs of the FileSystem wrapper.
    /// </summary>
    public static class FileSystemProgressTaskIds
    {
        public const string BACKUP_FILE_COPY = "BackupFileCopy";
        public const string FILE_COPY = "FileCopy";
        public const string CALC_CHECKSUM_FOR_FILE = "CalcChecksumForFile";

        public const string DELETE = "Delete";
        public const string MOVE_FILE = "MoveFile";
    }
}
