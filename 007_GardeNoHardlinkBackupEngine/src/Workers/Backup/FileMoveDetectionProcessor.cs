/*
 * Finds files in the new backup whose content already exists at another location and replaces the
 * new copy with a hard link. ProcessFile feeds a FileMoveDetectorCache: existing variants with a
 * checksum are recorded as link sources, and freshly written targets of new or outdated items are
 * recorded as candidates for replacement. When the cache pairs a target with another location, it
 * calls the action built in the constructor. That action renames the target aside, links it,
 * deletes the renamed copy, and moves one count and the size from FileCopy to FileInnerHardlink
 * statistics. Failures restore the renamed file and add a warning, or an error when the restore
 * also fails. InitializeWork empties the cache before each run.
 */
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using System;
using System.Linq;
using GardeNo.Progress;
using GardeNo.Utilities.Command;
using GardeNo.Worker;
using GardeNo.Worker.Statistics;
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public class FileMoveDetectionProcessor : BackupWorkItemProcessor
    {
        /// <summary>
        /// Task id used for every replaced file. It is the text of the ProcessMovedFile message.
        /// </summary>
        public static readonly string TASK_ID_REPLACE_MOVED_FILE = BackupMessages.ProcessMovedFile.ToString();

        private readonly FileMoveDetectorCache cache;
        /// <summary>
        /// When set, the hard link is written as a command into this script instead of being
        /// created on disk. The renamed target is still deleted right away.
        /// </summary>
        private ICommandFileWriter<ShellCommands> linkScript;

        public ICommandFileWriter<ShellCommands> LinkScript
        {
            get { return linkScript; }
            set { linkScript = value; }
        }

        public FileMoveDetectionProcessor()
            : base()
        {
            // Here e is the target location to replace and x is the location whose content it will
            // share. Every call records a one-unit task whose size starts at zero.
            cache = new FileMoveDetectorCache((e, x) =>
            {
                var workTask = ProgressCalculator.RecordTask(TASK_ID_REPLACE_MOVED_FILE, 1);
                workTask.Set(BackupOperation.FileInnerHardlink, e.Name, x.Path, e.Path, x.Path, PathUtilities.GetShortPath(x.Path), null);
                workTask.Size = 0;

                // The target is renamed before linking so it can be put back if linking fails.
                string deletePattern = string.Format("{0}.DELETE", e.Path);

                IFileSystemEntryInfo targetEntryInfo;

                OperationRecord operationStatistics;

                try
                {
                    // If the file to link to has vanished, the task is cancelled and the target is
                    // left untouched.
                    if (!FileSystem.FileExists(x.Path)) { workTask.Cancel(); return; }
                    int index;
                    // Locations in the same root are logged as a move. Different roots log CLONE
                    // when the file names match and DUPLI otherwise.
                    if (x.RootPath.Equals(e.RootPath))
                        Logger.Message(BackupMessages.ProcessMovedFile, "{0}|{1}", x.Path, e.Path, x.Name, e.Name);
                    else
                    {
                        bool sameName = PathUtilities.GetFileName(x.Name, true).Equals(PathUtilities.GetFileName(e.Name, true));
                        Logger.Message(BackupMessages.ProcessMovedFile, "{0}|{1}", x.Path, e.Path, sameName ? "CLONE" : "DUPLI", x.Name, e.Name);
                    }
                    targetEntryInfo = FileSystem.GetFileSystemEntryInfo(x.Path, false);
                    workTask[BackupWorkTaskInfoExtension.ARG_TARGET_FILE_SYSTEM_ENTRY_INFO] = targetEntryInfo;
                    // A negative reported size is clamped to 0 for progress.
                    workTask.Size = targetEntryInfo.FileSize < 0 ? 0 : targetEntryInfo.FileSize;

                    /* calculate unused name */
                    index = 1;
                    // Finds a free name. For "/set/a.txt" the first try is "/set/a.txt.DELETE",
                    // then "/set/a.txt.DELETE1", "/set/a.txt.DELETE2" and so on while each name
                    // exists.
                    while (FileSystem.FileExists(deletePattern))
                        deletePattern = string.Format("{0}.DELETE{1}", e.Path, index++);

                    FileSystem.MoveFile(e.Path, deletePattern, null);
                }
                catch (Exception ex)
                {
                    // Up to here the target has not been renamed, or the rename itself threw, so
                    // there is nothing to restore and only a warning is added.
                    workTask.Cancel();
                    ErrorProtocol.AddWarning(new BackupException("ProcessMovedFailed", e.Name, x.Path, e.Path, null, ex)); return;
                }

                // Statistics start only after the rename succeeded, so a skipped file leaves no
                // FileInnerHardlink record.
                operationStatistics = WorkerStatus.OperationStatistics.StartOperation(BackupOperation.FileInnerHardlink, 1);
                try
                {
                    operationStatistics.Size = targetEntryInfo.FileSize;
                    if (linkScript != null)
                        linkScript.WriteCommand(ShellCommands.Hardlink, x.Path, e.Path);
                    else FileSystem.CreateHardlink(x.Path, e.Path, false);
                    operationStatistics.Finish();
                    workTask.Finish();
                    // The file was counted as a copy, so one count and its clamped size are taken
                    // back from FileCopy. For a 4096-byte file that is 1 and 4096, which keeps
                    // totals from counting the file twice.
                    WorkerStatus.OperationStatistics.Subtract(BackupOperation.FileCopy, OperationStatisticsTO.OperationMeasure.Count, 1);
                    WorkerStatus.OperationStatistics.Subtract(BackupOperation.FileCopy, OperationStatisticsTO.OperationMeasure.Size, (ulong)(targetEntryInfo.FileSize < 0 ? 0 : targetEntryInfo.FileSize));
                    try
                    {
                        // A failure here is ignored. The operation already counts as done, and the
                        // only effect is a leftover renamed file.
                        FileSystem.DeleteFile(deletePattern);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    operationStatistics.Cancel();
                    workTask.Cancel();
                    try
                    {
                        // Moves the renamed copy back to its original path. If that move throws,
                        // an error is logged instead of a warning, because the target remains
                        // under its renamed name.
                        FileSystem.MoveFile(deletePattern, e.Path, null);
                        ErrorProtocol.AddWarning(new BackupException("ProcessMovedFailed", e.Name, x.Path, e.Path, null, ex));
                    }
                    catch { ErrorProtocol.AddError(new BackupException("ProcessMovedFailedAndRestorefailed", e.Name, x.Path, e.Path, null, ex)); }
                    return;
                }
            });
        }

        /// <summary>
        /// Forwarded to the cache. With renaming detection off, the last path segment becomes part
        /// of the match key, so only files with equal names pair up.
        /// </summary>
        public bool DetectRenaming
        {
            get { return cache.DetectRenaming; }
            set { cache.DetectRenaming = value; }
        }

        /// <summary>
        /// With duplicate detection on, a later target with the same key is linked to the first
        /// target recorded under that key.
        /// </summary>
        public bool DetectDuplicates
        {
            get { return cache.DetectDuplicates; }
            set { cache.DetectDuplicates = value; }
        }

        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            /* not associated with a progress line */
        }

        protected override bool CanProcessWorkItem(BackupWorkItem workItem)
        {
            return (workItem.GetWorkItemState<BackupWorkItemState>() == BackupWorkItemState.PostBackupOperation
                && !IsPushedBack);
        }

        protected override void InitializeWork()
        {
            // Empties the cache so that entries from an earlier run cannot pair with files of this
            // run.
            cache.Clear();
        }

        protected override void EnterDirectory(BackupWorkItem backupWorkItem)
        { /* not needed */ }

        protected override void FinishDirectory(BackupWorkItem backupWorkItem)
        { /* not needed */ }

        protected override void ProcessFile(BackupWorkItem backupWorkItem)
        {
            // Items that are new, outdated or unchanged against the newest variant offer their
            // existing variants as link sources.
            FileCompareState compareState = WorkItemContainer.BackupWorkItemCalculator.GetCompareState(backupWorkItem.FileVariant, FileVariant.VariantFlags.NewestFile);
            if (compareState == FileCompareState.IsNew || compareState == FileCompareState.IsOutdated || compareState == FileCompareState.IsSame)
            {
                // Variants are read for the calculator's index window. Each variant's root comes
                // from the start index plus its position, so with start 2 the variant at position
                // 1 uses root 3.
                IFileInfo[] variants = backupWorkItem.FileVariant.GetFileInfos(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex, WorkItemContainer.BackupWorkItemCalculator.VariantIndexLength);
                for (int index = 0; index < variants.Length; index++)
                {
                    IFileInfo fileInfo = variants[index];
                    if (fileInfo == null) continue;
                    if (fileInfo.FileType == FileType.File || fileInfo.FileType == FileType.Hardlink)
                    {
                        // Only files and hardlinks with a checksum are recorded, because the cache
                        // rejects a null checksum.
                        if (fileInfo.Checksum != null)
                            cache.RecordCompareFile(backupWorkItem.BaseEntry.GetRootPath(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex + index),
                                backupWorkItem.BaseEntry.Name, backupWorkItem.FullName, fileInfo);
                    }
                }
            }
            // Only new or outdated items have a freshly written target that may be replaced by a
            // link.
            compareState = WorkItemContainer.BackupWorkItemCalculator.GetCompareState(backupWorkItem.FileVariant, FileVariant.VariantFlags.NewestFile);
            if (compareState == FileCompareState.IsNew || compareState == FileCompareState.IsOutdated)
            {
                IFileInfo target = backupWorkItem.Target;
                if (target != null)
                {
                    if (target.FileType == FileType.File || target.FileType == FileType.Hardlink)
                    {
                        // Targets are recorded with a null base name, so their path is the full
                        // name combined with the target root directory.
                        if (target.Checksum != null)
                            cache.RecordTargetFile(WorkItemContainer.BackupWorkItemCalculator.GetTargetRootDirectoryForName(backupWorkItem.FullName),
                                null, backupWorkItem.FullName, target);
                    }
                }
            }
        }

        protected override void FinishWork(bool failed)
        { /* not needed */ }
    }
}
