/*
 * A processor that accepts no work items and only runs two optional callbacks. initAction runs in
 * InitializeWork, and finishAction runs in FinishWork with the failure flag. CanProcessWorkItem
 * returns false for every item, and the total-work, directory and file hooks are all empty.
 */
using System;
using GardeNo.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
    public class InitializeBackupWorkItemProcessor : BackupWorkItemProcessor
    {
        #region Fields

        /// <summary>
        /// Either callback may be null, and a null callback is simply skipped.
        /// </summary>
        private readonly Action initAction;
        private readonly Action<bool> finishAction;

        #endregion //Fields

        #region Constructors

        public InitializeBackupWorkItemProcessor(Action initAction, Action<bool> finishAction)
        {
            this.initAction = initAction;
            this.finishAction = finishAction;
        }

        #endregion //Constructors

        #region ProgressTasks

        /// <summary>
        /// Left empty: no total work is computed for any item.
        /// </summary>
        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
        }

        protected override void InitializeWork()
        {
            if (initAction != null)
            {
                initAction();
            }
        }

        protected override void FinishWork(bool failed)
        {
            if (finishAction != null)
            {
                // The failed flag from the caller is forwarded unchanged.
                finishAction(failed);
            }
        }

        /// <summary>
        /// Refuses every item, which matches the empty directory and file hooks below.
        /// </summary>
        protected override bool CanProcessWorkItem(BackupWorkItem workItem)
        {
            return false;
        }

        protected override void EnterDirectory(BackupWorkItem backupWorkItem)
        {
        }

        protected override void FinishDirectory(BackupWorkItem backupWorkItem)
        {
        }

        protected override void ProcessFile(BackupWorkItem backupWorkItem)
        {
        }
        #endregion //ProgressTasks
    }
}
