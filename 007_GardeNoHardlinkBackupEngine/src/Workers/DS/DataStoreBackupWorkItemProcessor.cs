/*
 * Backs up work items into a DataStore. New file content is copied in as file versions, content
 * that matches an existing version is reused, and the stored files are hard-linked into the
 * current backup set directory. Every link is also written as a command to two scripts, linkto.sh
 * and linkto.bat, in the backup set directory. InitializeWork must run first: it opens both script
 * files and the store. EnterDirectory, FinishDirectory and ProcessFile then dispatch on each
 * item's BackupOperation. FinishWork writes the latest-set junction, closes the scripts and closes
 * the store according to DataStoreCloseBehaviour. LinkBackupSet decides whether links are only
 * scripted (None), scripted and created on disk (Hardlinks), or also created for junctions and
 * symbolic links (AllLinks).
 */
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers.DS
{

    public class DataStoreBackupWorkItemProcessor : AbstractFileBackupWorkItemProcessor
    {

        /// <summary>
        /// Sends each command to two writers: index 0 must be the Unix writer and index 1 the batch
        /// writer, because InitializeWork and FinishWork cast by these positions.
        /// </summary>
        private readonly DispatchCommandFileWriter<ShellCommands> _linkScript;
        /// <summary>
        /// Starts as Hardlinks, set in the constructor; None still writes every script command but
        /// skips creating directories and links on disk.
        /// </summary>
        private LinkBackupSetMode _linkBackupSet;
        /// <summary>
        /// Name of a junction in the backup target directory that points at the newest backup set;
        /// when null or whitespace, no junction is made.
        /// </summary>
        private string _lastBackupSetLinkName;
        private readonly DataStore _dataStore;
        /// <summary>
        /// Handed unchanged to DataStore.AutoClose in FinishWork, whether or not the work failed.
        /// </summary>
        private DataStore.AutoCloseMode _dataStoreCloseBehaviour;

        /// <summary>
        /// Both detection flags are passed to StoreFile only from CopyFileToStore; both are on by
        /// default.
        /// </summary>
        private bool _detectMovedFiles = true;
        private bool _detectRenamedFiles = true;

        /// <summary>
        /// Hardlinks creates directories and hard links in the backup set; AllLinks also creates
        /// junctions and directory or file symbolic links, which in any other mode appear only in
        /// the scripts.
        /// </summary>
        public enum LinkBackupSetMode
        {
            None,
            Hardlinks,
            AllLinks
        };

        public DataStoreBackupWorkItemProcessor(DataStore dataStore)
        {
            // The writers exist from here on, but their files are opened only in InitializeWork,
            // so commands can reach disk only after that call.
            _linkScript = new DispatchCommandFileWriter<ShellCommands>(new UnixShellCommandFileWriter(), new BatchCommandFileWriter());
            _linkBackupSet = LinkBackupSetMode.Hardlinks;

            // A null store is rejected here, after the script writers are already built.
            ArgumentChecker.CheckNotNull(dataStore, nameof(dataStore));
            _dataStore = dataStore;
        }

        public DataStore DataStore
        {
            get
            {
                return _dataStore;
            }
        }

        public DataStore.AutoCloseMode DataStoreCloseBehaviour
        {
            set
            {
                _dataStoreCloseBehaviour = value;
            }
            get
            {
                return _dataStoreCloseBehaviour;
            }
        }

        /// <summary>
        /// Commands written through this property go to both scripts at once.
        /// </summary>
        public ICommandFileWriter<ShellCommands> LinkScript
        {
            get
            {
                return _linkScript;
            }
        }

        public string LatestBackupSetLinkName
        {
            get
            {
                return _lastBackupSetLinkName;
            }
            set
            {
                _lastBackupSetLinkName = value;
            }
        }

        public LinkBackupSetMode LinkBackupSet
        {
            set
            {
                _linkBackupSet = value;
            }
            get
            {
                return _linkBackupSet;
            }
        }

        public bool DetectMovedFiles
        {
            set
            {
                _detectMovedFiles = value;
            }
            get
            {
                return _detectMovedFiles;
            }
        }

        public bool DetectRenamedFiles
        {
            set
            {
                _detectRenamedFiles = value;
            }
            get
            {
                return _detectRenamedFiles;
            }
        }


        /// <summary>
        /// Targets of the base class and the shredded-file writes go through the store's own file
        /// access rather than a separate one.
        /// </summary>
        protected override IFileAccessBasic TargetFileAccess
        {
            get
            {
                return _dataStore.FileAccess;
            }

        }

        /// <summary>
        /// Only items still in the Created state add their TotalWork; items in any other state add
        /// nothing to the progress total.
        /// </summary>
        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            if (workItem.WorkItemState == BackupWorkItemState.Created)
            {
                this.ProgressCalculator.AddTotalWork(workItem.Operation, workItem.TotalWork);
            }
        }

        protected override void InitializeWork()
        {
            base.InitializeWork();
            // Registered after base initialisation, so progress is reported against this worker's
            // operation statistics.
            this.ProgressCalculator.RegisterWorkTaskOperationStatistics(this.WorkerStatus.OperationStatistics);

            UnixShellCommandFileWriter unixWriter = (UnixShellCommandFileWriter)_linkScript[0];
            // FileMode.Create truncates a script left over from an earlier run of the same set;
            // the shell script is UTF-8 while the batch script uses Encoding.Default.
            unixWriter.OpenFile(FileSystem.Open(PathUtilities.CombinePaths(this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, "linkto.sh"), FileMode.Create, System.IO.FileAccess.Write, FileShare.None, CopyFileOptions.None, -1), System.Text.Encoding.UTF8);
            // RootDirectory is the set directory for both writers, so paths written to the scripts
            // can be expressed against it.
            unixWriter.RootDirectory = this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;

            BatchCommandFileWriter dosWriter = (BatchCommandFileWriter)_linkScript[1];
            dosWriter.OpenFile(FileSystem.Open(PathUtilities.CombinePaths(this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, "linkto.bat"), FileMode.Create, System.IO.FileAccess.Write, FileShare.None, CopyFileOptions.None, -1), System.Text.Encoding.Default);
            dosWriter.RootDirectory = this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
            // The first line of each script echoes which backup set is being linked.
            _linkScript.WriteCommand(ShellCommands.Echo, string.Format("Linking files in '{0}'", this.WorkItemContainer.BackupTarget.TargetBackupSetName));

            // The store is opened only after the scripts are ready; FileNotFoundException must be
            // caught before IOException because it derives from it.
            try
            {
                _dataStore.Open();
                _dataStore.RegisterShreddedFileDeleteHandler();
            }
            catch (IllegalStateException ex)
            {
                // Each handler calls CheckErrorOnStopRequested before wrapping, and reports the
                // store root for a state error but the index file path for I/O errors.
                CheckErrorOnStopRequested(ex);
                throw BackupException.Create(BackupMessages.BackupTokenExpired, this.WorkItemContainer.BackupTarget.TargetDirectory, _dataStore.RootDirectory, null, ex);
            }
            catch (FileNotFoundException ex)
            {
                CheckErrorOnStopRequested(ex);
                throw BackupException.Create(BackupMessages.MissingFile, this.WorkItemContainer.BackupTarget.TargetDirectory, _dataStore.IndexFilePath, null, ex);
            }
            catch (IOException ex)
            {
                CheckErrorOnStopRequested(ex);
                throw BackupException.Create(BackupMessages.BackupFailed, this.WorkItemContainer.BackupTarget.TargetDirectory, _dataStore.IndexFilePath, null, ex);
            }
        }

        protected override void EnterDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.DirectoryCreate:
                    // The directory command is scripted in every mode; the directory is created on
                    // disk only when linking is enabled.
                    _linkScript.WriteCommand(ShellCommands.CreateDirectory, backupWorkItem.TargetPath);
                    if (_linkBackupSet != LinkBackupSetMode.None)
                    {
                        CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
                    }
                    break;

                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                    _linkScript.WriteCommand(ShellCommands.CreateJunction, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if (_linkBackupSet == LinkBackupSetMode.AllLinks)
                    {
                        // A junction is created at once when it is outer, when its source path
                        // sorts before its target path, or when IsPushedBack is true; otherwise
                        // the item goes to PushBackWorkItem instead.
                        if (backupWorkItem.Operation == BackupOperation.DirectoryOuterJunction || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || IsPushedBack)
                        {
                            try
                            {
                                CreateJunction(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            }
                            catch (BackupException ex)
                            {
                                // Access denied and missing-file errors only add an
                                // ErrorCreateLink warning; any other BackupException aborts the
                                // item.
                                if (ex.ErrorCode.Equals(BackupMessages.AccessDenied) || ex.ErrorCode.Equals(BackupMessages.MissingFile))
                                {
                                    this.ErrorProtocol.AddWarning(BackupException.Create(BackupMessages.ErrorCreateLink, backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    break;

                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    _linkScript.WriteCommand(ShellCommands.CreateDirectorySymbolicLink, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if (_linkBackupSet == LinkBackupSetMode.AllLinks)
                    {
                        // Same ordering rule as for junctions, applied to directory symbolic
                        // links.
                        if (backupWorkItem.Operation == BackupOperation.DirectoryOuterSoftlink || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || IsPushedBack)
                        {
                            try
                            {
                                LinkDirectory(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            }
                            catch (BackupException ex)
                            {
                                // For symbolic links the tolerated codes are AccessDenied and
                                // DirectoryNotEmpty, reported as ErrorCreateSoftlink warnings.
                                if (ex.ErrorCode.Equals(BackupMessages.AccessDenied) || ex.ErrorCode.Equals(BackupMessages.DirectoryNotEmpty))
                                {
                                    this.ErrorProtocol.AddWarning(BackupException.Create(BackupMessages.ErrorCreateSoftlink, backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    break;

                case BackupOperation.None:
                    break;

                // Operations this worker does not handle on entry are reverted on the work task.
                default:
                    workTask.Revert();
                    break;
            }
        }

        /// <summary>
        /// Attributes are applied on leaving the directory, after its children have been written,
        /// so adding entries does not disturb the applied times.
        /// </summary>
        protected override void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.DirectoryCreate:
                    if (_linkBackupSet != LinkBackupSetMode.None)
                    {
                        // The flag is false when the cleaned source path equals its root path, so
                        // reparse points are left alone for a root.
                        bool overwriteReparsePoints = !PathUtilities.GetRootPath(backupWorkItem.SourcePath).Equals(PathUtilities.GetCleanPathName(backupWorkItem.SourcePath)); // overwrite only for subdirectories
                        // Security information is applied only when
                        // BackupSettings.ApplySecurityInformation is set.
                        FileSystem.ApplyFileAttributes(backupWorkItem.TargetPath, backupWorkItem.Target.Attributes, overwriteReparsePoints, true, true, true, BackupSettings.ApplySecurityInformation);
                    }
                    break;

                default:
                    workTask.Revert();
                    break;
            }
        }

        /// <summary>
        /// Unlike the directory methods there is no default branch: any unlisted file operation
        /// does nothing and is not reverted.
        /// </summary>
        protected override void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            switch (backupWorkItem.Operation)
            {
                case BackupOperation.FileCopy:
                case BackupOperation.FileOuterHardlink:
                    // Outer hard links are stored as new content, the same as a plain copy.
                    CopyFileToStore(backupWorkItem, workTask);
                    break;

                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileInnerCopy:
                    // Inner links, variants and inner copies try to reuse a version already in the
                    // store before copying.
                    CreateHardlink(backupWorkItem, workTask);
                    break;

                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileOuterSoftlink:
                    _linkScript.WriteCommand(ShellCommands.CreateSymbolicLink, backupWorkItem.SourcePath, backupWorkItem.TargetPath);
                    if (_linkBackupSet == LinkBackupSetMode.AllLinks)
                    {
                        // File symbolic links have no inner/outer exemption: they need
                        // source-before-target order or IsPushedBack, otherwise they are pushed
                        // back.
                        if (FileNameComparer.CompareFileNames(backupWorkItem.SourcePath, backupWorkItem.TargetPath) < 0 || IsPushedBack)
                        {
                            try
                            {
                                SymLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                            }
                            catch (BackupException ex)
                            {
                                if (ex.ErrorCode.Equals(BackupMessages.AccessDenied) || ex.ErrorCode.Equals(BackupMessages.DirectoryNotEmpty))
                                {
                                    this.ErrorProtocol.AddWarning(BackupException.Create(BackupMessages.ErrorCreateSoftlink, backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, ex));
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            PushBackWorkItem(backupWorkItem);
                        }
                    }
                    // Security is copied from the original item in every mode, even when no link
                    // was created on disk.
                    backupWorkItem.Target.CopySecurityFrom(backupWorkItem.Original);
                    if (backupWorkItem.Operation == BackupOperation.FileOuterSoftlink)
                    {
                        // An outer symbolic link keeps no checksum, as its content lies outside
                        // the backup.
                        backupWorkItem.Target.Checksum = null;
                    }
                    break;

                case BackupOperation.ShredFile:
                    ShredFile(backupWorkItem);
                    break;

                case BackupOperation.ShreddedFileSync:
                    SyncShreddedFile(backupWorkItem);
                    break;

                case BackupOperation.ShreddedFileRebuild:
                    CreateLinkToStoreFile(backupWorkItem);
                    break;
            }
        }

        /// <summary>
        /// A source that vanished before copying marks the item failed instead of raising; the
        /// target returned is then the one the item already had.
        /// </summary>
        protected IFileInfo CopyFileToStore(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            try
            {
                FileVersion fileVersion;
                // Linking into the set is requested for every mode except None; the version found
                // by StoreFile is not used further here.
                backupWorkItem.UpdateTarget(StoreFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.OriginalPath, out fileVersion, _detectMovedFiles, _detectRenamedFiles, _linkBackupSet != LinkBackupSetMode.None, workTask));
            }
            catch (FileNotFoundException)
            {
                backupWorkItem.MarkAsFailed();
            }
            return backupWorkItem.Target;
        }

        private void CreateHardlink(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            // A variant keeps its own name; the other cases look up the store by the source's path
            // made relative to the backup set directory.
            var fileName = backupWorkItem.Operation == BackupOperation.FileVariantHardlink ? backupWorkItem.FullName : GetFullNameForTargetPath(backupWorkItem.Source.FilePath);
            // The source checksum wins; the original's checksum is used only when the source has
            // none.
            var checksum = backupWorkItem.Source.Checksum ?? backupWorkItem.Original.Checksum;

            // Get target path of file or directory (but not parents) being linked
            string targetPath = backupWorkItem.TargetPath;

            // Find a naturally matching file version
            FileVersion fileVersion;
            // With a checksum a version must match checksum and length; without one, modification
            // time and length are used instead.
            if (checksum != null)
            {
                fileVersion = _dataStore.FindFileVersion(fileName, checksum, backupWorkItem.Source.Length, false, true);
            }
            else
            {
                fileVersion = _dataStore.FindFileVersion(fileName, backupWorkItem.Source.Attributes.ModificationTime, backupWorkItem.Source.Length, false, true);
            }

            // When nothing matches, a shredded source is resynchronised into the store and any
            // other file is copied as new content.
            if (fileVersion == null) // no matching version found in data store
            {
                if (backupWorkItem.Source.FileType == FileType.FileShred)
                {
                    SyncShreddedFile(backupWorkItem);
                    return;
                }
                CopyFileToStore(backupWorkItem, workTask);
                return;
            }

            // link file version from data store into backup set and change to update backup work item
            if (backupWorkItem.Operation == BackupOperation.FileVariantHardlink)
            {
                // A variant becomes a regular file at the version's store path, with no Extended
                // name.
                Logger.Message(BackupMessages.ProcessLinkFile, "Hardlink file {0} to existing version of {1} from {2}", backupWorkItem.FullName, fileVersion.VersionTimeAsString, backupWorkItem.OriginalPath);
                _dataStore.UseFileVersion(fileVersion, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id);

                // link file version
                backupWorkItem.UpdateTarget(backupWorkItem.Source.CopyTo(FileType.RegularFile, fileVersion.StorePath));
            }
            else
            {
                Logger.Message(BackupMessages.ProcessLinkFile, "Hardlink file {0} to copy of {1} from {2} at store {3}", backupWorkItem.FullName, fileVersion.VersionTimeAsString, backupWorkItem.OriginalPath, fileVersion.FullName);
                // Marks the version as used by this backup set before the target is updated.
                _dataStore.UseFileVersion(fileVersion, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id);

                // link file version and update extended with name of referenced file
                backupWorkItem.UpdateTarget(backupWorkItem.Source.CopyTo(FileType.HardLink, fileVersion.StorePath));
                // Extended records which stored file the hard link refers to.
                backupWorkItem.Target.Extended = fileVersion.FullName;
            }
            // The target takes the stored version's checksum, which may differ from the checksum
            // used for the lookup when it matched on time and length.
            backupWorkItem.Target.Checksum = fileVersion.Checksum;

            // Uses the target path captured before UpdateTarget changed the item, so the link
            // lands at the item's original place in the set.
            LinkStoreFile(fileVersion, targetPath, _linkBackupSet != LinkBackupSetMode.None);
        }

        /// <summary>
        /// Shreds are written into the store's shreds directory for this name, with all earlier
        /// versions of the name supplied as a shredded file.
        /// </summary>
        private void ShredFile(BackupWorkItem backupWorkItem)
        {
            // Get target path of file or directory (but not parents) being linked
            string targetPath = backupWorkItem.TargetPath;

            // Shred file
            ShreddedFile backupShreddedFile = ShredFile(backupWorkItem, _dataStore.GetAllFileVersionsAsShreddedFile(backupWorkItem.FullName), GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.OverwriteShredsHardlink, false, _dataStore.GetShredsDirectoryOfName(backupWorkItem.FullName));
            // From here on the target path names the shredded-file form of the item, which is what
            // the script links.
            targetPath = ShreddedFile.GetShreddedFilePath(targetPath);

            //Write to target
            if (_linkBackupSet != LinkBackupSetMode.None)
            {
                // The shredded file is written into the backup set only when linking is enabled.
                backupShreddedFile.Write(TargetFileAccess);
            }

            // Get shredded file already stored in data store
            FileVersion fileVersion = _dataStore.GetShreddedFileVersion(backupWorkItem.FullName, backupShreddedFile.FileAttributes.ModificationTime, backupShreddedFile.Length, backupShreddedFile.Checksum);

            // Calculate name (aka path) of shreds files
            ShreddedFile storeedShreddedFile = backupShreddedFile.CopyTo(ShreddedFile.GetOriginalFilePath(fileVersion.StorePath));

            // store shreds in data store
            storeedShreddedFile.Write(_dataStore.CreateInStore(fileVersion, storeedShreddedFile.FileAttributes, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id)).Dispose();
            // A restore batch file is written next to the target in every mode.
            storeedShreddedFile.WriteRestoreBat(TargetFileAccess);
            // Only the script links this version; no hard link is made on disk here, unlike
            // LinkStoreFile.
            _linkScript.WriteCommand(ShellCommands.CreateHardlink, fileVersion.StorePath, targetPath); // link file version
        }

        /// <summary>
        /// Follows the same steps as ShredFile but calls SyncShredFile and keeps the version's
        /// store path unchanged; it is also CreateHardlink's fallback for shredded sources with no
        /// matching version.
        /// </summary>
        private void SyncShreddedFile(BackupWorkItem backupWorkItem)
        {
            // Get target path of file or directory (but not parents) being linked
            string targetPath = backupWorkItem.TargetPath;

            // Shred file
            ShreddedFile backupShreddedFile = SyncShredFile(backupWorkItem, _dataStore.GetAllFileVersionsAsShreddedFile(backupWorkItem.FullName), GetCopyFileOptions(backupWorkItem.Source) | CopyFileOptions.OverwriteShredsHardlink, false, _dataStore.GetShredsDirectoryOfName(backupWorkItem.FullName));
            targetPath = ShreddedFile.GetShreddedFilePath(targetPath);

            //Write to target
            if (_linkBackupSet != LinkBackupSetMode.None)
            {
                backupShreddedFile.Write(TargetFileAccess);
            }

            // Get shredded file already stored in data store
            FileVersion fileVersion = _dataStore.GetShreddedFileVersion(backupWorkItem.FullName, backupShreddedFile.FileAttributes.ModificationTime, backupShreddedFile.Length, backupShreddedFile.Checksum);

            // Calculate name (aka path) of shreds files
            ShreddedFile storeedShreddedFile = backupShreddedFile.CopyTo(fileVersion.StorePath);

            //  store shreds in data store			
            storeedShreddedFile.Write(_dataStore.CreateInStore(fileVersion, storeedShreddedFile.FileAttributes, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id)).Dispose();
            storeedShreddedFile.WriteRestoreBat(TargetFileAccess);
            _linkScript.WriteCommand(ShellCommands.CreateHardlink, fileVersion.StorePath, targetPath);  // link file version
        }

        /// <summary>
        /// Reassembles a whole file from its shreds into the store, then links it into the backup
        /// set.
        /// </summary>
        private void CreateLinkToStoreFile(BackupWorkItem backupWorkItem)
        {
            // Get target path of file or directory (but not parents) being linked
            string targetPath = backupWorkItem.TargetPath;
            // Declared outside the try because the catch always throws, so every later use sees an
            // assigned version.
            FileVersion fileVersion;
            try
            {
                // Read first bytes of shreds file
                ShreddedFile backupShreddedFileReader = ShreddedFile.Read(backupWorkItem.Source.FilePath, FileSystem);

                // Get shreds file as stored in data store
                fileVersion = _dataStore.GetFileVersion(backupWorkItem.FullName, backupShreddedFileReader.FileAttributes.ModificationTime, backupShreddedFileReader.Length, backupShreddedFileReader.Checksum);
                // Update target to new location
                backupWorkItem.UpdateTarget(backupWorkItem.Target.CopyTo(fileVersion.StorePath));
            }
            catch (Exception ex)
            {
                // Any failure to read the shreds file or find its version is reported as
                // MissingFile, with the original exception attached.
                throw BackupException.Create(BackupMessages.MissingFile, backupWorkItem.FullName, backupWorkItem.OriginalPath, backupWorkItem.TargetPath, null, ex);
            }

            // Write shreds to store
            using (Stream destinationStream = _dataStore.CreateInStore(fileVersion, null, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id, CreateProgressMonitor()))
            {
                // The store stream is disposed by the using block even when the rebuild throws.
                RebuildShreddedFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source), destinationStream);
            }

            // Link store file to links target names
            LinkStoreFile(fileVersion, targetPath, _linkBackupSet != LinkBackupSetMode.None);
        }

        /// <summary>
        /// Scripts are closed and the store auto-closed in both outcomes; only the latest-set
        /// junction depends on success.
        /// </summary>
        protected override void FinishWork(bool failed)
        {
            if (!failed)
            {
                CreateLastBackupSetLink();
            }
            ((UnixShellCommandFileWriter)_linkScript[0]).CloseFile();
            ((BatchCommandFileWriter)_linkScript[1]).CloseFile();
            _dataStore.AutoClose(_dataStoreCloseBehaviour);
        }

        protected void CreateLastBackupSetLink()
        {
            // Example: with the name "latest", a junction <target directory>\latest is created
            // pointing at the current set's directory.
            if (!string.IsNullOrWhiteSpace(_lastBackupSetLinkName))
            {
                var linkName = PathUtilities.CombinePaths(this.WorkItemContainer.BackupTarget.TargetDirectory, _lastBackupSetLinkName);
                var linkTarget = this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory;
                Logger.Info("Link to last backup in '{0}' pointing to '{1}'", linkName, linkTarget);
                try
                {
                    // An empty item name is passed because this link belongs to no work item.
                    CreateJunction(string.Empty, linkTarget, linkName, true);
                }
                catch(BackupException ex)
                {
                    // A failed junction only adds a warning, so it never fails a finished backup.
                    this.ErrorProtocol.AddWarning(ex);
                }
            }
        }

        public string GetFullNameForTargetPath(string path)
        {
            // Gives the path relative to the current backup set directory, which is the name the
            // store uses for lookups.
            ArgumentChecker.CheckNotNull(path, "path");
            return PathUtilities.GetRelativePath(this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, path, null, nameof(path));
        }

        /// <summary>
        /// Copies one non-link file into the store and returns the target info. With move
        /// detection, a duplicate can replace the new version with an alias and the target becomes
        /// a hard link to it. The file is then linked into the set at set directory plus name.
        /// </summary>
        protected IFileInfo StoreFile(string name, IFileInfo source, string originalPath, out FileVersion fileVersion, bool detectMove = true, bool detectRename = false, bool linkBackupSet = false, IWorkTaskRecorder recorder = null)
        {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            // Links cannot be stored; the message names the original path.
            ArgumentChecker.CheckFalse(source.FileType.IsLink(), "Cannot store links in Data Store: '{0}'", originalPath);
            // A null original path falls back to the source path, which is what error messages
            // then report.
            if (originalPath == null)
            {
                originalPath = source.FilePath;
            }
            Logger.Message(BackupMessages.ProcessCopyFile, "Storing '{0}' ( {1} ) from '{2}'", name, source.Length.ConvertByteToByteUnitString(), source.FilePath);
            try
            {
                // Get alternative data streams
                string[] alternativeDataStreams = FileSystem.GetAlternativeDataStreams(source.FilePath, true);
                // Determine storage path
                fileVersion = _dataStore.StoreFileVersion(source.FilePath, name, source.Attributes, alternativeDataStreams, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id, recorder);
                // Calculate and store Checksum.
                source.Checksum = fileVersion.Checksum;

                // Copy file to data store
                IFileInfo targetInputFileInfo = source.CopyToWithStreams(FileType.RegularFile, fileVersion.StorePath, alternativeDataStreams);

                if (detectMove)
                {
                    FileVersion bestDuplicate = _dataStore.FindBestDuplicate(fileVersion);
                    if (bestDuplicate != null)
                    {
                        // Example: a new "x\report.txt" duplicating "y\report.txt" is accepted as
                        // a move because the file names match; a duplicate named "summary.txt" is
                        // accepted only when detectRename is true.
                        if (detectRename || PathUtilities.GetFileName(bestDuplicate.FullName, true).Equals(PathUtilities.GetFileName(fileVersion.FullName, true)))
                        {
                            Logger.Message(BackupMessages.ProcessMovedFile, "Detected move of '{0}' to '{1}' ({2})", fileVersion.FullName, bestDuplicate.FullName, bestDuplicate.VersionTimeAsString);
                            // The new version becomes an alias of the duplicate, and the duplicate
                            // is used for the link and the returned target.
                            this._dataStore.ReplaceWithAlias(fileVersion, bestDuplicate, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id);
                            fileVersion = bestDuplicate;
                            targetInputFileInfo = targetInputFileInfo.CopyTo(FileType.HardLink, bestDuplicate.StorePath);
                            targetInputFileInfo.Checksum = bestDuplicate.Checksum;
                            targetInputFileInfo.Extended = bestDuplicate.FullName;
                        }
                    }
                }
                // The link path is the set directory combined with name, not the item's
                // TargetPath.
                LinkStoreFile(fileVersion, PathUtilities.CombinePaths(this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, name), linkBackupSet);
                return targetInputFileInfo;
            }
            catch (UserCanceledException)
            {
                Logger.Message(BackupMessages.ProcessCopyFile, "Copy of '{0}' canceled.", source.FilePath);
                // CheckCanContinue runs before the cancellation is rethrown.
                base.CheckCanContinue();
                throw;
            }
            catch (FileNotFoundException)
            {
                // Rethrown unwrapped so CopyFileToStore can catch it and mark the item failed;
                // wrapping it would bypass that catch.
                throw;
            }
            catch (Exception ex)
            {
                // Every other error becomes StoreFileFailed, naming the store root.
                throw BackupException.Create(BackupMessages.StoreFileFailed, name, originalPath, _dataStore.RootDirectory, null, ex);
            }
        }

        /// <summary>
        /// Like StoreFile, but records the file through StoreLinkToFileVersion using the source's
        /// existing checksum. The duplicate target here gets no checksum from the duplicate.
        /// </summary>
        protected IFileInfo StoreFileLink(string name, IFileInfo source, string originalPath, out FileVersion fileVersion, bool detectMove = true, bool detectRename = false, bool linkBackupSet = false, IWorkTaskRecorder recorder = null)
        {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            ArgumentChecker.CheckFalse(source.FileType.IsLink(), "Cannot store links in Data Store: '{0}'", originalPath);
            if (originalPath == null)
            {
                originalPath = source.FilePath;
            }
            Logger.Message(BackupMessages.ProcessLinkFile, "Storing link '{0}' ( {1} ) from '{2}'", name, source.Length.ConvertByteToByteUnitString(), source.FilePath);
            try
            {
                // Get alternative data streams
                string[] alternativeDataStreams = FileSystem.GetAlternativeDataStreams(source.FilePath, true);
                // Determine storage path
                fileVersion = _dataStore.StoreLinkToFileVersion(source.FilePath, name, source.Checksum, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id, recorder);
                // Calculate and store Checksum.
                source.Checksum = fileVersion.Checksum;

                // Copy file to data store
                IFileInfo targetInputFileInfo = source.CopyToWithStreams(FileType.RegularFile, fileVersion.StorePath, alternativeDataStreams);

                if (detectMove)
                {
                    FileVersion bestDuplicate = _dataStore.FindBestDuplicate(fileVersion);
                    if (bestDuplicate != null)
                    {
                        if (detectRename || PathUtilities.GetFileName(bestDuplicate.FullName, true).Equals(PathUtilities.GetFileName(fileVersion.FullName, true)))
                        {
                            Logger.Message(BackupMessages.ProcessMovedFile, "Detected move of '{0}' to '{1}' ({2})", fileVersion.FullName, bestDuplicate.FullName, bestDuplicate.VersionTimeAsString);
                            this._dataStore.ReplaceWithAlias(fileVersion, bestDuplicate, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id);
                            fileVersion = bestDuplicate;
                            targetInputFileInfo = targetInputFileInfo.CopyTo(FileType.HardLink, bestDuplicate.StorePath);
                            targetInputFileInfo.Extended = bestDuplicate.FullName;
                        }
                    }
                }
                LinkStoreFile(fileVersion, PathUtilities.CombinePaths(this.WorkItemContainer.BackupTarget.TargetBackupSet.TargetDirectory, name), linkBackupSet);
                return targetInputFileInfo;
            }
            catch (UserCanceledException)
            {
                Logger.Message(BackupMessages.ProcessCopyFile, "Copy of '{0}' canceled.", source.FilePath);
                base.CheckCanContinue();
                throw;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation or a missing file is logged and retried as a
                // full StoreFile, so the content is stored after all.
                Logger.Exception(LogLevel.Warning, ex, "Data store does not support storing links - file must be stored");
                return StoreFile(name, source, originalPath, out fileVersion, detectMove, detectRename, linkBackupSet, recorder);
            }
        }

        /// <summary>
        /// Resolves aliases, always writes a hardlink command to the scripts, and then either
        /// creates the hard link on disk or only records the version's use by this backup set.
        /// </summary>
        protected void LinkStoreFile(FileVersion fileVersion, string targetPath, bool linkBackupSet = false, long work = -1L, IProgressMonitor progressMonitor = null)
        {
            ArgumentChecker.CheckNotNull(fileVersion, nameof(fileVersion));
            ArgumentChecker.CheckNotNull(targetPath, nameof(targetPath));
            // Use direct relative name because data store and backup set are in same directory tree
            fileVersion = _dataStore.ResolveAlias(fileVersion);
            // The link path comes from the store, as the existing comment's shared directory tree
            // requires.
            var linkToPath = _dataStore.GetLinkToPath(fileVersion, targetPath);
            _linkScript.WriteCommand(ShellCommands.CreateHardlink, fileVersion.StorePath, linkToPath);
            if (linkBackupSet)
            {
                try
                {
                    // A monitor is created and disposed here only when the caller passed none; a
                    // null resource in using is allowed.
                    using (IProgressMonitor ownProgressMonitor = progressMonitor == null ? CreateProgressMonitor(work) : null)
                    {
                        Logger.Message(BackupMessages.ProcessLinkFile, "Hardlink file '{0}' to existing version of '{1}' from '{2}'", linkToPath, fileVersion.FullName, fileVersion.VersionTimeAsString);
                        // Whichever monitor exists is passed to the store for the link.
                        _dataStore.LinkFileVersion(fileVersion, targetPath, progressMonitor ?? ownProgressMonitor); // create link in place to already stored file
                    }
                }
                catch (FileNotFoundException)
                {
                    // ignore missing files
                }
                catch (Exception ex)
                {
                    // The wrapped exception is thrown and caught at once so it is recorded as a
                    // thrown ErrorCreateHardLink warning rather than ending the work.
                    try
                    {
                        throw BackupException.Create(BackupMessages.ErrorCreateHardLink, fileVersion.FullName, fileVersion.StorePath, linkToPath, null, ex);
                    }
                    catch (BackupException e)
                    {
                        this.ErrorProtocol.AddWarning(e);
                    }
                }
            }
            else
            {
                // Without on-disk linking the version is still marked as used by this backup set.
                _dataStore.UseFileVersion(fileVersion, base.WorkItemContainer.BackupTarget.TargetBackupSet.Id);
            }
        }

    }

}
