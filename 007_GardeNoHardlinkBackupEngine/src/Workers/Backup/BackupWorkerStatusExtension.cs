/*
 * Keeps three backup-target values (target directory, backup set name, backup set directory) in a
 * WorkerStatus argument map, and reads the current backup operation and its paths from the
 * worker's running tasks. The current backup task is the first running task that carries an
 * operation argument. When there is none, the readers fall back to BackupOperation.None or an
 * empty string. GetCalculateValue resolves variable names for progress messages: five names are
 * answered here from the stored values or the current task, and any other name goes to the
 * task-level resolver in BackupWorkTaskInfoExtension.
 */
using System;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using System.Linq;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public static class BackupWorkerStatusExtension
    {
        /// <summary>
        /// Keys in the worker-status argument map. Each getter and setter below reads and writes
        /// the same key, so changing a key's text changes where its value lives.
        /// </summary>
        public const string ARG_TARGET_DIRECTORY = "TargetDirectory";
        public const string ARG_TARGET_BACKUP_SET_NAME = "TargetBackupSetName";
        public const string ARG_TARGET_BACKUP_SET_DIRECTORY = "TargetBackupSetDirectory";

        public static string GetTargetDirectory(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            // The stored object is cast to string, so a non-null value of another type under this
            // key throws InvalidCastException here.
            return (string)workerStatus.GetArgumentValue(ARG_TARGET_DIRECTORY, false);
        }

        public static void SetTargetDirectory(this WorkerStatus workerStatus, string value)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            workerStatus[ARG_TARGET_DIRECTORY] = value;
        }

        public static string GetTargetBackupSetName(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            return (string)workerStatus.GetArgumentValue(ARG_TARGET_BACKUP_SET_NAME, false);
        }

        public static void SetTargetBackupSetName(this WorkerStatus workerStatus, string value)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            workerStatus[ARG_TARGET_BACKUP_SET_NAME] = value;
        }

        public static string GetTargetBackupSetDirectory(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            return (string)workerStatus.GetArgumentValue(ARG_TARGET_BACKUP_SET_DIRECTORY, false);
        }

        public static void SetTargetBackupSetDirectory(this WorkerStatus workerStatus, string value)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            workerStatus[ARG_TARGET_BACKUP_SET_DIRECTORY] = value;
        }

        /// <summary>
        /// Returns the first entry of CurrentWorkTasks whose operation argument is set, skipping
        /// tasks without one, or null when no task has one. When several tasks carry an operation,
        /// the order of CurrentWorkTasks decides which one counts as current.
        /// </summary>
        public static WorkTaskInfo GetCurrentBackupWorkTaskInfo(this WorkerStatus workerStatus)
        {
            return workerStatus.CurrentWorkTasks.FirstOrDefault(e => e[BackupWorkTaskInfoExtension.ARG_OPERATION] != null);
        }

        public static BackupOperation GetCurrentBackupOperation(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            var workTaskInfo = GetCurrentBackupWorkTaskInfo(workerStatus);
            // Having no running backup task maps to None rather than null, so callers can compare
            // the result directly.
            if (workTaskInfo == null) return BackupOperation.None;
            else return workTaskInfo.GetOperation();
        }

        public static string GetCurrentSourcePath(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            // The null-conditional chain turns both a missing task and a null display path into an
            // empty string.
            return GetCurrentBackupWorkTaskInfo(workerStatus)?.GetSourceDisplayPath() ?? string.Empty;
        }

        public static string GetCurrentTargetPath(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            return GetCurrentBackupWorkTaskInfo(workerStatus)?.GetTargetPath() ?? string.Empty;
        }

        public static string GetCurrentFullName(this WorkerStatus workerStatus)
        {
            ArgumentChecker.CheckNotNull(workerStatus, "workerStatus");
            return GetCurrentBackupWorkTaskInfo(workerStatus)?.GetFullName() ?? string.Empty;
        }

        /// <summary>
        /// Matching is case-insensitive because the key is lower-cased and all five constants are
        /// lower case, so "CurrentPath" and "currentpath" both reach the first case. Path results
        /// are null when there is no current task.
        /// </summary>
        public static object GetCalculateValue(WorkerStatus baseObject, string key)
        {
            ArgumentChecker.CheckNotNull(baseObject, "workerStatu");
            ArgumentChecker.CheckNotNull(key, "key");
            var wti = GetCurrentBackupWorkTaskInfo(baseObject);
            switch (key.ToLowerInvariant())
            {
                case VariableExpandingFormatter.NAME_CURRENT_PATH:
                    // The relative source path is computed against the stored target directory.
                    // Both path variables therefore use whatever SetTargetDirectory last stored.
                    return wti?.GetRelativeSourcePath(GetTargetDirectory(baseObject));
                case VariableExpandingFormatter.NAME_TARGET_ROOT_DIRECTORY:
                    return GetTargetDirectory(baseObject);
                case VariableExpandingFormatter.NAME_CURRENT_PATH_ROOT:
                    return wti?.GetRelativeSourcePathRoot(GetTargetDirectory(baseObject));
                case VariableExpandingFormatter.NAME_BACKUP_SET_NAME:
                    return GetTargetBackupSetName(baseObject);
                case VariableExpandingFormatter.NAME_BACKUP_SET_DIRECTORY:
                    return GetTargetBackupSetDirectory(baseObject);
                default:
                    // Any other name is passed to the task-level resolver. With no current task
                    // the result is null instead of an exception.
                    return wti == null ? null : BackupWorkTaskInfoExtension.GetCalculatedValue(wti, key);
            }
        }
    }

    /// <summary>Variable names a progress message may use (matched in lower case).</summary>
    public static class VariableExpandingFormatter
    {
        public const string NAME_CURRENT_PATH = "currentpath";
        public const string NAME_CURRENT_PATH_ROOT = "currentpathroot";
        public const string NAME_TARGET_ROOT_DIRECTORY = "targetrootdirectory";
        public const string NAME_BACKUP_SET_NAME = "backupsetname";
        public const string NAME_BACKUP_SET_DIRECTORY = "backupsetdirectory";
    }
}
