/*
 * Runs the per-item steps of a hardlink backup: ProcessWorkItem sends each BackupWorkItem to
 * EnterDirectory, FinishDirectory or ProcessFile, and subclasses build those steps from the
 * file-operation helpers here. Every helper works through the container's FileSystem, logs the
 * operation and, where it takes time, passes a progress monitor from the hosting worker. When the
 * user cancels, a helper calls CheckCanContinue and rethrows. Other failures are wrapped in
 * BackupException, and CalculateErrorServerityForException later turns them into a severity. The
 * shredding helpers compare a file with earlier shredded versions and feed per-shred byte counts
 * into the worker's operation statistics through the two indicator callbacks at the end.
 */
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Worker.Error;
using GardeNo.Worker.WorkItem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem {
    /// <summary>
    /// Subclasses supply the three abstract steps and may narrow CanProcessWorkItem or change
    /// TargetFileAccess. They inherit the Worker, WorkItemContainer, Logger and ErrorProtocol that
    /// every helper below relies on.
    /// </summary>
    public abstract class BackupWorkItemProcessor : WorkItemProcessor<BackupWorkItemContainer, BackupWorkItem> {
        /// <summary>
        /// Reads the entering or finishing phase from the worker, but only when it is a
        /// BackupWorkItemProcessorWorker. Under any other worker this is false, so ProcessWorkItem
        /// sends directories to FinishDirectory.
        /// </summary>
        public bool IsEnteringDirectory
        {
            get { return (Worker is BackupWorkItemProcessorWorker) && ((BackupWorkItemProcessorWorker)Worker).IsEnteringDirectory; }
        }

        /// <summary>
        /// Reports whether the worker marks its current item as pushed back.
        /// </summary>
        public bool IsPushedBack
        {
            get { return Worker.CurrentIsPushedBack; }
        }

        /// <summary>
        /// Gets a monitor from a BackupWorkItemProcessorWorker and returns null under any other
        /// worker. The helpers wrap the result in using, which C# allows with null, so those calls
        /// pass a null monitor to FileSystem. The default work of -1 is forwarded unchanged.
        /// </summary>
        protected IProgressMonitor CreateProgressMonitor(long work = -1)
        {
            if (Worker is BackupWorkItemProcessorWorker)
                return ((BackupWorkItemProcessorWorker)Worker).CreateProgressMonitor(work);
            else
                return null;
        }

        /// <summary>
        /// Shared file-system access from the container. All copy, move, link, delete and shred
        /// calls go through it.
        /// </summary>
        protected FileSystem FileSystem
        {
            get { return WorkItemContainer.FileSystem; }
        }

        /// <summary>The role of the worker this processor runs in, for error locations.</summary>
        protected string Role => Worker.ParentRole;

        /// <summary>
        /// Defaults to FileSystem. A subclass can override it to give the shred, sync and rebuild
        /// helpers a different target access while source reads still use FileSystem.
        /// </summary>
        protected virtual IFileAccessBasic TargetFileAccess
        {
            get { return FileSystem; }
        }

        /// <summary>
        /// Queues the item again in the container, keyed by its SourcePath. A null item fails the
        /// argument check before anything is queued.
        /// </summary>
        public void PushBackWorkItem(BackupWorkItem workItem)
        {
            ArgumentChecker.CheckNotNull(workItem, "workItem");
            WorkItemContainer.PushBackWorkItem(workItem.SourcePath, workItem);
        }

        /// <summary>
        /// Filtering hook. When it returns false, ProcessWorkItem drops the item without calling
        /// any step and without recording an error.
        /// </summary>
        protected virtual bool CanProcessWorkItem(BackupWorkItem workItem)
        {
            return true;
        }

        /// <summary>
        /// Dispatch is by target type, not source type.
        /// </summary>
        protected override void ProcessWorkItem(BackupWorkItem workItem)
        {
            if (CanProcessWorkItem(workItem)) {
                // A directory target goes to EnterDirectory or FinishDirectory depending on the
                // worker's phase. Any other target type, links included, goes to ProcessFile.
                if (workItem.Target.FileType.IsDirectory())
                    if (IsEnteringDirectory)
                        EnterDirectory(workItem);
                    else
                        FinishDirectory(workItem);
                else
                    ProcessFile(workItem);
            }
        }

        protected abstract void EnterDirectory(BackupWorkItem backupWorkItem);
        protected abstract void FinishDirectory(BackupWorkItem backupWorkItem);
        protected abstract void ProcessFile(BackupWorkItem backupWorkItem);

        /// <summary>
        /// Convenience overload that takes the display name, source, target path and original path
        /// from the work item.
        /// </summary>
        protected IFileInfo CopyFile(BackupWorkItem backupWorkItem, CopyFileOptions copyFileOptions)
        {
            return CopyFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath, backupWorkItem.OriginalPath, copyFileOptions);
        }

        /// <summary>
        /// Copies source.FilePath to targetPath and returns a new file info for the target.
        /// originalPath is used only in warning and error reports and falls back to the source path
        /// when null.
        /// </summary>
        protected IFileInfo CopyFile(string name, IFileInfo source, string targetPath, string originalPath, CopyFileOptions copyFileOptions, long work = -1)
        {
            ArgumentChecker.CheckNotNull(source, "source");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            if (originalPath == null)
                originalPath = source.FilePath;

            // The size is written in byte units, with the boolean passed through to
            // ByteUnitConverter.
            Logger.Message(BackupMessages.ProcessCopyFile, "Copying file {0} to {1} ({2})", source.FilePath, targetPath, ByteUnitConverter.ConvertByteToByteUnitString(source.Length, true));
            try {
                CopyResult copyResult;
                using (var progressMonitor = this.CreateProgressMonitor(work))
                {
                    copyResult = FileSystem.CopyFile(source.FilePath, targetPath, copyFileOptions, progressMonitor);
                }
                // The checksum from the copy is written onto the caller's source info before
                // CopyTo, so the info returned below is derived from a source that already has it.
                source.Checksum = copyResult.Checksum;

                // Warnings do not fail the copy. Each one is recorded as a separate
                // BackupException warning, and the copy still returns normally.
                if (copyResult.Warnings != null && copyResult.Warnings.Length > 0) {
                    foreach (Exception warning in copyResult.Warnings) {
                        this.ErrorProtocol.AddWarning(BackupException.Create("Unable to copy file", name, originalPath, targetPath, null, warning));
                    }
                }

                // The result is retyped as a plain File located at targetPath.
                return source.CopyTo(FileType.File, targetPath);
            }
            catch (UserCanceledException) {
                // Cancellation is logged and then passed to CheckCanContinue before it is
                // rethrown, so the worker's own cancel handling runs first.
                Logger.Message(BackupMessages.ProcessCopyFile, "Copying file {0} to {1} was canceled.", source.FilePath, targetPath);
                this.CheckCanContinue();
                throw;
            }
            catch (FileNotFoundException fnfe) {
                // A missing source is rethrown unwrapped, so callers can tell it apart from other
                // copy failures, which arrive as BackupException.
                throw;
            }
            catch (Exception e) {
                // Every other failure is wrapped together with the name, paths and copy options
                // for the error protocol.
                throw BackupException.Create("Unable to copy file", name, originalPath, targetPath, copyFileOptions, e);
            }
        }

        /// <summary>
        /// Moves a file with progress. Unlike CopyFile, a FileNotFoundException is wrapped here
        /// like any other failure. Only cancellation passes through unwrapped.
        /// </summary>
        protected void MoveFile(string name, string sourcePath, string targetPath, long work = -1)
        {
            Logger.Message(BackupMessages.ProcessMoveFile, "Moving file {0} to {1}", sourcePath, targetPath);
            try {
                using (var progressMonitor = this.CreateProgressMonitor(work))
                {
                    FileSystem.MoveFile(sourcePath, targetPath, progressMonitor);
                }
            }
            catch (UserCanceledException) {
                this.CheckCanContinue();
                throw;
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to move file", name, sourcePath, targetPath, false, e);
            }
        }

        /// <summary>
        /// Creates a hardlink at targetPath that points to sourcePath. By default an existing
        /// target is overwritten.
        /// </summary>
        protected void HardLinkFile(string name, string sourcePath, string targetPath, bool overwrite = true)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            // The hardlink capability is checked on the backup set's target directory, not on
            // targetPath itself. The exception thrown here is outside the try, so it is not
            // wrapped a second time, and its location is the root of targetPath.
            if (FileSystem.GetFileSystemCapabilities(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, false).IsUnsupported(GardeNo.IO.FileAccess.FileSystemCapability.Hardlinks)) {
                throw BackupException.Create("Hardlinks are not supported by target file system", name, sourcePath, PathUtilities.GetRootPath(targetPath), null);
            }

            try {
                Logger.Message(BackupMessages.ProcessLinkFile, "Linking file {0} to {1}", sourcePath, targetPath);
                // The catch below wraps any failure here with FileType.Link.
                FileSystem.CreateHardlink(sourcePath, targetPath, overwrite);
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to link file", name, sourcePath, targetPath, FileType.Link, e);
            }
        }

        /// <summary>
        /// Same capability check and wrapping as HardLinkFile, but for file symlinks, and overwrite
        /// must be passed explicitly.
        /// </summary>
        protected void SymLinkFile(string name, string sourcePath, string targetPath, bool overwrite)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            if (FileSystem.GetFileSystemCapabilities(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, false).IsUnsupported(GardeNo.IO.FileAccess.FileSystemCapability.Symlinks)) {
                throw BackupException.Create("Symlinks are not supported by target file system", name, sourcePath, PathUtilities.GetRootPath(targetPath), null);
            }

            try {
                Logger.Message(BackupMessages.ProcessLinkFile, "Linking file {0} to {1}", sourcePath, targetPath);
                // false creates a file symlink. LinkDirectory passes true for a directory symlink.
                FileSystem.CreateSymbolicLink(sourcePath, targetPath, false, overwrite);
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to link file", name, sourcePath, targetPath, FileType.SymLink, e);
            }
        }

        /// <summary>
        /// Deletes a single file. A target that is already gone, because the file or its directory
        /// is missing, counts as success, so repeating the call is harmless.
        /// </summary>
        protected void DeleteFile(string name, string targetPath, long work = -1)
        {
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");
            try {
                Logger.Message(BackupMessages.ProcessDeleteFile, "Deleting file {0}", targetPath);
                // The progress monitor is disposed before any catch runs, including the cancel
                // path.
                using (var progressMonitor = this.CreateProgressMonitor(work))
                {
                    FileSystem.DeleteFile(targetPath, progressMonitor);
                }
            }
            catch (UserCanceledException) {
                // Cancellation is not swallowed like a missing target: it is logged, checked and
                // rethrown.
                Logger.Message(BackupMessages.ProcessDeleteFile, "Deleting file was canceled: {0}", targetPath);
                this.CheckCanContinue();
                throw;
            }
            catch (System.IO.DirectoryNotFoundException dnfe) {
                //do nothing cause file not exist
            }
            catch (System.IO.FileNotFoundException fnfe) {
                //do nothing cause file not exist
            }
            catch (Exception e) {
                // Any other failure is wrapped with no source path, since a delete has only a
                // target.
                throw BackupException.Create("Unable to delete file", name, null, targetPath, e);
            }
        }

        /// <summary>
        /// Deletes a directory, recursively if requested. As in DeleteFile, a target that is
        /// already missing is ignored.
        /// </summary>
        protected void DeleteDirectory(string name, string targetPath, bool recursive, string logMessage = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");
            try {
                // A custom logMessage is a format string that gets targetPath as {0} and name as
                // {1}. For example, "Removing {1} at {0}" logs the item name and then the path.
                if (logMessage == null)
                    Logger.Message(BackupMessages.ProcessDeleteDirectory, "Deleting directory {0}", targetPath);
                else
                    Logger.Message(BackupMessages.ProcessDeleteDirectory, logMessage, targetPath, name);

                using (var progressMonitor = this.CreateProgressMonitor(work))
                {
                    FileSystem.DeleteDirectory(targetPath, recursive, progressMonitor);
                }
            }
            catch (UserCanceledException) {
                // Same cancel handling as the other helpers: log, CheckCanContinue, rethrow.
                Logger.Message(BackupMessages.ProcessDeleteDirectory, "Deleting directory was canceled: {0}", targetPath);
                this.CheckCanContinue();
                throw;
            }
            catch (System.IO.DirectoryNotFoundException dnfe) {
                //do nothing cause directory not exist
            }
            catch (System.IO.FileNotFoundException fnfe) {
                //do nothing cause file not exist
            }
            catch (Exception e) {
                // Failures other than cancel or a missing target are wrapped with the item name
                // and target path.
                throw BackupException.Create("Unable to delete directory", name, null, targetPath, e);
            }
        }

        /// <summary>
        /// Creates a directory with no capability check. Every failure is wrapped as a
        /// BackupException.
        /// </summary>
        protected void CreateDirectory(string name, string targetPath)
        {
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");
            try {
                Logger.Message(BackupMessages.ProcessCreateDirectory, "Creating directory {0}", targetPath);
                FileSystem.CreateDirectory(targetPath);
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to create directory", name, null, targetPath, e);
            }
        }

        /// <summary>
        /// Creates a directory symlink. It needs the same Symlinks capability as SymLinkFile,
        /// checked on the backup set's target directory.
        /// </summary>
        protected void LinkDirectory(string name, string sourcePath, string targetPath, bool overwrite)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            if (FileSystem.GetFileSystemCapabilities(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, false).IsUnsupported(GardeNo.IO.FileAccess.FileSystemCapability.Symlinks)) {
                throw BackupException.Create("Symlinks are not supported by target file system", name, sourcePath, PathUtilities.GetRootPath(targetPath), null);
            }
            try {
                Logger.Message(BackupMessages.ProcessLinkDirectory, "Linking directory {0} to {1}", sourcePath, targetPath);
                // true selects a directory link, not the file link made by SymLinkFile.
                FileSystem.CreateSymbolicLink(sourcePath, targetPath, true, overwrite);
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to create directory link", name, sourcePath, targetPath, e);
            }
        }

        /// <summary>
        /// Creates a junction point, which needs the separate Junctions capability. It logs under
        /// the same context and message as LinkDirectory, so the two look the same in the log.
        /// </summary>
        protected void CreateJunction(string name, string sourcePath, string targetPath, bool overwrite)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            if (FileSystem.GetFileSystemCapabilities(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, false).IsUnsupported(GardeNo.IO.FileAccess.FileSystemCapability.Junctions)) {
                throw BackupException.Create("Junctions (Reparsepoints) are not supported by target file system", name, sourcePath, PathUtilities.GetRootPath(targetPath), null);
            }
            try {
                Logger.Message(BackupMessages.ProcessLinkDirectory, "Linking directory {0} to {1}", sourcePath, targetPath);
                FileSystem.CreateJunctionPoint(sourcePath, targetPath, overwrite);
            }
            catch (Exception e) {
                throw BackupException.Create("Unable to create directory junction", name, sourcePath, targetPath, null, e);
            }
        }

        /// <summary>
        /// Turns failures into severities for the worker's error handling. Only BackupException
        /// gets special rules, and every other exception goes straight to the base rules.
        /// </summary>
        protected override ErrorSeverity CalculateErrorServerityForException(Exception exception, BackupWorkItem workItem, string location = null)
        {
            if (exception is BackupException) {
                BackupException be = (BackupException)exception;
                // This check comes first, so a BackupException marked as a default warning is
                // Information even when its inner exception is disk-full or out-of-memory.
                if (be.IsDefaultWarning) {
                    return ErrorSeverity.Information;
                }
                // Matches only when the wrapped cause is an IOException carrying this code.
                // Another IOException falls through to the base rules.
                if (be.InnerException is IOException && be.InnerExceptionErrorCode == 112) {
                    // 112 = ERROR_DISK_FULL
                    return ErrorSeverity.Critical;
                }
                // Running out of memory is also raised to Critical so processing does not simply
                // continue past it.
                if (be.InnerException is OutOfMemoryException) {
                    return ErrorSeverity.Critical;
                }
            }
            return base.CalculateErrorServerityForException(exception, workItem, location);
        }

        /// <summary>
        /// Shreds the work item's source, comparing it with the shredded versions already known for
        /// this file. The candidates come from the file variant's window set by the calculator's
        /// VariantStartIndex and VariantIndexLength, keeping only non-null ShreddedFile entries.
        /// </summary>
        protected ShreddedFile ShredFile(BackupWorkItem backupWorkItem, CopyFileOptions copyFileOptions, bool persistShreddedFile = true, string shredsTargetDir = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");

            // Where and Select are deferred. The shred-files are read only when the inner
            // ShredFile calls ToArray inside its try, so a read failure there is reported as
            // "Unable to copy file".
            IEnumerable<IFileInfo> fileInfos = backupWorkItem.FileVariant.GetFileInfos(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex, WorkItemContainer.BackupWorkItemCalculator.VariantIndexLength).Where(e => e != null && e.FileType == FileType.ShreddedFile);
            IEnumerable<IShreddedFile> shredFiles = fileInfos.Select(e => {
                // A shredded view already attached to the file info is reused. Otherwise the
                // shred-file is read from disk, with timing logged.
                IShreddedFile s = e.GetExtended<IShreddedFile>();
                if (s == null) {
                    using (Logger.LogTiming("read existing shred-file {0}", e.FilePath)) {
                        s = ShreddedFile.Read(e.FilePath, FileSystem);
                    }
                }
                // An entry that cannot be read as a shredded file comes back null and is dropped
                // by the next Where, so it is simply not compared.
                return s;
            }).Where(e => e != null);
            return ShredFile(backupWorkItem, shredFiles, copyFileOptions, persistShreddedFile, shredsTargetDir, work);
        }

        /// <summary>
        /// Shreds against a given comparison set, then replaces the work item's target with the
        /// info of the new shredded file so later steps see the shredded form.
        /// </summary>
        protected ShreddedFile ShredFile(BackupWorkItem backupWorkItem, IEnumerable<IShreddedFile> compareto, CopyFileOptions copyFileOptions, bool persistShreddedFile = true, string shredsTargetDir = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");

            ShreddedFile result = ShredFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath, compareto, copyFileOptions, persistShreddedFile, shredsTargetDir, work);
            backupWorkItem.UpdateTarget(result.CreateShreddedFileInfo());
            return result;
        }

        /// <summary>
        /// Core shredding routine behind both ShredFile overloads and the fallback in
        /// SyncShredFile. It does not touch the work item.
        /// </summary>
        protected ShreddedFile ShredFile(string fullName, IFileInfo source, string targetPath, IEnumerable<IShreddedFile> compareto, CopyFileOptions copyFileOptions, bool persistShreddedFile = true, string shredsTargetDir = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(fullName, "fullName");
            ArgumentChecker.CheckNotNull(source, "source");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");
            ArgumentChecker.CheckNotNull(compareto, "compareto");

            // The shred count comes from the source length and is used only in the log line. The
            // helper does its own split.
            long shreds = ShreddedFile.GetShredCount(source.Length);
            this.Logger.Message(BackupMessages.ProcessShredFile, "Shredding file {0} to {1} into {2} shreds ({3})", source.FilePath, targetPath, shreds, ByteUnitConverter.ConvertByteToByteUnitString(source.Length, true));
            // The timing entry is logged at Debug and tagged with the shred context. On success
            // its message is replaced below with the shred breakdown.
            using (ITimingLogger tl = this.Logger.LogTiming(LogLevel.Debug, "shredded file {0}", targetPath)) {
                tl.Context = BackupMessages.ProcessShredFile;
                try {
                    using (var progressMonitor = this.CreateProgressMonitor(work))
                    {
                        // The candidates are materialised here with ToArray.
                        // copyOperationIndicator receives each shred's origin so shared and
                        // duplicate blocks are counted apart from raw reads. Reads go through
                        // FileSystem and writes through TargetFileAccess.
                        ShreddedFile result = ShreddedFileHelper.ShredFile(source.FilePath, compareto.ToArray(), targetPath, shredsTargetDir, copyFileOptions, persistShreddedFile, progressMonitor, copyOperationIndicator, FileSystem, TargetFileAccess);
                        // The recorded counts split the shreds into single, duplicate and shared.
                        // For example, 10 shreds might be logged as single=6, duplicate=1,
                        // shared=3.
                        tl.SetMessage("shredded file {0} -> read {1} (single={2}|duplicate={3}|shared={4}) shreds", targetPath, result.ShredsCount, result.SingleShredsCount, result.DuplicateShredsCount, result.SharedShredsCount);
                        return result;
                    }
                }
                catch (UserCanceledException) {
                    this.Logger.Message(BackupMessages.ProcessShredFile, "Shredding file {0} to {1} was canceled.", source.FilePath, targetPath);
                    this.CheckCanContinue();
                    throw;
                }
                catch (FileNotFoundException fnfe) {
                    // A missing source passes through unwrapped, as in CopyFile.
                    throw;
                }
                catch (Exception ex) {
                    // The wrapped error uses the copy wording and the source path, because
                    // shredding replaces a plain copy.
                    throw BackupException.Create("Unable to copy file", fullName, source.FilePath, targetPath, copyFileOptions, ex);
                }
            }
        }

        /// <summary>
        /// Like the first ShredFile overload, but it also adds a shredded file already present at
        /// the target, so shreds that are there can be reused in the sync.
        /// </summary>
        protected ShreddedFile SyncShredFile(BackupWorkItem backupWorkItem, CopyFileOptions copyFileOptions, bool persistShreddedFile = true, string shredsTargetDir = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");

            IEnumerable<IFileInfo> fileInfos = backupWorkItem.FileVariant.GetFileInfos(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex, WorkItemContainer.BackupWorkItemCalculator.VariantIndexLength).Where(e => e != null && e.FileType == FileType.ShreddedFile);
            IEnumerable<IShreddedFile> shredFiles = fileInfos.Select(e => {
                IShreddedFile s = e.GetExtended<IShreddedFile>();
                if (s == null) {
                    using (Logger.LogTiming("read existing shred-file {0}", e.FilePath)) {
                        s = ShreddedFile.Read(e.FilePath, FileSystem);
                    }
                }
                return s;
            }).Where(e => e != null);
            // Existence is tested on the shred-file path derived from TargetPath, while Read is
            // given TargetPath itself. A read that returns null adds nothing.
            if (this.FileSystem.FileExists(ShreddedFile.GetShreddedFilePath(backupWorkItem.TargetPath))) {
                ShreddedFile existingShreddedFile = ShreddedFile.Read(backupWorkItem.TargetPath, this.FileSystem);
                if (existingShreddedFile != null) {
                    // Concat keeps the sequence deferred. The target's shred-file comes after the
                    // variant candidates.
                    shredFiles = shredFiles.Concat(new IShreddedFile[] { existingShreddedFile });
                }
            }
            return SyncShredFile(backupWorkItem, shredFiles, copyFileOptions, persistShreddedFile, shredsTargetDir, work);
        }

        /// <summary>
        /// Syncs by comparing the source's own shred list against compareto, instead of reading the
        /// source file's bytes.
        /// </summary>
        protected ShreddedFile SyncShredFile(BackupWorkItem backupWorkItem, IEnumerable<IShreddedFile> compareto, CopyFileOptions copyFileOptions, bool persistShreddedFile = true, string shredsTargetDir = null, long work = -1)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");
            ArgumentChecker.CheckNotNull(compareto, "compareto");

            // The source's shredded view is taken from the info if attached, otherwise read from
            // the source path.
            IShreddedFile compareSource = backupWorkItem.Source.GetExtended<IShreddedFile>();
            if (compareSource == null) {
                using (ITimingLogger tl = Logger.LogTiming("read existing shred-file {0}", backupWorkItem.Source.FilePath)) {
                    compareSource = ShreddedFile.Read(backupWorkItem.Source.FilePath, FileSystem);
                    if (compareSource == null) {
                        // A failed read cancels the timing entry, so no timing is logged for a
                        // shred-file that was never read.
                        tl.Cancel();
                    }
                }
            }
            // Without a readable source shred list, or when that list is version 1.1, this falls
            // back to a full shred of the original file. That fallback always persists its
            // shredded file, whatever persistShreddedFile says.
            if (compareSource == null || compareSource.Version.Equals(ShreddedFile.VERSION_1_1)) {
                return ShredFile(backupWorkItem.FullName, backupWorkItem.Original, backupWorkItem.TargetPath, compareto, copyFileOptions, true, shredsTargetDir, work);
            }

            // Both the shred count and the size here come from the source's shred list, not from a
            // file length.
            this.Logger.Message(BackupMessages.ProcessShredFile, "Syncing file {0} to {1} with {2} shreds ({3})", backupWorkItem.SourcePath, backupWorkItem.TargetPath, compareSource.ShredsCount, ByteUnitConverter.ConvertByteToByteUnitString(compareSource.Length, true));
            using (ITimingLogger tl = this.Logger.LogTiming(LogLevel.Debug, "synced file {0}", backupWorkItem.TargetPath)) {
                tl.Context = BackupMessages.ProcessShredFile;
                try {
                    using (var progressMonitor = this.CreateProgressMonitor(work))
                    {
                        // The inner-files filter comes from the calculator for the item's
                        // BaseEntry and is passed along with the same indicator and target access
                        // as ShredFile.
                        ShreddedFile result = ShreddedFileHelper.SyncShreddedFile(compareSource, compareto.ToArray(), backupWorkItem.TargetPath, shredsTargetDir, copyFileOptions, persistShreddedFile, this.WorkItemContainer.BackupWorkItemCalculator.CreateInnerFilesFilter(backupWorkItem.BaseEntry), progressMonitor, copyOperationIndicator, FileSystem, TargetFileAccess);
                        tl.SetMessage("synced file {0} -> read {1} (single={2}|duplicate={3}|shared={4}) shreds", backupWorkItem.TargetPath, result.ShredsCount, result.SingleShredsCount, result.DuplicateShredsCount, result.SharedShredsCount);
                        // Only after a successful sync is the target replaced with the new
                        // shredded file info. On an exception the work item keeps its previous
                        // target.
                        backupWorkItem.UpdateTarget(result.CreateShreddedFileInfo());
                        return result;
                    }
                }
                catch (UserCanceledException) {
                    this.Logger.Message(BackupMessages.ProcessShredFile, "Shredding file {0} to {1} was canceled.", backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    this.CheckCanContinue();
                    throw;
                }
                catch (FileNotFoundException fnfe) {
                    throw;
                }
                catch (Exception ex) {
                    // Errors name the original path, not the source shred-file.
                    throw BackupException.Create("Unable to copy file", backupWorkItem.FullName, backupWorkItem.OriginalPath, backupWorkItem.TargetPath, copyFileOptions, ex);
                }
            }
        }

        /// <summary>
        /// Rebuilds a plain file from the work item's shredded source, either at TargetPath or into
        /// a stream the caller supplies. The source must have type ShreddedFile, or the argument
        /// check fails before any logging.
        /// </summary>
        protected IShreddedFile RebuildShreddedFile(BackupWorkItem backupWorkItem, CopyFileOptions copyFileOptions, Stream targetStream = null, long work = -1)
        {
            IFileInfo source = backupWorkItem.Source;
            String sourcePath = backupWorkItem.Source.FilePath;

            ArgumentChecker.CheckTrue(source.FileType == FileType.ShreddedFile, "source not a valid file");

            using (ITimingLogger tl = this.Logger.LogTiming(LogLevel.Debug, "rebuilt file {0}", backupWorkItem.TargetPath)) {
                tl.Context = BackupMessages.ProcessShredFile;
                try {
                    using (var progressMonitor = this.CreateProgressMonitor(work))
                    {
                        long shreds = ShreddedFile.GetShredCount(source.Length);
                        this.Logger.Message(BackupMessages.ProcessShredFile, "Rebuilding shredded file {0} to {1} ({2} shreds - {3})", sourcePath, backupWorkItem.TargetPath, shreds, ByteUnitConverter.ConvertByteToByteUnitString(source.Length, true));
                        // A shred-file that is missing or cannot be read becomes a
                        // FileNotFoundException, which the catch below passes through unwrapped.
                        ShreddedFile shreddedFile = ShreddedFile.Read(sourcePath, FileSystem);
                        if (shreddedFile == null) {
                            throw new FileNotFoundException("source shred-file not found or unsupported.");
                        }

                        IEnumerable<Exception> copyResult;
                        // When writing into the caller's stream, TargetPath is still passed but no
                        // per-shred warnings are collected.
                        if (targetStream != null) {
                            ShreddedFileHelper.RebuildFileTo(shreddedFile, targetStream, backupWorkItem.TargetPath, copyFileOptions, progressMonitor, rebuildOperationIndicator, FileSystem, TargetFileAccess);
                        }
                        else {
                            // When writing to disk, each exception the helper returns is recorded
                            // as a warning and the rebuild continues.
                            copyResult = ShreddedFileHelper.RebuildFileTo(shreddedFile, backupWorkItem.TargetPath, copyFileOptions, progressMonitor, rebuildOperationIndicator, FileSystem, TargetFileAccess);
                            if (copyResult != null) {
                                foreach (var x in copyResult) {
                                    this.ErrorProtocol.AddWarning(BackupException.Create("Unable to copy file", backupWorkItem.FullName, sourcePath, backupWorkItem.TargetPath, null, x));
                                }
                            }
                        }
                        tl.SetMessage("rebuilt file {0} from ({1} total|{2} duplicate|{3} shared) shreds", backupWorkItem.TargetPath, shreddedFile.ShredsCount, shreddedFile.DuplicateShredsCount, shreddedFile.SharedShredsCount);

                        tl.SetMessage("saved shreddedFile {0} ({1} shreds)", backupWorkItem.TargetPath, shreddedFile.ShredsCount);
                        // The new target info is copied from the previous target, retyped as File
                        // and given the checksum stored in the shred-file, not one computed from
                        // the rebuilt bytes.
                        IFileInfo targetShredFileInfo = backupWorkItem.Target.CopyTo(FileType.File, backupWorkItem.TargetPath);
                        targetShredFileInfo.Checksum = shreddedFile.Checksum;
                        backupWorkItem.UpdateTarget(targetShredFileInfo);
                        return shreddedFile;
                    }
                }
                catch (UserCanceledException) {
                    // The cancel message names the work item's SourcePath, while the start message
                    // named the shred-file path.
                    this.Logger.Message(BackupMessages.ProcessShredFile, "Rebuilding shredded file {0} to {1} was canceled.", backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    this.CheckCanContinue();
                    throw;
                }
                catch (FileNotFoundException fnfe) {
                    throw;
                }
                catch (Exception ex) {
                    // Unexpected failures are wrapped with the original path, matching
                    // SyncShredFile.
                    throw BackupException.Create("Unable to copy file", backupWorkItem.FullName, backupWorkItem.OriginalPath, backupWorkItem.TargetPath, copyFileOptions, ex);
                }
            }
        }

        /// <summary>
        /// Statistics callback for rebuilds. Each shred's data is read back whatever its origin, so
        /// all four listed origins count as raw read blocks, by shred length and time range.
        /// </summary>
        private void rebuildOperationIndicator(FileShred shred, DateRange timecheck)
        {
            String tag = null;
            switch (shred.Origin) {
                case ShredOrigin.Single:
                case ShredOrigin.Shared:
                case ShredOrigin.Duplicate:
                case ShredOrigin.SharedDuplicate:
                    tag = BackupWorkerStatus.OPERATION_TAG_RAWREADBLOCKS;
                    break;
            }
            this.WorkerStatus.OperationStatistics.AddElement(tag, shred.Length, timecheck);
        }

        /// <summary>
        /// Statistics callback for shredding and syncing. Single shreds count as raw reads, shared
        /// shreds as shared blocks, and duplicate or shared-duplicate shreds as duplicated blocks.
        /// For example, a 4096-byte shared shred adds 4096 bytes under the shared tag.
        /// </summary>
        private void copyOperationIndicator(FileShred shred, DateRange timecheck)
        {
            String tag = null;
            switch (shred.Origin) {
                case ShredOrigin.Single:
                    tag = BackupWorkerStatus.OPERATION_TAG_RAWREADBLOCKS;
                    break;
                case ShredOrigin.Shared:
                    tag = BackupWorkerStatus.OPERATION_TAG_SHAREDBLOCKS;
                    break;
                case ShredOrigin.Duplicate:
                case ShredOrigin.SharedDuplicate:
                    tag = BackupWorkerStatus.OPERATION_TAG_DUPLICATEDBLOCKS;
                    break;
            }
            this.WorkerStatus.OperationStatistics.AddElement(tag, shred.Length, timecheck);
        }
    }
}
