/*
 * Carries out restore work items, applying each directory and file operation to the target tree.
 * Directory items are handled when entered (create, junction, softlink) and when finished
 * (attributes, delete); file items are copied, hardlinked, symlinked or deleted. Inner link items
 * are created at once only when their source name sorts before their target name or the item is
 * being redone as pushed back; otherwise they are pushed back. When a copy source is missing, the
 * target directories of LookUpBackupSets are searched for a copy under the same relative path.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.Workers.Restore
{
    public class RestoreWorkItemProcessor : AbstractFileBackupWorkItemProcessor
    {

        #region Constructors

        public RestoreWorkItemProcessor()
            : base()
        { 
        }

        #endregion


        /// <summary>
        /// The mode is kept on the work item calculator, not here, so the container's
        /// BackupWorkItemCalculator must be a RestoreWorkItemCalculator, or both accessors throw an
        /// InvalidCastException.
        /// </summary>
        public RestoreMode RestoreMode
        {
            get { return ((RestoreWorkItemCalculator)WorkItemContainer.BackupWorkItemCalculator).RestoreMode; }
            set { ((RestoreWorkItemCalculator)WorkItemContainer.BackupWorkItemCalculator).RestoreMode = value; }
        }

        /// <summary>
        /// While this is null, or empty, getBackupSetTargetDirectory finds nothing and a missing
        /// copy source is not replaced.
        /// </summary>
        private BackupSetTO[] lookUpBackupSets = null;

        public BackupSetTO[] LookUpBackupSets
        {
            get { return lookUpBackupSets; }
            set { lookUpBackupSets = value; }
        }

        #region Helper Methodes

        #region Helper methode "getBackupSetTargetDirectory" - search for a -possible older- copy of the specified file

        /// <summary>
        /// Builds the full path of anRelativePathName under each backup set's target directory and
        /// returns the first that exists, scanning from the last array element to the first. With
        /// sets [A, B, C], C is checked first and A last. Returns null when no set holds the file.
        /// </summary>
        private string getBackupSetTargetDirectory(string anRelativePathName)
        {

            if (lookUpBackupSets != null)
            {

                for (var i = lookUpBackupSets.Length - 1; i >= 0; i--)
                {

                    var aBackupSetTargetDirectory = lookUpBackupSets[i].TargetDirectory;

                    var aSourcePath = PathUtilities.CombinePaths(aBackupSetTargetDirectory, anRelativePathName);
                    
                    if ( FileSystem.FileExists(aSourcePath) )
                    {
                        return aSourcePath;
                    }
                }
            }

            return null;

        }

        #endregion

        /// <summary>
        /// Method to get the <b>CopyFileOptions</b> for a specified <see cref="IFileInfo"/>
        /// </summary>
        /// <param name="source">the interested <see cref="IFileInfo"/></param>
        /// <returns>the <see cref="CopyFileOptions"/> of the base class, extended by <see cref="CopyFileOptions.AssumeExists"/>.</returns>
        protected override CopyFileOptions GetCopyFileOptions(IFileInfo source)
        {
            // Every copy made here gets the base options plus AssumeExists, whatever the source
            // file.
            return base.GetCopyFileOptions(source) | CopyFileOptions.AssumeExists;
        }
        #endregion

        #region Implementation of AbstractFileBackupWorkItemProcessor

        protected override void CalculateTotalWork(BackupWorkItem workItem)
        {
            // Only items still in the Created state add their work to the progress total; items in
            // any other state add nothing.
            if (workItem.WorkItemState == BackupWorkItemState.Created)
            {
                base.ProgressCalculator.AddTotalWork(workItem.Operation, workItem.TotalWork);
            }
        }

        protected override void EnterDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {
            

            switch (backupWorkItem.Operation)
            {
                case BackupOperation.DirectoryCreate:
                    // An existing target directory is kept as it is and not created again.
                    if (!FileSystem.DirectoryExists(backupWorkItem.TargetPath))
                        CreateDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath);
                    break;
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerJunction:

                    // Outer junctions are made at once. An inner junction is made now only if its
                    // source path sorts before its target path, or on the pushed-back pass;
                    // otherwise it is deferred by pushing the item back.
                    if (backupWorkItem.Operation == BackupOperation.DirectoryOuterJunction || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || this.IsPushedBack)
                    {
                        this.CreateJunction(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    }
                    else
                    {
                        this.PushBackWorkItem(backupWorkItem); 
                    }
                    break;
                case BackupOperation.DirectoryOuterSoftlink:
                case BackupOperation.DirectoryInnerSoftlink:
                    // Same ordering rule as for junctions, applied to directory softlinks.
                    if (backupWorkItem.Operation == BackupOperation.DirectoryOuterSoftlink || FileNameComparer.CompareDirectoryNames(backupWorkItem.SourcePath, true, backupWorkItem.TargetPath, true) < 0 || this.IsPushedBack)
                    {
                        this.LinkDirectory(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    }
                    else
                    {
                        this.PushBackWorkItem(backupWorkItem);
                    }
                    break;
                // Nothing is done on entry; a DirectoryDelete item is deleted in FinishDirectory,
                // after the directory's contents have been processed.
                case BackupOperation.DirectoryDelete:
                    //Deteced: Operation Directory delete is disabled
                    break;
            }
        }

        protected override void FinishDirectory(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {

            switch (backupWorkItem.Operation)
            {
                case BackupOperation.DirectoryCreate:
                    // The flag is true when the source path differs from its cleaned root path, so
                    // it is false only for a source that is itself a root.
                    var isRootDirectory = !PathUtilities.GetRootPath(backupWorkItem.SourcePath).Equals(PathUtilities.GetCleanPathName(backupWorkItem.SourcePath));

                    // Attributes, and security information when the settings ask for it, are
                    // applied only once the directory is finished.
                    FileSystem.ApplyFileAttributes(backupWorkItem.TargetPath, backupWorkItem.Target.Attributes, isRootDirectory, true, true, true, BackupSettings.ApplySecurityInformation);
                    break;
                case BackupOperation.DirectoryDelete:
                    DeleteDirectory(backupWorkItem.FullName, backupWorkItem.TargetPath, true, null, -1);
                    break;
                case BackupOperation.DirectoryOuterSoftlink:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerJunction:
                    break;
            }
        }

        protected override void ProcessFile(BackupWorkItem backupWorkItem, IWorkTask workTask)
        {

            switch (backupWorkItem.Operation)
            {

                case BackupOperation.FileDelete:
                    DeleteFile(backupWorkItem.FullName, backupWorkItem.TargetPath, -1);
                    break;

                case BackupOperation.FileCopy:

                    // The copy's checksum is stored on Target. If the source is gone, the backup
                    // sets are searched by the item's relative name. If none holds it, the
                    // original Source is still passed to CopyFile.
                    if (FileSystem.FileExists(backupWorkItem.SourcePath))
                    {
                        backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath, ((string)null), -1));
                    }
                    else
                    {

                        var aFallbackPath = getBackupSetTargetDirectory(backupWorkItem.FullName);
                        var aFallbackSource = aFallbackPath == null ? backupWorkItem.Source : backupWorkItem.Source.CopyTo(aFallbackPath);

                        backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName, aFallbackSource, backupWorkItem.TargetPath, ((string)null), -1));
                    }


                    break;

                // FileMove, ShredFile and ShreddedFileSync items do nothing during a restore.
                case BackupOperation.FileMove:
                    break;

                case BackupOperation.ShredFile:
                    break;

                case BackupOperation.ShreddedFileRebuild:
                    // Shredded files are rebuilt with the same copy options as plain copies,
                    // AssumeExists included.
                    RebuildShreddedFile(backupWorkItem, GetCopyFileOptions(backupWorkItem.Source), null, -1);
                    break;

                case BackupOperation.ShreddedFileSync:
                    break;

                // None items and file-variant hardlinks touch no file. Both are counted as
                // FileVariantHardlink with zero size and zero time, so they still appear in the
                // statistics.
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.None:
                    WorkerStatus.OperationStatistics.AddElement(BackupOperation.FileVariantHardlink, 0, TimeSpan.Zero);
                    break;


                case BackupOperation.FileInnerHardlink:

                    // Any existing target file is removed first, so that the link does not meet a
                    // file already at the target path.
                    if (FileSystem.FileExists(backupWorkItem.TargetPath))
                        FileSystem.DeleteFile(backupWorkItem.TargetPath, null);

                    // With the source missing, the file is copied from Original, and OriginalPath
                    // is passed along to CopyFile; no checksum is recorded for this copy.
                    if (!FileSystem.FileExists(backupWorkItem.SourcePath))
                    {
                        //Try hardlink-copy instead:
                        CopyFile(backupWorkItem.FullName, backupWorkItem.Original, backupWorkItem.TargetPath, backupWorkItem.OriginalPath, -1);
                    }
                    else //hardlink-copy won't be necessary if source-file exists, we simply could hardlink without glacking the integrity:
                    {
                        HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    }

                    break;

                case BackupOperation.FileOuterHardlink:

                    // Unlike inner hardlinks, outer hardlinks have no fallback: the link is
                    // attempted whether or not the source exists.
                    if (FileSystem.FileExists(backupWorkItem.TargetPath))
                        FileSystem.DeleteFile(backupWorkItem.TargetPath, null);

                    HardLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);

                    break;
                case BackupOperation.FileOuterSoftlink:
                case BackupOperation.FileInnerSoftlink:
                    if (FileSystem.FileExists(backupWorkItem.TargetPath))
                        FileSystem.DeleteFile(backupWorkItem.TargetPath, null);

                    // Outer softlinks are made at once. An inner softlink is made only if its
                    // source name sorts before its target name, or on the pushed-back pass. The
                    // target file was already deleted above, even when the item is pushed back.
                    if (backupWorkItem.Operation == BackupOperation.FileOuterSoftlink || FileNameComparer.CompareFileNames(backupWorkItem.SourcePath, backupWorkItem.TargetPath) < 0 || this.IsPushedBack)
                    {
                        this.SymLinkFile(backupWorkItem.FullName, backupWorkItem.SourcePath, backupWorkItem.TargetPath, true);
                    }
                    else
                    {
                        this.PushBackWorkItem(backupWorkItem);
                    }
                    break;
                case BackupOperation.FileInnerCopy:

                    if (FileSystem.FileExists(backupWorkItem.TargetPath))
                        FileSystem.DeleteFile(backupWorkItem.TargetPath, null);

                    // As with inner hardlinks, a missing source falls back to Original, but here
                    // without OriginalPath and without keeping the checksum.
                    if (FileSystem.FileExists(backupWorkItem.SourcePath))
                    {
                        backupWorkItem.Target.CopyChecksumFrom(CopyFile(backupWorkItem.FullName, backupWorkItem.Source, backupWorkItem.TargetPath, ((string)null), -1));
                    }
                    else
                    {
                        CopyFile(backupWorkItem.FullName, backupWorkItem.Original, backupWorkItem.TargetPath, ((string)null), -1);
                    }
                    break;
            }
        }

        /// <summary>
        /// The restore keeps no state that would need finishing, whether or not the run failed.
        /// </summary>
        protected override void FinishWork(bool failed)
        {

        }


        #endregion

    }

}
