/*
 * Backs up work items into a data store of file versions kept under the target root, then
 * hard-links each stored version into the current backup set directory. Link and directory
 * operations are also written to a bash script and a batch script so the set's links can be
 * recreated later. InitializeWork opens both scripts and creates the DataStore. EnterDirectory,
 * ProcessFile and FinishDirectory then dispatch on each work item's operation, and FinishWork adds
 * the latest-set junction on success and closes the scripts and the store. The LinkBackupSet flag
 * decides whether links are really made on disk or only written to the scripts, and most link
 * failures become warnings rather than errors.
 */
using System;
using System.IO;
using System.Text;

using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.FileInfo;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.IO.Access;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Worker.Progress;


namespace GardeNo.HardlinkBackup.Engine.Workers.Backup {

    /// <summary>
    /// Target file access comes from the data store, so shred descriptions and restore files go
    /// through the store's file access. The store only exists between InitializeWork and
    /// FinishWork.
    /// </summary>
    public class DataStoreBackupWorkItemProcessor : AbstractFileBackupWorkItemProcessor {

        /// <summary>
        /// Compared with BackupException.InnerExceptionErrorCode in BackupExceptionHandler to send
        /// a failed item to the file-not-found recovery path.
        /// </summary>
        private const int ErrorFileCorrupt = 1392;

        /// <summary>
        /// Matched together with an inner IOException in BackupExceptionHandler to pick the relink
        /// recovery in ReactOnIncorrectFunctionException.
        /// </summary>
        private const int ErrorTooManyLinks = 1142;

        /// <summary>
        /// Each command goes to both writers. Index 0 must be the Unix shell writer and index 1 the
        /// batch writer, because InitializeWork and FinishWork cast by position.
        /// </summary>
        private readonly DispatchCommandFileWriter<ShellCommands> linkScript;

        /// <summary>
        /// When false, directories and links are not created on disk, but the commands for them are
        /// still written to the link scripts. The constructor sets it to true.
        /// </summary>
        private bool linkBackupSet;

        /// <summary>
        /// Name of a junction created under the backup target directory that points at this backup
        /// set. A null or whitespace value skips creating it.
        /// </summary>
        private string latestBackupSetLinkName;

        /// <summary>
        /// Created in InitializeWork and disposed and set to null in FinishWork, so any member that
        /// uses it outside that window meets a null reference.
        /// </summary>
        private DataStore dataStore;


        public DataStoreBackupWorkItemProcessor()
        {
            // The argument order fixes the indices that InitializeWork and FinishWork rely on.
            linkScript = new DispatchCommandFileWriter<ShellCommands>(new UnixShellCommandFileWriter(),
                new BatchCommandFileWriter());
            linkBackupSet = true;
        }

        public ICommandFileWriter<ShellCommands> LinkScript {
            get {
                return linkScript;
            }
        }

        public string LatestBackupSetLinkName {
            get {
                return latestBackupSetLinkName;
            }
            set {
                latestBackupSetLinkName = value;
            }
        }

        public bool LinkBackupSet {
            get {
                return linkBackupSet;
            }
            set {
                linkBackupSet = value;
            }
        }

        protected override IFileAccessBasic TargetFileAccess {
            get {
                return dataStore.FileAccess;
            }
        }

        /// <summary>
        /// Ignores shreddedTargetDirectory: shreds always go to the store directory derived from
        /// the item's full name.
        /// </summary>
        protected override string CalcShredsTargetDirectoryFor(string fullName, string shreddedTargetDirectory)
        {
            return dataStore.GetShredsDirectoryOfName(fullName);
        }

        /// <summary>
        /// Only items in the Copy state add to the total work, so directory and link items do not
        /// count toward the progress total.
        /// </summary>
        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            if(workItem.WorkItemState == ItemState.Copy) {
                ProgressCalculator.AddTotalWork(workItem.Operation, workItem.TotalWork);
            }
        }

