/*
 * Runs backup work items from a BackupWorkItemContainer through the given BackupWorkItemProcessors
 * and chooses, for each item, whether it may run asynchronously. Initialize turns off standby for
 * the thread, impersonates through the container's impersonator if one exists, and publishes the
 * target directories to WorkerStatus before the base class initializes. Finalize lets the base
 * class finish first and then undoes impersonation and standby. Asynchronous item execution goes
 * through the container's FileSystem handler. The class also exposes the current enumerator index,
 * whether it is entering a directory, and the container's FileVariantStore.
 */
using System.Threading;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.Progress;
using static GardeNo.Threading.AsyncExecutionScope;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.WorkItem;
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
    public class BackupWorkItemProcessorWorker : WorkItemProcessorWorker<BackupWorkItemContainer, BackupWorkItem>, IFileVariantStoreWorker
    {
        #region Fields

        /// <summary>
        /// Set once in the constructor. When it is false, every item gets SyncAll whatever its
        /// operation.
        /// </summary>
        private readonly bool allowParallelization;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Everything except the parallelization flag is passed to the base constructor unchanged.
        /// </summary>
        public BackupWorkItemProcessorWorker(
                string name,
                BackupWorkItemContainer workItemContainer,
                bool allowParallelization,
                params BackupWorkItemProcessor[] workItemProcessors)

            : base(name, workItemContainer, workItemProcessors)
        {
            this.allowParallelization = allowParallelization;
        }

        #endregion //Constructors

        /// <summary>
        /// False when there is no current enumerator or it is not a BackupWorkItemEnumerator.
        /// Otherwise it returns that enumerator's IsEnteringDirectory.
        /// </summary>
        public bool IsEnteringDirectory
        {
            get { return (CurrentWorkItemEnumerator is BackupWorkItemEnumerator) && ((BackupWorkItemEnumerator)CurrentWorkItemEnumerator).IsEnteringDirectory; }
        }

        /// <summary>
        /// Redeclared with new so that code elsewhere in this assembly can create monitors through
        /// this worker. The work argument, -1 by default, is passed through unchanged.
        /// </summary>
        protected internal new IProgressMonitor CreateProgressMonitor(long work = -1)
        {
            return base.CreateProgressMonitor(work);
        }

        #region Life Cycle

        protected override void Initialize()
        {
            // Standby is turned off for this thread before any other setup and turned back on as
            // the very last step of Finalize.
            SystemUtilities.SetAllowStandbyInCurrentThread(false);

            // Impersonation happens only when the container has an impersonator. The debug line
            // records the current thread's id and name, and Finalize undoes the permanent
            // impersonation.
            if (WorkItemContainer.Impersonator != null)
            {
                Logger.Debug("Run work item {0}: {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
                WorkItemContainer.Impersonator.ImpersonatePermanent();
            }
            // BackupTarget and its TargetBackupSet are dereferenced without checks, so both must
            // be non-null here. The values are set before base.Initialize runs.
            WorkerStatus.SetTargetDirectory(WorkItemContainer.BackupTarget.TargetDirectory);
            WorkerStatus.SetTargetBackupSetName(WorkItemContainer.BackupTarget.TargetBackupSetName);
            WorkerStatus.SetTargetBackupSetDirectory(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory);
            base.Initialize();
        }

        protected override void ExecWorkItemAsyncHandler(ExecuteActionCaller caller)
        {
            // Each asynchronous work item call is handed, as its caller, to the container's
            // FileSystem handler.
            WorkItemContainer.FileSystem.AsyncExecutionScopeImpersonationHandler(caller);
        }

        protected override void Finalize(bool failed)
        {
            // The base class finalizes first, while impersonation is still active. Only after that
            // is impersonation undone and standby allowed again, in the reverse order of
            // Initialize.
            base.Finalize(failed);

            if (WorkItemContainer.Impersonator != null)
            {
                WorkItemContainer.Impersonator.UndoImpersonationPermanent();
            }
            SystemUtilities.SetAllowStandbyInCurrentThread(true);
        }

        #endregion //Life Cycle

        #region Parallelization Settings

        /// <summary>
        /// Example: with parallelization on, FileCopy yields AsyncWorkAll and FileMove yields
        /// AsyncWorkSingle. With parallelization off, both yield SyncAll.
        /// </summary>
        protected override WorkItemExecutionMode GetWorkItemExecutionMode(BackupWorkItem workItem)
        {
            if (allowParallelization)
            {
                switch (workItem.Operation)
                {
                    // None, directory creation and the inner and directory link operations run as
                    // SyncAll.
                    case BackupOperation.None:
                    case BackupOperation.DirectoryCreate:
                    case BackupOperation.DirectoryInnerJunction:
                    case BackupOperation.DirectoryOuterJunction:
                    case BackupOperation.DirectoryInnerSoftlink:
                    case BackupOperation.DirectoryOuterSoftlink:
                    case BackupOperation.FileInnerHardlink:
                    case BackupOperation.FileInnerSoftlink:
                        return WorkItemExecutionMode.SyncAll;

                    // Directory deletion, file copies and the shred operations run as
                    // AsyncWorkAll.
                    case BackupOperation.DirectoryDelete:
                    case BackupOperation.FileCopy:
                    case BackupOperation.FileInnerCopy:
                    case BackupOperation.ShredFile:
                    case BackupOperation.ShreddedFileSync:
                    case BackupOperation.ShreddedFileRebuild:
                        return WorkItemExecutionMode.AsyncWorkAll;

                    // Variant and outer links, moves and file deletes run as AsyncWorkSingle.
                    case BackupOperation.FileVariantHardlink:
                    case BackupOperation.FileOuterHardlink:
                    case BackupOperation.FileOuterSoftlink:
                    case BackupOperation.FileMove:
                    case BackupOperation.FileDelete:
                        return WorkItemExecutionMode.AsyncWorkSingle;
                }
                // Any operation not listed above falls back to SyncAll.
                return WorkItemExecutionMode.SyncAll;
            }
            return WorkItemExecutionMode.SyncAll;
        }

        #endregion //Parallelization Settings

        #region Properties

        public ulong Index
        {
            // Returns 0 when there is no enumerator, so the value alone cannot tell "no
            // enumerator" apart from index 0.
            get { return CurrentWorkItemEnumerator != null ? CurrentWorkItemEnumerator.CurrentIndex : 0UL; }
        }

        #endregion //Properties

        #region IFileVariantStoreWorker

        /// <summary>
        /// Reads the container's store on every call and caches nothing.
        /// </summary>
        public Engine.FileVariant.FileVariantStore FileVariantStore
        {
            get { return WorkItemContainer.FileVariantStore; }
        }

        #endregion //IFileVariantStoreWorker
    }
}
