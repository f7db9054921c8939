using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Utilities;
using System.IO;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    /// <summary>
    /// This implementation is to be used for the mirror and normal versioned backup operation. This forces 
    /// a time machine environment. So clone files in the newest variant with its original creation time.
    /// </summary>
    public class MirrorFileWorkItemProcessor : AbstractFileBackupWorkItemProcessor
    {
        #region WorkItemProcessor

        /// <inheritdoc/>
        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            // Only unstarted items add their work, so a resumed item is not counted into the total
            // twice.
            if (workItem.WorkItemState == BackupWorkItemState.Created)
                base.ProgressCalculator.AddTotalWork(workItem.Operation, workItem.TotalWork);
        }

        /// <summary>
        /// Returns the copy file options that should be used for the file operations made by this backup
        /// or replication session. Extends the <see cref="CopyFileOptions"/> by
        /// <see cref="CopyFileOptions.AdjustCreationTime"/> and
        /// <see cref="CopyFileOptions.OverrideAndLeaveReadOnly"/>
        /// </summary>
        /// <param name="source"><inheritdoc/></param>
        /// <returns><inheritdoc/></returns>
        protected override CopyFileOptions GetCopyFileOptions(IFileInfo source)
        {
            // The base options are kept and extended, so a clone keeps its original creation time
            // and may overwrite a read-only target.
            return base.GetCopyFileOptions(source) |
                CopyFileOptions.AdjustCreationTime | CopyFileOptions.OverrideAndLeaveReadOnly;
        }

        #endregion WorkItemProcessor

        #region AbstractWorkItemProcessor

        /// <summary>
        /// This implementation extends the base implementation by maintains the backup log file.
        /// </summary>
        protected override void InitializeWork()
        {
            base.InitializeWork();
            // Runs after the base initialization, so the log directory in the target is maintained
            // before any item is processed.
            FileLogAdapter.MaintainLogDirectory(Init.AbstractCreateTargetDirectoryWorker.MAX_MIRROR_BACKUP_LOGS,
                WorkItemContainer.BackupTarget.TargetDirectory, BackupSetTO.BACKUPLOG_FILENAME_PATTERN);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// This method ensures that directories which should be deleted are reverted and that directories
        /// which should be created by first checking for the case that there is a file at this path. In this
        /// case, this file is deleted before a directory is created.
        /// </remarks>
        protected override void EnterDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.DirectoryDelete:
                    workTask.Revert(); // Performed by simple deletion of the directory
                    break;
                case BackupOperation.DirectoryCreate:
                    // When the target directory already exists, it is deleted and created again
                    // before the unconditional create below, so the entry is replaced rather than
                    // merged.
                    if (FileSystem.DirectoryExists(backupWorkItem.TargetPath) &&
                        !string.IsNullOrEmpty(backupWorkItem.FullName))
                    {
                        IFileSystemEntryInfo target = FileSystem.GetFileSystemEntryInfo(backupWorkItem.TargetPath);
                        // The entry info is read first so the delete knows whether the target is a
                        // regular directory or a reparse point.
                        DeleteDirectory(backupWorkItem.FullName, target.FilePath, target.IsRegularDirectory,
                            null, -1);
                        CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
                    }
                    CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
                    break;
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                    // Outer junctions are created at once. Inner junctions are created only when
                    // the source path sorts before the target or the item was already pushed back
                    // once; otherwise the item is deferred so the directory it points at can be
                    // processed first.
                    if (backupWorkItem.Operation == BackupOperation.DirectoryOuterJunction ||
                        // In some cases we need more than one call to solve the issue.
                        FileNameComparer.CompareDirectoryNames(
                            backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 ||
                        IsPushedBack
                        )
                        CreateJunction(backupWorkItem.FullName,
                            backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    else PushBackWorkItem(backupWorkItem);
                    break;
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    // Same ordering rule as for junctions: inner symbolic links wait unless the
                    // source sorts first or the item has been pushed back.
                    if (backupWorkItem.Operation == BackupOperation.DirectoryOuterSoftlink ||
                        // In some cases we need more than one call to solve the issue.
                        FileNameComparer.CompareDirectoryNames(
                            backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 ||
                        IsPushedBack
                        )
                        LinkDirectory(backupWorkItem.FullName,
                            backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    else PushBackWorkItem(backupWorkItem);
                    break;
                case BackupOperation.None:
                    break;
                // Any operation not handled here is reverted, so unexpected plan entries leave no
                // trace.
                default: // Not predicted operation, it is free of action
                    workTask.Revert();
                    break;
            }
        }

        /// <inheritdoc/>
        /// <remarks>
        /// This method extends the base implementation by the rule that ReadOnly directories are not allowed
        /// in a mirror time machine environment with exception of source paths with path depth of one, for
        /// example volume mount locations.
        /// </remarks>
        protected override void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            BackupOperation backupOperation = backupWorkItem.Operation;
            switch (backupOperation)
            {
                case BackupOperation.None:
                    workTask.Revert();
                    break;
                // At this point the metadata information are copied from the source into the target.
                // Attention: Don't forget to remove the ReadOnly attribute of the target when appropriate.
                case BackupOperation.DirectoryCreate:
                    // True for every path except a volume root, which is what lets a root keep its
                    // ReadOnly attribute while all other directories have it handled by the apply
                    // call.
                    bool rootDirectory = !PathUtilities.GetRootPath(backupWorkItem.SourcePath).Equals(
                        PathUtilities.GetCleanPathName(backupWorkItem.SourcePath));
                    // Copies attributes, and security information only when the settings ask for
                    // it, onto the created target directory.
                    FileSystem.ApplyFileAttributes(backupWorkItem.TargetPath, backupWorkItem.Target.Attributes,
                        rootDirectory, true, true, true, BackupSettings.ApplySecurityInformation);
                    break;
                // Deletion was already carried out by the revert on entering the directory, so
                // nothing is left to do here.
                case BackupOperation.DirectoryDelete:
                    break;
                default: // Not predicted operation, it is free of action
                    workTask.Revert();
                    break;
            }
        }

        /// <inheritdoc/>
        protected override void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.FileDelete:
                    workTask.Revert(); // Performed by simple deletion of the file
                    break;
                case BackupOperation.FileCopy:
                    try
                    {
                        // The copy may fail when the variant it clones has vanished; the partial
                        // target is then removed and the item marked failed instead of aborting
                        // the run.
                        CopyFile(backupWorkItem);
                        // A checksum set by the copy is kept; only a missing one is filled from
                        // the original file variant.
                        if (backupWorkItem.Target.Checksum == null)
                            backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
                    }
                    catch (FileNotFoundException) // This is a cloned time machine file
                    {
                        FileSystem.DeleteFile(backupWorkItem.TargetPath, null);
                        backupWorkItem.MarkAsFailed();
                    }
                    break;
                case BackupOperation.FileInnerHardlink:
                    HardLinkFile(backupWorkItem.FullName,
                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    // An inner hard link shares content with its source, so its checksum is taken
                    // from the source, falling back to the original variant.
                    backupWorkItem.Target.Checksum = backupWorkItem.Source.Checksum;
                    if (backupWorkItem.Target.Checksum == null)
                        backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
                    break;
                case BackupOperation.FileOuterHardlink:
                    HardLinkFile(backupWorkItem.FullName,
                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    // An outer hard link points outside the backup, so no checksum is carried for
                    // it.
                    backupWorkItem.Target.Checksum = null;
                    break;
                case BackupOperation.FileInnerSoftlink:
                    // In some cases we need more than one call to solve the issue.
                    if (FileNameComparer.CompareFileNames(backupWorkItem.SourcePath, backupWorkItem.TargetPath) < 0 ||
                        IsPushedBack)
                        SymLinkFile(backupWorkItem.FullName,
                            backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    else PushBackWorkItem(backupWorkItem);
                    break;
                case BackupOperation.FileInnerCopy:
                    backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName,
                        backupWorkItem.Source, backupWorkItem.TargetPath, null, -1));
                    // The source checksum overrides the one returned by the copy when present; the
                    // original variant is used when both are missing.
                    if (backupWorkItem.Source.Checksum != null)
                        backupWorkItem.Target.Checksum = backupWorkItem.Source.Checksum;
                    if (backupWorkItem.Target.Checksum == null)
                        backupWorkItem.Target.Checksum = backupWorkItem.FileVariant.OriginalFileInfo.Checksum;
                    break;
                case BackupOperation.FileOuterSoftlink:
                    SymLinkFile(backupWorkItem.FullName,
                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    break;
                case BackupOperation.ShredFile:
                    // Split files always generate checksums, and the shredded file info is written
                    // after the parts exist.
                    var shredFile = ShredFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source)
                        | CopyFileOptions.GenerateChecksum, true);
                    shredFile.CreateShreddedFileInfo();
                    break;
                case BackupOperation.ShreddedFileSync:
                    shredFile = SyncShredFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source)
                        | CopyFileOptions.GenerateChecksum, true);
                    shredFile.CreateShreddedFileInfo();
                    break;
                case BackupOperation.ShreddedFileRebuild:
                    RebuildShreddedFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source));
                    break;
                case BackupOperation.None:
                // Variant hard links need no action in this variant; the move variant handles
                // them.
                case BackupOperation.FileVariantHardlink:
                    break;
                default: // Not predicted operation, it is free of action
                    workTask.Revert();
                    break;
            }
        }

        #endregion AbstractWorkItemProcessor
    }
}
