/*
 * Deletes target directories and files that are marked for removal once the backup has moved on to
 * its post-backup step. Only work items with a DirectoryDelete or FileDelete operation cause any
 * change. FinishDirectory and ProcessFile each ask GenerateWorkTaskForConfigBackupWorkItem for a
 * progress task, and the delete runs only when that task exists. A task is created only when the
 * target still exists under the exact spelling of its last path segment. On success the task is
 * finished. A worker stop reverts it. Any other exception cancels it and marks the item failed,
 * and both error paths rethrow.
 */
using System;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using System.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.Progress;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public class DeleteMarkedFilesBackupWorkItemProcessor : BackupWorkItemProcessor
    {
        public DeleteMarkedFilesBackupWorkItemProcessor()
            : base()
        { }

        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            /* not associated with a progress line */
        }

        protected override void InitializeWork()
        { }

        protected override void FinishWork(bool failed)
        { }

        /// <summary>
        /// Accepts only items in the post-backup state, and only while this processor is not pushed
        /// back.
        /// </summary>
        protected override bool CanProcessWorkItem(BackupWorkItem workItem)
        {
            return (workItem.GetWorkItemState<BackupWorkItemState>() == BackupWorkItemState.PostBackupOperation
                && !IsPushedBack);
        }

        protected override void EnterDirectory(BackupWorkItem backupWorkItem)
        { /* not needed */ }

        protected override void FinishDirectory(BackupWorkItem backupWorkItem)
        {
            IWorkTask workTask = null;
            try
            {
                switch (backupWorkItem.Operation)
                {
                    case BackupOperation.DirectoryDelete:
                        // The delete is skipped when no task could be recorded, which happens when
                        // the target is gone or its name on disk differs from the path's last
                        // segment.
                        if ((workTask = GenerateWorkTaskForConfigBackupWorkItem(backupWorkItem)) != null)
                            DeleteDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath, true, null, -1);
                        break;
                }
                // Operations other than DirectoryDelete leave the task null, so nothing is done
                // for them.
                if (workTask != null) workTask.Finish();
            }
            catch (WorkerStoppedException)
            {
                // A stop request reverts the task instead of cancelling it, and the item is not
                // marked failed. The exception is rethrown so the stop reaches the caller.
                if (workTask != null) workTask.Revert();
                throw;
            }
            catch
            {
                // Any other failure cancels the task and marks the item failed before rethrowing.
                if (workTask != null) workTask.Cancel();
                backupWorkItem.MarkAsFailed();
                throw;
            }
        }

        protected override void ProcessFile(BackupWorkItem backupWorkItem)
        {
            IWorkTask workTask = null;
            try
            {
                switch (backupWorkItem.Operation)
                {
                    case BackupOperation.FileDelete:
                        if ((workTask = GenerateWorkTaskForConfigBackupWorkItem(backupWorkItem)) != null)
                            DeleteFile(backupWorkItem.FullName, backupWorkItem.TargetPath, -1);
                        break;
                }
                if (workTask != null) workTask.Finish();
            }
            catch (WorkerStoppedException)
            {
                if (workTask != null) workTask.Revert();
                throw;
            }
            catch
            {
                if (workTask != null) workTask.Cancel();
                backupWorkItem.MarkAsFailed();
                throw;
            }
        }

        private IWorkTask GenerateWorkTaskForConfigBackupWorkItem(BackupWorkItem backupWorkItem)
        {
            IWorkTask returnValue = null;
            // A FileNotFoundException from the lookup is caught below and yields null, so a target
            // that is already gone is skipped without error.
            try
            {
                // Ordinal comparison is case-sensitive. If the entry reports "report.txt" while
                // the path ends in "Report.txt", no task is recorded and nothing is deleted.
                if (FileSystem.GetFileSystemEntryInfo(backupWorkItem.TargetPath, false).FileName.Equals(PathUtilities.GetLastPathSegment(backupWorkItem.TargetPath), StringComparison.Ordinal))
                {
                    returnValue = ProgressCalculator.RecordTask(backupWorkItem.GetOperationId(true), backupWorkItem.TotalWork);
                    // The task size is the target's length, so progress counts the bytes being
                    // removed.
                    returnValue.Size = backupWorkItem.Target.Length;
                    returnValue.Set(backupWorkItem);
                }
                return returnValue;
            }
            catch (FileNotFoundException)
            { return null; }
        }
    }
}