        protected override void InitializeWork()
        {
            // The base initialization runs first, before the scripts are opened and the store is
            // built.
            base.InitializeWork();
            UnixShellCommandFileWriter shellCommandFileWriter = (UnixShellCommandFileWriter)linkScript[0];
            // FileMode.Create truncates any existing script in the backup set directory. The shell
            // script is written as UTF-8, while the batch script uses Encoding.Default.
            shellCommandFileWriter.OpenFile(FileSystem.Open(PathUtilities.CombinePaths(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory,
                "7z-hardlink.sh"), FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8);
            shellCommandFileWriter.RootDirectory = WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
            BatchCommandFileWriter batchCommandFileWriter = (BatchCommandFileWriter)linkScript[1];
            batchCommandFileWriter.OpenFile(FileSystem.Open(PathUtilities.CombinePaths(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory,
                "002_7z-hardlink.cmd"), FileMode.Create, FileAccess.Write, FileShare.None), Encoding.Default);
            batchCommandFileWriter.RootDirectory = WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
            // Written to both scripts before any other command. When run, it echoes a bash shebang
            // into 002_7z-softlink.sh inside the folder named after the backup set.
            linkScript.WriteCommand(ShellCommands.Plain,
                string.Format("echo \"#!/bin/bash\" > \"{0}/002_7z-softlink.sh\"", WorkItemContainer.BackupTarget.TargetBackupSetName));
            // The store is rooted at the backup target directory, not at the set directory, so
            // versions can be shared by several backup sets.
            dataStore = new DataStore(WorkItemContainer.BackupTarget.TargetDirectory, FileSystem, null);
        }        

        protected override void EnterDirectory(BackupWorkItem backupWorkItem, WorkTask workTask)
        {
            // Any operation without a case reverts its work task, which undoes its progress
            // recording.
            switch(backupWorkItem.Operation) {
                default: 
                    workTask.Revert();
                    break;
                case BackupOperation.None:
                    break;
                case BackupOperation.DirectoryCreate:
                    // The directory goes into the scripts even when LinkBackupSet is false; only
                    // the real creation depends on the flag.
                    linkScript.WriteCommand(ShellCommands.OutputLine, backupWorkItem.TargetPath);
                    if(linkBackupSet) {
                        CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
                    }
                    break;
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                    linkScript.WriteCommand(ShellCommands.OutputJunctionDirectory, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if(linkBackupSet) {
                        // The link is made now for outer junctions, when the source path sorts
                        // before the target path, or when the item comes back after a push-back.
                        // For example, a source "a" and target "b" compare below zero and are
                        // linked at once, while a source "c" and target "b" are deferred.
                        if(backupWorkItem.Operation == BackupOperation.DirectoryOuterJunction ||
                            FileIterator.FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 ||
                            IsPushedBack) {
                            try {
                                CreateJunction(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            } catch(BackupException e) {
                                if(e.ErrorCode.Equals(BackupExceptionCodes.PathNotFound) ||
                                   e.ErrorCode.Equals(BackupExceptionCodes.HardlinkCreationFailed)) {
                                    // path not found may happen when the target path is too long (> 260) (7z is able to create this path with a prefix)
                                    // shadow paths (from previous backups) throw harlink creation error
                                    ErrorProtocol.AddWarning(BackupException.Create(BackupExceptionCodes.JunctionCreationFailed, backupWorkItem.FullName,
                                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, e));
                                } else {
                                    throw;
                                }
                            }
                        } else {
                            // The item is deferred and handled again later, when IsPushedBack lets
                            // it pass the check above.
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    break;
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    linkScript.WriteCommand(ShellCommands.OutputSoftlinkDirectory, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if(linkBackupSet) {
                        // Same ordering rule as for junctions: outer softlinks go at once, and
                        // inner ones only when the source sorts first or on the pushed-back pass.
                        if(backupWorkItem.Operation == BackupOperation.DirectoryOuterSoftlink ||
                            FileIterator.FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 ||
                            IsPushedBack) {
                            try {
                                LinkDirectory(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            } catch(BackupException e) {
                                if(e.ErrorCode.Equals(BackupExceptionCodes.PathNotFound) ||
                                   e.ErrorCode.Equals(BackupExceptionCodes.SymlinkCreationFailed)) {
                                    // path not found may happen when the target path is too long (> 260) (7z is able to create this path with a prefix)
                                    ErrorProtocol.AddWarning(BackupException.Create(BackupExceptionCodes.SoftlinkCreationFailed, backupWorkItem.FullName,
                                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, e));
                                } else {
                                    throw;
                                }
                            }
                        } else {
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    break;
            }
        }

        protected override void FinishDirectory(BackupWorkItem backupWorkItem, WorkTask workTask)
        {
            // Runs when a directory is left. Only created directories get their metadata copied;
            // every other operation reverts its task.
            switch(backupWorkItem.Operation) {
                case BackupOperation.DirectoryCreate:
                    if(linkBackupSet) {
                        // True unless the cleaned source path equals its root, so a drive root
                        // such as "C:\" gives false while "C:\data" gives true.
                        bool includingDrive = !PathUtilities.GetRootPath(backupWorkItem.SourcePath).Equals(PathUtilities.GetCleanPathName(backupWorkItem.SourcePath));
                        FileSystem.CopyInformation(backupWorkItem.SourcePath, backupWorkItem.TargetPath,
                            includingDrive, true, true, true, BackupSettings.ApplySecurityInformation);
                    }
                    break;
                default:
                    workTask.Revert();
                    break;
            }
        }

        protected override void ProcessFile(BackupWorkItem backupWorkItem, WorkTask workTask)
        {
            switch(backupWorkItem.Operation) {
                case BackupOperation.FileCopy:
                    FileVersion fileVersion;
                    try {
                        // A source that vanished marks the item as failed instead of ending the
                        // run. Other exceptions from StoreFile propagate.
                        backupWorkItem.UpdateTarget(StoreFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.OriginalPath, out fileVersion));
                    } catch(FileNotFoundException) {
                        backupWorkItem.MarkAsFailed();
                    }
                    break;
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileInnerCopy:
                    // A variant may be a ShreddedFile by its path and its original file could be seen as it]
                    // In this case the checksum is null and we have to find the existing file version by full name and modification time (ignoring file attributes)
                    if(backupWorkItem.Source.Checksum != null) {
                        // With a checksum, the version is found by name and checksum. Without one,
                        // the source path is turned into a full name relative to the set, and the
                        // version is matched by its modification time.
                        fileVersion = dataStore.FindFileVersion(backupWorkItem.FullName, backupWorkItem.Source.Checksum);
                    } else {
                        fileVersion = dataStore.FindFileVersion(GetFullNameForTargetPath(backupWorkItem.Source.FilePath), backupWorkItem.Source.Attributes.ModificationTime);
                    }
                    // A missing version means the content is not in the store yet, so it is stored
                    // now exactly as a FileCopy would be.
                    if(fileVersion == null) {
                        // If file version cannot be found in data store, copy it now
                        backupWorkItem.UpdateTarget(StoreFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.OriginalPath, out fileVersion));
                    } else {
                        // Just relink file version, must not store it
                        backupWorkItem.UpdateTarget(backupWorkItem.Source.CopyTo(backupWorkItem.Source.FileType, fileVersion.StorePath));
                        // Relinking does not recompute the content, so the checksum is taken from
                        // the stored version.
                        backupWorkItem.Target.Checksum = fileVersion.Checksum;
                        LinkStoreFile(fileVersion, WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory);
                    }
                    break;
                case BackupOperation.FileOuterHardlink:
                    linkScript.WriteCommand(ShellCommands.OutputHardlinkFile, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if(linkBackupSet) {
                        try {
                            // Any BackupException from the hard link becomes a warning, unlike the
                            // softlink and junction cases, which rethrow unknown codes.
                            HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                        } catch(BackupException e) {
                            ErrorProtocol.AddWarning(e);
                        }
                    }
                    // Outer hardlinks point outside the store, so no checksum is kept for the
                    // target.
                    backupWorkItem.Target.Checksum = null;
                    break;
                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileOuterSoftlink:
                    linkScript.WriteCommand(ShellCommands.OutputSoftlinkFile, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if(linkBackupSet) {
                        // Files use the same ordering rule as directory links, but compared as
                        // file names, and with no shortcut for outer links.
                        if(FileIterator.FileNameComparer.CompareFileNames(backupWorkItem.SourcePath, backupWorkItem.TargetPath) < 0 ||
                            IsPushedBack) {
                            try {
                                SymLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            } catch(BackupException e) {
                                if(e.ErrorCode.Equals(BackupExceptionCodes.PathNotFound) ||
                                   e.ErrorCode.Equals(BackupExceptionCodes.SymlinkCreationFailed)) {
                                    // path not found may happen when the target path is too long (> 260) (7z is able to create this path with a prefix)
                                    ErrorProtocol.AddWarning(BackupException.Create(BackupExceptionCodes.SoftlinkCreationFailed, backupWorkItem.FullName,
                                        backupWorkItem.SourcePath, backupWorkItem.TargetPath, e));
                                } else {
                                    throw;
                                }
                            }
                        } else {
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    // Only outer softlinks clear the checksum; inner softlinks keep the one
                    // already on the target.
                    if(backupWorkItem.Operation == BackupOperation.FileOuterSoftlink) {
                        backupWorkItem.Target.Checksum = null;
                    }
                    break;
                case BackupOperation.ShredFile:
                    // The target path is read before ShredFile runs and is used for the script's
                    // hard link from the store path.
                    string targetPath = backupWorkItem.TargetPath;
                    ShreddedFile shreddedFile = ShredFile(backupWorkItem,
                        GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.CopySecurity, linkBackupSet);
                    // The version key is the name, the shredded file's modification time and its
                    // checksum. The shred description is then copied to the store path and written
                    // there with a restore batch.
                    fileVersion = dataStore.GetFileVersion(backupWorkItem.FullName, shreddedFile.FileAttributes.ModificationTime, shreddedFile.Checksum);
                    ShreddedFile storedShreds = shreddedFile.CopyTo(fileVersion.StorePath);
                    storedShreds.Write(TargetFileAccess);
                    storedShreds.WriteRestoreBat(TargetFileAccess); // just for backup of the backupset ;)
                    linkScript.WriteCommand(ShellCommands.OutputHardlinkFile, fileVersion.StorePath, targetPath);
                    break;
                case BackupOperation.ShreddedFileRebuild:
                    // A failure while reading the original shred description or resolving its
                    // version is reported as ShredFileReadFailed, with the original exception as
                    // the inner cause.
                    try {
                        ShreddedFile orgShredFile = ShreddedFile.Read(backupWorkItem.Source.FilePath, FileSystem);
                        fileVersion = dataStore.GetFileVersion(backupWorkItem.FullName, orgShredFile.FileAttributes.ModificationTime, orgShredFile.Checksum);
                        // The target is pointed at the store path before the rebuild, so
                        // RebuildShreddedFile writes into the store and LinkStoreFile then links
                        // it into the set.
                        backupWorkItem.UpdateTarget(backupWorkItem.Target.CopyTo(fileVersion.StorePath));
                    } catch(Exception e) {
                        throw BackupException.Create(BackupExceptionCodes.ShredFileReadFailed, backupWorkItem.FullName,
                            backupWorkItem.OriginalPath, backupWorkItem.TargetPath, null, e);
                    }
                    RebuildShreddedFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source));
                    LinkStoreFile(fileVersion, WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory);
                    break;
                case BackupOperation.ShreddedFileSync:
                    // Same sequence as ShredFile, but it starts from SyncShredFile, which produces
                    // the shredded file to store.
                    targetPath = backupWorkItem.TargetPath;
                    shreddedFile = SyncShredFile(backupWorkItem,
                        GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.CopySecurity, linkBackupSet);
                    fileVersion = dataStore.GetFileVersion(backupWorkItem.FullName, shreddedFile.FileAttributes.ModificationTime, shreddedFile.Checksum);
                    storedShreds = shreddedFile.CopyTo(fileVersion.StorePath);
                    storedShreds.Write(TargetFileAccess);
                    storedShreds.WriteRestoreBat(TargetFileAccess); // just for backup of the backupset ;)
                    linkScript.WriteCommand(ShellCommands.OutputHardlinkFile, fileVersion.StorePath, targetPath);
                    break;
            }
        }

        /// <summary>
        /// Returns whether the error was handled, and tells the caller through retryWorkItem
        /// whether the item should run again. When a stop has been requested, it returns false with
        /// no retry. Unknown errors return false but ask for a retry.
        /// </summary>
        private bool BackupExceptionHandler(BackupException e, BackupWorkItem backupWorkItem, out bool retryWorkItem)
        {
            if(CheckIsStopRequested(false, true)) {
                // if stop request has been seen, we can quit here
                retryWorkItem = false;
                return false;
            } else if(e.InnerException is FileNotFoundException ||
               e.InnerException is DirectoryNotFoundException ||
               e.InnerExceptionErrorCode == ErrorFileCorrupt) {
                // file not found exception can be issued caused by an intermediate link script recreating the latest backup set
                // we can try alternative ways to recover
                retryWorkItem = ReactOnFileNotFoundException(backupWorkItem);
                return true;
            } else if(e.InnerException is IOException && e.InnerExceptionErrorCode == ErrorTooManyLinks) {
                // we can try alternative ways to recover
                retryWorkItem = ReactOnIncorrectFunctionException(backupWorkItem);
                return true;
            } else {
                retryWorkItem = true;
                return false;
            }
        }

        private bool ReactOnFileNotFoundException(BackupWorkItem backupWorkItem)
        {
            // Only variant hardlink items may reach this recovery; ArgumentChecker rejects any
            // other operation.
            ArgumentChecker.CheckTrue(backupWorkItem.Operation == BackupOperation.FileVariantHardlink,
                "harlink operation mismatch for file not found issue");
            // The warning is logged before any alternative is tried, so it appears even if a later
            // attempt succeeds.
            BackupException e = BackupException.Create(BackupExceptionCodes.VariantHardlinkCreationFailed, backupWorkItem.FullName,
                backupWorkItem.SourceDisplayPath, backupWorkItem.BaseEntry.GetRootPath(backupWorkItem.FileVariant.FindIndex(backupWorkItem.Source)));
            ErrorProtocol.AddWarning(e);

            // Each unchanged variant whose file still exists is tried as a hard-link source, in
            // the order the calculator returns. The first success ends the method, and a failed
            // attempt moves on to the next variant without a warning.
            foreach(int i in backupWorkItem.FileVariant.GetUnchangedFileVariantIndices(WorkItemContainer.BackupWorkItemCalculator.VariantStartIndex, WorkItemContainer.BackupWorkItemCalculator.VariantIndexLength)) {
                if(FileSystem.FileExists(backupWorkItem.FileVariant[i].FilePath)) {
                    try {
                        HardLinkFile(backupWorkItem.FullName, backupWorkItem.FileVariant[i].FilePath, backupWorkItem.TargetPath, true);
                        return true;
                    } catch {
                        continue;
                    }
                }
            }
            // backup as new, store file
            return FallbackBackupCopyFile(backupWorkItem);
        }

        private bool ReactOnIncorrectFunctionException(BackupWorkItem backupWorkItem)
        {
            IFileInfo refSource;
            bool retryVariant;
            // The link operation is recalculated for the variant, and a hard link is retried only
            // if that gives FileInnerHardlink and the reference file exists. Any exception from
            // that attempt is swallowed.
            if(((HardlinkBackupWorkItemCalculator)WorkItemContainer.BackupWorkItemCalculator).CalculateLinkOperation(backupWorkItem.FileVariant,
                out refSource, out retryVariant) == BackupOperation.FileInnerHardlink && FileSystem.FileExists(refSource.FilePath)) {
                try {
                    HardLinkFile(backupWorkItem.FullName, refSource.FilePath, backupWorkItem.TargetPath, true);
                    return true;
                } catch {
                }
            }
            // Unlike the file-not-found path, the warning is logged only after the relink
            // alternative has failed.
            BackupException e = BackupException.Create(BackupExceptionCodes.VariantHardlinkCreationFailed, backupWorkItem.FullName,
                backupWorkItem.SourceDisplayPath, backupWorkItem.BaseEntry.GetRootPath(backupWorkItem.FileVariant.FindIndex(backupWorkItem.Source)));
            ErrorProtocol.AddWarning(e);

            // backup as new, store file
            return FallbackBackupCopyFile(backupWorkItem);
        }

        /// <summary>
        /// Turns the item into a plain copy. It reverts the task recorded under the old operation
        /// id, switches to FileCopy with the original file as source, and records a new task under
        /// the id fetched after the switch. Returns true even when the file is gone, in which case
        /// the item is marked as failed.
        /// </summary>
        protected bool FallbackBackupCopyFile(BackupWorkItem backupWorkItem)
        {
            try {
                string operationId = backupWorkItem.GetOperationId(false);
                ProgressCalculator.GetCurrentWorkTask(operationId)?.Revert();
                backupWorkItem.SetBackupOperation(BackupOperation.FileCopy, backupWorkItem.Original);
                using(WorkTask workTask = ProgressCalculator.RecordTask(backupWorkItem.GetOperationId(false), backupWorkItem.TotalWork)) {
                    workTask.TaskInfo.Set(backupWorkItem);
                    // A negative target length is clamped, so a length of -1 gives a task size of
                    // 0.
                    workTask.Size = backupWorkItem.Target.Length < 0 ? 0 : backupWorkItem.Target.Length;
                    // The original is copied straight to the target path with CopyFile, not into
                    // the data store.
                    backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName, backupWorkItem.Original,
                        backupWorkItem.TargetPath, backupWorkItem.OriginalPath, GetCopyFileOptions(backupWorkItem.Original)));
                    // If the original has no checksum, as with a shredded file, it takes the one
                    // computed by the copy.
                    if(backupWorkItem.FileVariant.OriginalFileInfo.Checksum == null) { // in case of ShredFile
                        backupWorkItem.FileVariant.OriginalFileInfo.Checksum = backupWorkItem.Target.Checksum;
                    }
                }
            } catch(FileNotFoundException) {
                backupWorkItem.MarkAsFailed();
            }
            return true;
        }
        
        protected override void FinishWork(bool failed)
        {
            // The latest-set junction is only made when the run did not fail. The scripts and the
            // store are closed in both cases.
            if(!failed) {
                CreateLastBackupSetLink();
            }
            ((UnixShellCommandFileWriter)linkScript[0]).CloseFile();
            ((BatchCommandFileWriter)linkScript[1]).CloseFile();
            dataStore.Dispose();
            dataStore = null;
        }

        protected void CreateLastBackupSetLink()
        {
            // For example, with the name "latest", the junction is created directly under the
            // backup target directory and points at this run's set directory.
            if(!string.IsNullOrWhiteSpace(latestBackupSetLinkName)) {
                string junctionPath = PathUtilities.CombinePaths(WorkItemContainer.BackupTarget.TargetDirectory, latestBackupSetLinkName);
                string junctionTarget = WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;

                Logger.Info("creating latest backup set junction at '{0}' targeting '{1}'", junctionPath, junctionTarget);
                try {
                    // The empty name is passed as the item name for error reporting. A failure
                    // becomes a warning and does not fail the run.
                    CreateJunction(string.Empty, junctionTarget, junctionPath, true);
                } catch(BackupException e) {
                    ErrorProtocol.AddWarning(e);
                }
            }
        }

        public string GetFullNameForTargetPath(string path)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            // Gives the path relative to the current set directory, which ProcessFile uses as the
            // full name when looking up a version without a checksum.
            return PathUtilities.GetRelativePath(WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, path);
        }

        /// <summary>
        /// Stores the source content as a new file version and links it into the set. It sets the
        /// source checksum from the version and returns file info that points at the store path,
        /// including alternate data streams. originalPath is only used in the error report and
        /// defaults to the source path.
        /// </summary>
        protected IFileInfo StoreFile(string name, IFileInfo source, string originalPath, out FileVersion fileVersion, long work = -1)
        {
            ArgumentChecker.CheckNotNull(source, "source");
            if(originalPath == null) {
                originalPath = source.FilePath;
            }
            Logger.Message(BackupMessages.ProcessCopyFile, "starting file copy process for '{0}' (size {1})", source.FilePath,
                ByteUnitConverter.ConvertByteToByteUnitString(source.Length));
            try {
                string[] dataStreamNames = FileSystem.GetAlternativeDataStreams(source.FilePath, true);
                // One progress monitor is shared by the store and the link steps, so both count
                // toward the same work amount.
                using(IProgressMonitor progressMonitor = CreateProgressMonitor(work)) {
                    fileVersion = dataStore.StoreFileVersion(source.FilePath, name, source.Attributes.ModificationTime, dataStreamNames, progressMonitor);
                    LinkStoreFile(fileVersion, WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, progressMonitor: progressMonitor);
                }
                source.Checksum = fileVersion.Checksum;
                return source.CopyToWithStreams(source.FileType, fileVersion.StorePath, dataStreamNames);
            } catch(UserCanceledException) {
                Logger.Message(BackupMessages.ProcessCopyFile, "file copy process for '{0}' has been canceled", source.FilePath);
                // CheckCanContinue runs before the cancellation is rethrown, so the run can react
                // to the stop request.
                CheckCanContinue();
                throw;
            } catch(FileNotFoundException) {
                // Passed on unchanged so that callers can mark the item as failed instead of
                // reporting a copy error.
                throw;
            } catch(Exception e) {
                // Every other failure is wrapped as CopyFileFailed, with the store root reported
                // as the target.
                throw BackupException.Create(BackupExceptionCodes.CopyFileFailed, name, originalPath, dataStore.RootDirectory, null, e);
            }
        }

        /// <summary>
        /// The link command is always written to the scripts, with the version's full name placed
        /// under targetDirectory. The hard link on disk is only made when LinkBackupSet is true.
        /// </summary>
        protected void LinkStoreFile(FileVersion fileVersion, string targetDirectory, long work = -1, IProgressMonitor progressMonitor = null)
        {
            linkScript.WriteCommand(ShellCommands.OutputHardlinkFile, fileVersion.StorePath, PathUtilities.CombinePaths(targetDirectory, fileVersion.FullName));
            if(linkBackupSet) {
                try {
                    // A caller-supplied monitor is reused and not disposed here. Only a monitor
                    // created for this call is owned and disposed by the using block.
                    using(IProgressMonitor newProgressMonitor = (progressMonitor == null) ? CreateProgressMonitor(work) : null) {
                        dataStore.LinkFileVersion(fileVersion, targetDirectory, progressMonitor ?? newProgressMonitor);
                    }
                } catch(FileNotFoundException) {
                    // may be intentionally if the data store is currently changed by a different process (7z-hardlink.cmd)
                } catch(Exception e) {
                    try {
                    // Any other failure is wrapped as LinkFileVersionFailed and caught at once, so
                    // it is only logged as a warning and never reaches the caller.
                    throw BackupException.Create(BackupExceptionCodes.LinkFileVersionFailed, fileVersion.FullName, fileVersion.StorePath, targetDirectory, null, e);
                    } catch(BackupException e2) {
                        ErrorProtocol.AddWarning(e2);
                    }
                }
            }
        }
    }
}
