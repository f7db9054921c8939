/*
 * Extension methods that keep the delete workers' display state in a WorkerStatus: the backup
 * set's name and directory, and the directory and file currently being deleted. Each value is a
 * string stored under one fixed key. Setters write it through the status indexer, and getters read
 * it back with a string cast. DeleteBackupSetWorker sets these values while it runs and resets the
 * file name to null whenever it enters a directory.
 */
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Delete
{
  public static class DeleteBackupSetWorkerStatusExtension
  {
    public const string ARG_DELETE_BACKUPSET_DIRECTORY = "DeleteBackupSetDirectory"; // Value is String
    public const string ARG_DELETE_BACKUPSET_NAME = "DeleteBackupSetName"; // Value is String

    public const string ARG_DELETE_FILE_NAME = "DeleteFileName"; // Value is String
    public const string ARG_DELETE_DIRECTORY_NAME = "DeleteDirectoryName"; // Value is String

    /// <summary>
    /// Every accessor rejects a null status before using it. A value under the key that is not a
    /// string would make the cast throw InvalidCastException.
    /// </summary>
    public static string GetDeleteBackupSetDirectory(this WorkerStatus workerStatus)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      return (string) workerStatus.GetArgumentValue(ARG_DELETE_BACKUPSET_DIRECTORY, false);
    }

    public static void SetDeleteBackupSetDirectory(this WorkerStatus workerStatus, string value)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      workerStatus[ARG_DELETE_BACKUPSET_DIRECTORY] = value;
    }

    public static string GetDeleteBackupSetName(this WorkerStatus workerStatus)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      return (string) workerStatus.GetArgumentValue(ARG_DELETE_BACKUPSET_NAME, false);
    }

    public static void SetDeleteBackupSetName(this WorkerStatus workerStatus, string value)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      workerStatus[ARG_DELETE_BACKUPSET_NAME] = value;
    }

    public static string GetDeleteFileName(this WorkerStatus workerStatus)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      return (string) workerStatus.GetArgumentValue(ARG_DELETE_FILE_NAME, false);
    }

    public static void SetDeleteFileName(this WorkerStatus workerStatus, string value)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      workerStatus[ARG_DELETE_FILE_NAME] = value;
    }

    public static string GetDeleteDirectoryName(this WorkerStatus workerStatus)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      return (string) workerStatus.GetArgumentValue(ARG_DELETE_DIRECTORY_NAME, false);
    }

    public static void SetDeleteDirectoryName(this WorkerStatus workerStatus, string value)
    {
      ArgumentChecker.CheckNotNull(workerStatus, "this");
      workerStatus[ARG_DELETE_DIRECTORY_NAME] = value;
    }
  }
}
