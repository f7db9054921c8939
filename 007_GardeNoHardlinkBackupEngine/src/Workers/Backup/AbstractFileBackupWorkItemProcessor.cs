/*
 * Turns backup work items into file and directory operations while reporting progress.
 * ProcessWorkItem records a progress task for each item, recomputes copy options whenever the
 * item's base entry changes, and calls EnterDirectory, FinishDirectory or ProcessFile. It then
 * copies a new checksum back to the original file info and finishes, reverts or cancels the task
 * depending on the outcome. Copy options are layered: InitializeWork sets the run-wide flags,
 * OnBaseEntryChange toggles async IO for each base entry, and GetCopyFileOptions adds NoBuffering
 * for each large source file. CalculateTypicalDurations seeds the progress calculator with
 * averages taken from earlier backup sets. A failure with error code 112 can raise
 * HandleMissingDiskSpace and stop the worker.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;
using GardeNo.Worker.WorkItem;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public abstract class AbstractFileBackupWorkItemProcessor : BackupWorkItemProcessor
    {
        #region Constants

        /// <summary>
        /// Size threshold in bytes; because the check is &gt;=, a source of exactly this length
        /// already gets NoBuffering when UseUnbufferedForBigFiles is on.
        /// </summary>
        public const long UNBUFFERED_MIN_FILESIZE = 524288000;

        #endregion

        private readonly FileBackupSettings backupSettings = new FileBackupSettings();
        /// <summary>
        /// Run-wide options: built by InitializeWork, with the async flag adjusted by
        /// OnBaseEntryChange. NoBuffering never lands here because it is added only to a local
        /// copy.
        /// </summary>
        private CopyFileOptions copyFileOptions;
        /// <summary>
        /// Name of the last base entry handled. InitializeWork resets it to null, so the first item
        /// of every run triggers OnBaseEntryChange.
        /// </summary>
        private string baseEntryName;

        /// <summary>
        /// Raised only from the severity calculation for the error code 112 case; if it returns
        /// true the worker stops. With several subscribers, only the last one's return value
        /// counts.
        /// </summary>
        public event Func<bool> HandleMissingDiskSpace;

        public FileBackupSettings BackupSettings
        {
            get { return backupSettings; }
        }

        protected CopyFileOptions CopyFileOptions
        {
            get { return copyFileOptions; }
        }

        protected virtual CopyFileOptions GetCopyFileOptions(IFileInfo source)
        {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            // The enum is a value type, so adding NoBuffering to this local changes only the
            // options for this one source.
            CopyFileOptions copyFileOptions = this.copyFileOptions;
            if (backupSettings.UseUnbufferedForBigFiles && source.Length >= UNBUFFERED_MIN_FILESIZE)
                copyFileOptions |= CopyFileOptions.NoBuffering;
            return copyFileOptions;
        }

        protected abstract void EnterDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask);
        protected abstract void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask);
        protected abstract void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask);

        // ProcessWorkItem below records the task and calls the overloads above; these bridge the
        // task-less base methods to them.
        protected override void EnterDirectory(BackupWorkItem backupWorkItem) => EnterDirectory(backupWorkItem, null);
        protected override void FinishDirectory(BackupWorkItem backupWorkItem) => FinishDirectory(backupWorkItem, null);
        protected override void ProcessFile(BackupWorkItem backupWorkItem) => ProcessFile(backupWorkItem, null);

        /// <summary>
        /// Returns false when no set is given or none has a readable summary, and leaves the
        /// progress calculator untouched in that case.
        /// </summary>
        public bool CalculateTypicalDurations(params BackupSetTO[] backupSets)
        {
            OperationStatisticsTO overallOperationStatistics = new OperationStatisticsTO();
            int summariesCount = 0;

            if (backupSets != null)
                foreach (BackupSetTO backupSet in backupSets)
                    // ReSharper disable once InvertIf
                    if (backupSet.EnsureSummaryRead(FileSystem))
                    {
                        summariesCount++;
                        overallOperationStatistics.Add(backupSet.BackupSummary.OperationStatistics);
                    }

            if (summariesCount <= 0)
                return false;

            // Turns the sums into averages per backup set; for example, three summaries whose
            // FileCopy counts add up to 300 leave a typical count of 100.
            overallOperationStatistics.Devide((ulong) summariesCount);
            foreach (string operation in overallOperationStatistics.Operations)
            {
                // A work factor of 1 means work is counted per operation, and a factor above 1
                // means work is measured by size in units of that factor. Operations with a factor
                // of 0 or less are skipped.
                int workFactor = BackupWorkItem.GetBackupOperationWorkFactor(operation);
                if (workFactor == 1)
                {
                    TimeSpan typicalOperationDuration = overallOperationStatistics.GetAverageDurationPerCount(1.1,
                        operation);
                    ulong typicalOperationCount = overallOperationStatistics.GetCount(operation);
                    // A zero average is not passed on, so the calculator never gets a zero typical
                    // duration.
                    if (typicalOperationDuration > TimeSpan.Zero)
                    {
                        ProgressCalculator.SetTypicalDurationForWork(operation, typicalOperationDuration, 1);
                        ProgressCalculator.SetExpectedTotalWork(operation, (long) typicalOperationCount);
                    }
                }
                else if (workFactor > 1)
                {
                    TimeSpan typicalOperationDuration =
                        overallOperationStatistics.GetAverageDurationPerSize((ulong) workFactor, 1.1, operation);
                    ulong typicalOperationSize = overallOperationStatistics.GetSize(operation);
                    if (typicalOperationDuration > TimeSpan.Zero)
                    {
                        ProgressCalculator.SetTypicalDurationForWork(operation, typicalOperationDuration, 1);
                        // Expected work is measured in factor-sized units; for example, an average
                        // size of 10240 with factor 1024 gives an expected total of 10.
                        ProgressCalculator.SetExpectedTotalWork(operation, (long) (typicalOperationSize / (ulong) workFactor));
                    }
                }
            }

            return true;
        }

        protected void CheckErrorOnStopRequested(Exception exception)
        {
            if (CheckIsStopRequested(false, true))
                throw new WorkerStoppedException(Worker, exception);
        }

        protected override void UpdateWorkerStatusInfo(WorkerStatus workerstatus, DateTime lastQueryTime)
        {
        }

        protected virtual void OnBaseEntryChange(BaseEntry baseEntry)
        {
            // The flag is cleared first, so async IO stays off when no volume information is
            // found, when the volume is read-only or when async copying is not allowed.
            copyFileOptions &= ~CopyFileOptions.EnableAsyncIO;
            IVolumeInformation volumeInformation = FileSystem.GetVolumeInformationFor(baseEntry.OriginalPath);
            if (volumeInformation != null && BackupSettings.AllowAsyncFileCopy && !volumeInformation.IsReadOnly)
                copyFileOptions |= CopyFileOptions.EnableAsyncIO;
        }

        protected override void ProcessWorkItem(BackupWorkItem workItem)
        {
            // A failed item is skipped without recording a progress task.
            if (workItem.IsFailed)
                return;
            workItem.CompleteCurrentWorkItemStateTo(BackupWorkItemState.BackupOperation);

            // IsEnteringDirectory chooses both the operation id recorded here and, further down,
            // whether a directory is entered or finished.
            using (IWorkTask task =
                ProgressCalculator.RecordTask(workItem.GetOperationId(IsEnteringDirectory), workItem.TotalWork))
            {
                task.Set(workItem);
                // A negative target length is recorded as size 0.
                task.Size = workItem.Target.Length < 0 ? 0 : workItem.Target.Length;
                try
                {
                    // string.Equals also accepts the null that InitializeWork leaves behind, so
                    // the first item always counts as a change.
                    if (!string.Equals(baseEntryName, workItem.BaseEntry.Name))
                    {
                        baseEntryName = workItem.BaseEntry.Name;
                        OnBaseEntryChange(workItem.BaseEntry);
                    }

                    if (workItem.Target.FileType.IsDirectory())
                        if (IsEnteringDirectory)
                            EnterDirectory(workItem, task);
                        else
                            FinishDirectory(workItem, task);
                    else
                        ProcessFile(workItem, task);

                    // Fills in the original's checksum only when it has none; an existing checksum
                    // is never overwritten.
                    if (workItem.Target.Checksum != null && workItem.FileVariant.OriginalFileInfo != null &&
                        workItem.FileVariant.OriginalFileInfo.Checksum == null)
                        workItem.FileVariant.OriginalFileInfo.Checksum = workItem.Target.Checksum;

                    workItem.CompleteCurrentWorkItemStateTo(BackupWorkItemState.PostBackupOperation);

                    // Size is read again because processing can replace the target, for example
                    // through UpdateTarget in CopyFile.
                    task.Size = workItem.Target == null ? 0 : workItem.Target.Length;
                    task.Finish();
                }
                catch (WorkerStoppedException)
                {
                    // A stop or a push-back undoes this task's progress before rethrowing, so the
                    // item is not counted as done.
                    task.Revert();
                    throw;
                }
                catch (WorkItemPushedBackException)
                {
                    task.Revert();
                    throw;
                }
                catch (Exception exception)
                {
                    // While a stop is pending, any other failure is turned into a stop and the
                    // task is reverted. Otherwise the item is marked failed, its task is cancelled
                    // and the exception is rethrown to the caller.
                    if (CheckIsStopRequested(false, true))
                    {
                        task.Revert();
                        throw new WorkerStoppedException(Worker, exception);
                    }

                    workItem.MarkAsFailed();
                    task.Cancel();
                    throw;
                }
            }
        }

        protected override ErrorSeverity CalculateErrorServerityForException(Exception exception,
            BackupWorkItem workItem, string location = null)
        {
            if (exception is BackupException)
            {
                BackupException backupException = (BackupException) exception;
                // Only a BackupException that is not a default warning and wraps an IOException
                // with error code 112 reaches the handler; all other exceptions fall through to
                // the base calculation.
                if (!backupException.IsDefaultWarning && backupException.InnerException is IOException &&
                    backupException.InnerExceptionErrorCode == 112)
                {
                    if (HandleMissingDiskSpace != null && HandleMissingDiskSpace())
                        throw new WorkerStoppedException(Worker, exception);
                    return ErrorSeverity.Error;
                }
            }

            return base.CalculateErrorServerityForException(exception, workItem, location);
        }

        protected override void InitializeWork()
        {
            // Pushed-back items from an earlier run are dropped before any new work starts.
            WorkItemContainer.ClearPushedBackupWorkItems();
            copyFileOptions = CopyFileOptions.Recursive;
            if (BackupSettings.CalculateChecksums)
                copyFileOptions |= CopyFileOptions.CalculateChecksum;
            if (backupSettings.ApplySecurityInformation)
                copyFileOptions |= CopyFileOptions.EnableSecurityAttributes;
            baseEntryName = null;
            // Both compression flags are cleared, then exactly one is set according to whether the
            // target directory supports file compression.
            copyFileOptions &= ~(CopyFileOptions.EnableCompression | CopyFileOptions.DisableCompression);
            if (FileSystem.GetFileSystemCapabilities(WorkItemContainer.BackupTarget.TargetDirectory, true)
                .IsSupported(FileSystemCapability.FileCompression))
                copyFileOptions |= CopyFileOptions.EnableCompression;
            else
                copyFileOptions |= CopyFileOptions.DisableCompression;
        }

        protected override void FinishWork(bool failed)
        {
        }

        protected virtual IFileInfo CopyFile(BackupWorkItem backupWorkItem)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, nameof(backupWorkItem));
            // The item's target is replaced with the result of copying its source, using the
            // options chosen for that source.
            backupWorkItem.UpdateTarget(CopyFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath,
                backupWorkItem.OriginalPath, GetCopyFileOptions(backupWorkItem.Source)));
            return backupWorkItem.Target;
        }

        /// <summary>
        /// The options come from GetCopyFileOptions, so this overload also adds NoBuffering for
        /// large sources; a work value of -1 is passed through unchanged.
        /// </summary>
        protected IFileInfo CopyFile(string name, IFileInfo source, string targetPath, string originalPath = null,
            long work = -1)
        {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            ArgumentChecker.CheckNotNull(targetPath, nameof(targetPath));
            return CopyFile(name, source, targetPath, originalPath, GetCopyFileOptions(source), work);
        }

    }
}
