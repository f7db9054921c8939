using System.IO;
using System.Text;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    public class HardlinkFileBackupWorker : AbstractFileBackupWorker
    {
        private CommandFileWriter<ShellCommands> linkScript;

        /// <summary>
        /// Initialize a hardlink copy worker.
        /// </summary>
        /// <param name="fileVariantStore">File variant store holding the file states.</param>
        /// <param name="targetDirectory">Target directory of the backup.</param>
        /// <param name="fileSystem">File system to use.</param>
        public HardlinkFileBackupWorker(FileVariantStore fileVariantStore, string targetDirectory,
            FileSystem fileSystem = null)
            : base(fileVariantStore, targetDirectory, fileSystem)
        {
        }

        /// <summary>
        /// Gets / Sets include script
        /// </summary>
        public CommandFileWriter<ShellCommands> LinkScript
        {
            get { return linkScript; }
            set
            {
                linkScript = value;
                if (MoveDetector != null)
                {
                    MoveDetector.LinkScript = linkScript;
                }
            }
        }

        /// <summary>
        /// Gets / Sets the target directory.
        /// </summary>
        public override string TargetDirectory
        {
            set
            {
                base.TargetDirectory = value;
                if (linkScript != null && linkScript is UnixShellCommandFileWriter)
                {
                    ((UnixShellCommandFileWriter)linkScript).AddRootReplacement(value, "/target");
                }
            }
            get
            {
                return base.TargetDirectory;
            }
        }

        /// <summary>
        /// Gets / Sets the move detector.
        /// </summary>
        public override FileMoveDetectionWorker MoveDetector
        {
            set
            {
                base.MoveDetector = value;
                if (linkScript != null && MoveDetector != null)
                {
                    MoveDetector.LinkScript = linkScript;
                }
            }
        }

        /// <summary>
        /// Initialize the worker.
        /// </summary>
        /// <param name="workerRunControl">worker controller</param>
        /// <param name="workingTask">current task</param>
        protected override void Initialize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
        {
            // default initialization
            base.Initialize(workerRunControl, workingTask);

            // open write script
            if (linkScript != null)
            {
                linkScript.OpenFile(base.FileSystem.Open(PathUtilities.CombinePaths(TargetDirectory, "linkScript.txt"),
                    System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Enter directory
        /// </summary>
        /// <param name="backupOperation"></param>
        /// <param name="sourcePath"></param>
        /// <param name="targetPath"></param>
        protected override IFileChangeInfo EnterDirectory(BackupOperation backupOperation,
            string sourcePath, string targetPath, BaseEntry baseEntry, IFileVariant fileVariant,
            IProgressMonitorTask progressTask)
        {
            // get last modified
            IFileChangeInfo result = null;

            // get time measurement
            var startTime = System.DateTime.Now;

            // save info
            switch (backupOperation)
            {
                case BackupOperation.DirectoryCreate:
                    CreateDirectory(targetPath, fileVariant, progressTask);

                    // copy variants file change info to result
                    result = new FileChangeInfo(FileType.Directory,
                        fileVariant.OriginalFileChangeInfo.ModificationTime, 0);
                    BackupStatus.Statistics.AddFile(OperationStatisticsTO.Operation.CreateDirectory, 0,
                        System.DateTime.Now.Subtract(startTime));
                    break;

                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                    // copy variants file change info to result
                    result = new ExtendedFileChangeInfo(FileType.DirectoryJunction,
                        fileVariant.OriginalFileChangeInfo.ModificationTime, 0, new[] { sourcePath });
                    // save to link script
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.Link, sourcePath, targetPath);
                    }
                    else
                    {
                        // to speed up creating ahead, check a file or link creation for existence
                        if (backupOperation == BackupOperation.DirectoryOuterJunction ||
                            FileSystem.DirectoryExists(sourcePath))
                        {
                            // create dir
                            CreateJunction(sourcePath, targetPath, fileVariant, progressTask);
                        }
                        else
                        {
                            // add as forward link and set file info to null for not writing file info.
                            AddForwardLink(backupOperation, targetPath, sourcePath);
                        }
                    }
                    BackupStatus.Statistics.AddFile(OperationStatisticsTO.Operation.LinkDirectory, 0,
                        System.DateTime.Now.Subtract(startTime));
                    break;

                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    // copy variants file change info to result
                    result = new ExtendedFileChangeInfo(FileType.DirectorySymbolicLink,
                        fileVariant.OriginalFileChangeInfo.ModificationTime, 0, new[] { sourcePath });
                    // save to link script
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.SymLink, sourcePath, targetPath);
                    }
                    else
                    {
                        // to speed up creating ahead, check a file or link creation for existence
                        if (backupOperation == BackupOperation.DirectoryOuterSoftlink ||
                            FileSystem.DirectoryExists(sourcePath))
                        {
                            // create dir
                            LinkDirectory(sourcePath, targetPath, fileVariant, progressTask);
                        }
                        else
                        {
                            // add as forward link and set file info to null for not writing file info.
                            AddForwardLink(backupOperation, targetPath, sourcePath);
                        }
                    }
                    BackupStatus.Statistics.AddFile(OperationStatisticsTO.Operation.LinkDirectory, 0,
                        System.DateTime.Now.Subtract(startTime));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Handles a forward dirrectory link
        /// </summary>
        protected override void HandleForewardDirectoryLink(BackupOperation backupOperation,
            string sourcePath, string targetPath, IFileVariant fileVariant, IProgressMonitorTask progressTask)
        {
            switch (backupOperation)
            {
                case BackupOperation.DirectoryInnerJunction:
                    CreateJunction(sourcePath, targetPath, fileVariant, progressTask);
                    break;

                case BackupOperation.DirectoryInnerSoftlink:
                    LinkDirectory(sourcePath, targetPath, fileVariant, progressTask);
                    break;
            }
        }

        /// <summary>
        /// Handles a forward file link
        /// </summary>
        protected override void HandleForewardFileLink(BackupOperation backupOperation,
            string sourcePath, string targetPath, IFileVariant fileVariant, IProgressMonitorTask progressTask)
        {
            switch (backupOperation)
            {
                case BackupOperation.FileInnerSoftlink:
                    LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
                    break;
            }
        }

        /// <summary>
        /// Finish a directory.
        /// </summary>
        protected override void FinishDirectory(BackupOperation backupOperation,
            string sourcePath, string targetPath, BaseEntry baseEntry, IFileVariant fileVariant,
            IProgressMonitorTask progressTask)
        {
            // apply tags to created directories
            switch (backupOperation)
            {
                case BackupOperation.DirectoryCreate:
                    // is it the same volume for copy strategy
                    bool sourceIsOwnVolume = !PathUtilities.GetRootPath(sourcePath).Equals(PathUtilities.GetCleanPathName(sourcePath));
                    // copy tag information too. This will copy attributes and creation / modification date.
                    FileSystem.CopyInformation(sourcePath, targetPath, sourceIsOwnVolume, false, true, true, CopySecurityInformation);
                    break;
            }
        }

        /// <summary>
        /// Process a file variant.
        /// </summary>
        /// <param name="backupOperation">Operation to apply.</param>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="targetPath">Target path.</param>
        /// <param name="fileInfo">File info of the file.</param>
        /// <param name="baseEntry">Base entry of the file.</param>
        /// <param name="fileVariant">Current file variant.</param>
        /// <param name="progressTask">Current task.</param>
        /// <returns>File info to write, or null.</returns>
        protected override IFileChangeInfo ProcessFile(BackupOperation backupOperation,
            string sourcePath, string targetPath, IFileChangeInfo fileInfo, BaseEntry baseEntry, IFileVariant fileVariant,
            IProgressMonitorTask progressTask)
        {
            // get last modified
            byte[] checksum = null;

            // Apply variant
            switch (backupOperation)
            {
                case BackupOperation.None:
                    fileInfo = null;
                    break;

                case BackupOperation.FileCopy:
                    try
                    {
                        CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
                        // write checksum information until process completion
                        fileVariant.OriginalFileChangeInfo.Checksum = checksum;

                        // register target file to search for moves.
                        if (MoveDetector != null)
                        {
                            MoveDetector.RecordTargetFile(TargetDirectory,
                                fileVariant.FullName, fileInfo.ModificationTime, fileInfo.Length, checksum);
                        }
                    }
                        // silently ignore this exception, assuming it is an deleted / locked file
                    catch (FileNotFoundException)
                    {
                        // results in null and will not be written
                        return null;
                    }

                    break;

                case BackupOperation.FileVariantHardlink:
                    // save to link script
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.Link, sourcePath, targetPath);
                    }
                    else
                    {
                        LinkFile(FileType.FileHardlink, sourcePath, targetPath, fileVariant, progressTask);
                    }
                    // copy variants file change info to result
                    fileInfo = fileInfo.ChangeTo(sourcePath);
                    fileInfo.Checksum = fileVariant.UnchangedChecksum;
                    break;

                case BackupOperation.FileInnerHardlink:
                    // To speed up creating ahead, check a file or link creation for existence
                    if (FileSystem.FileExists(sourcePath))
                    {
                        // copy variants file change info to result
                        fileInfo = fileInfo.ChangeTo(sourcePath);

                        // save to link script
                        if (linkScript != null)
                        {
                            linkScript.WriteCommand(ShellCommands.Link, sourcePath, targetPath);
                        }
                        else
                        {
                            LinkFile(FileType.FileHardlink, sourcePath, targetPath, fileVariant, progressTask);
                        }
                    }
                    else
                    {
                        // fallback to copy mode
                        sourcePath = fileVariant.OriginalFileChangeInfo.GetPath(
                            baseEntry.GetOriginalPathForName(fileVariant.FullName), false);
                        CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
                        // write checksum information until process completion
                        fileVariant.OriginalFileChangeInfo.Checksum = checksum;
                        // data file needs to be written, as it was changed
                        fileInfo = fileInfo.ChangeFileType(FileType.File);
                    }
                    break;

                case BackupOperation.FileOuterHardlink:
                    // copy variants file change info to result
                    fileInfo = fileInfo.ChangeTo(sourcePath);
                    // save to link script
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.Link, sourcePath, targetPath);
                    }
                    else
                    {
                        LinkFile(FileType.FileHardlink, sourcePath, targetPath, fileVariant, progressTask);
                    }
                    break;

                case BackupOperation.FileInnerSoftlink:
                    // copy variants file change info to result
                    fileInfo = fileInfo.ChangeTo(sourcePath);
                    // save to link script
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.SymLink, sourcePath, targetPath);
                    }
                    else
                    {
                        // To speed up creating ahead, check a file or link creation for existence
                        if (FileSystem.FileExists(sourcePath))
                        {
                            LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
                        }
                        else
                        {
                            // add as forward link and set file info to null for not writing file info.
                            AddForwardLink(backupOperation, targetPath, sourcePath);
                        }
                    }
                    break;

                case BackupOperation.FileInnerCopy:
                    if (FileSystem.FileExists(sourcePath))
                    {
                        CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
                    }
                    else
                    {
                        sourcePath = fileVariant.OriginalFileChangeInfo.GetPath(
                            baseEntry.GetOriginalPathForName(fileVariant.FullName), false);
                        CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
                    }
                    break;

                case BackupOperation.FileOuterSoftlink:
                    // copy variants file change info to result
                    fileInfo = fileInfo.ChangeTo(sourcePath);
                    if (linkScript != null)
                    {
                        linkScript.WriteCommand(ShellCommands.SymLink, sourcePath, targetPath);
                    }
                    else
                    {
                        LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
                    }
                    break;
            }

            // create no checksum where not provided (dir)
            if (fileInfo != null && checksum != null)
            {
                fileInfo.Checksum = checksum;
            }
            return fileInfo;
        }

        /// <summary>
        /// Finalize the worker.
        /// </summary>
        protected override void Finalize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, bool failed)
        {
            // Call default
            base.Finalize(workerRunControl, workingTask, failed);

            // close link script file
            if (linkScript != null)
            {
                linkScript.CloseFile();
            }
        }
    }
}
