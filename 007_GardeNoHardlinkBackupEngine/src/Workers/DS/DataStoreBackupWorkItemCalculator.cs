using System;
using System.Collections.Generic;

using GardeNo.Utilities;
using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.Workers.DS
{
    /* ###################################################################################### */

    /// <summary>
    /// A calculator for the data store back-up jobs.
    /// </summary>
    public class DataStoreBackupWorkItemCalculator : AbstractBackupWorkItemCalculator
    {
        #region Fields

        private readonly IBackupTarget _backupTarget;
        private readonly DataStore _dataStore;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataStoreBackupWorkItemCalculator"/> class.
        /// </summary>
        /// <param name="dataStore">The data store (to compare the <see cref="IFileVariant"/> e.g. for shredding).</param>
        /// <param name="backupSettings">The settings for the back-up process.</param>
        /// <param name="backupTarget">The target for the back-up job to execute.</param>
        public DataStoreBackupWorkItemCalculator(DataStore dataStore, IBackupTarget backupTarget, FileBackupSettings backupSettings) : base(backupSettings)
        {
            ArgumentChecker.CheckNotNull(dataStore, "dataStore");
            ArgumentChecker.CheckNotNull(backupTarget, "backupTarget");

            _dataStore = dataStore;
            _backupTarget = backupTarget;
        }

        #endregion

        #region Misc Methods

        /// <summary>
        /// Gets the target root directory for the specified name.
        /// </summary>
        /// <param name="fullName">The 'full name' path.</param>
        /// <returns>The target root directory for the specified name.</returns>
        public override string GetTargetRootDirectoryForName(string fullName)
        {
            // The argument is ignored: in a data store back-up, every name shares the single
            // target directory of the target backup set.
            return _backupTarget.TargetBackupSet.TargetDirectory;
        }

        /// <summary>
        /// Gets the target path for the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The target path for the specified name.</returns>
        public override string GetTargetPathForName(string name)
        {
            ArgumentChecker.CheckNotNull(name, "name");

            return PathUtilities.CombinePaths(_backupTarget.TargetBackupSet.TargetDirectory, name);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates the back-up job for the specified <see cref="IFileVariant" /> (contains the 'original' path information).
        /// </summary>
        /// <param name="fileVariant">The <see cref="IFileVariant" /> (contains the 'original' path information).</param>
        /// <returns>The back-up job</returns>
        public override BackupWorkItem CreateBackupWorkItem(IFileVariant fileVariant)
        {
            IFileInfo source;
            // The order matters. The plain operation is calculated first, and the shredding step
            // then refines it, because that step depends on the result, for example None or
            // FileVariantHardlink.
            BackupOperation operation = CalculateBackupOperation(fileVariant, out source);

            IFileInfo target;
            operation = CalculateShreddedBackupOperation(operation, fileVariant, out target);

            // The historic entry is looked up by full name only; the calculated operation does not
            // influence it.
            var historicEntry = FileVariantStore.GetBaseEntry(fileVariant.FullName);
            string targetPath = GetTargetPathForName(fileVariant.FullName);

            // The info from the shredding step wins. It is set only for the ShredFile and
            // ShreddedFileRebuild paths, and otherwise the first step's info is used.
            return new BackupWorkItem(operation, target ?? source, targetPath, fileVariant, historicEntry);
        }

        /// <summary>
        /// Recalculates the back-up operation for the back-up job.
        /// </summary>
        /// <param name="backupWorkItem">The back-up job to execute.</param>
        public override void RecalculateBackupWorkItem(BackupWorkItem backupWorkItem)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");

            IFileInfo source;
            // The same two-step calculation as CreateBackupWorkItem, so a recalculated item gets
            // the same operation that a fresh one would.
            BackupOperation operation = CalculateBackupOperation(backupWorkItem.FileVariant, out source);
            IFileInfo target;
            operation = CalculateShreddedBackupOperation(operation, backupWorkItem.FileVariant, out target);

            backupWorkItem.SetBackupOperation(operation, target ?? source);
        }

        /// <summary>
        /// Calculates the back-up operation for the specified file variant (including 'original' path information).
        /// </summary>
        /// <param name="fileVariant">The file variant (including 'original' path information).</param>
        /// <returns>The back-up operation.</returns>
        public override BackupOperation CalculateBackupAction(IFileVariant fileVariant)
        {
            IFileInfo source;
            var operation =  CalculateBackupOperation(fileVariant, out source);

            // The source returned by the first step is overwritten by the out parameter, which is
            // harmless because only the operation is returned.
            return CalculateShreddedBackupOperation(operation, fileVariant, out source);
        }

        /// <summary>
        /// Adjusts the operation for files that are split into parts, or that are stored as parts
        /// (Partition). The out info is non-null only when the original info must be used as the
        /// source for splitting or rebuilding.
        /// </summary>
        protected virtual BackupOperation CalculateShreddedBackupOperation(BackupOperation operation, IFileVariant fileVariant, out IFileInfo source)
        {
            source = null;

            if(fileVariant.OriginalFileInfo != null)
            {
                var fileType = fileVariant.OriginalFileInfo.FileType;

                switch(fileType)
                {
                    case FileType.Hardlink:
                    case FileType.File:
                        {
                            if(operation == BackupOperation.None)
                                return BackupOperation.None;

                            // look if file will be shredded (a file that is larger as possible in one partition - especially for DVD or BD-R)

                            bool useShredderPartition = BackupSettings.PartitionFileAcceptor != null ? BackupSettings.PartitionFileAcceptor(fileVariant.OriginalFileInfo) : false;
                            bool calcChecksum = BackupSettings.CalcChecksumFileAcceptor != null ? BackupSettings.CalcChecksumFileAcceptor(fileVariant.OriginalFileInfo) : false; ;

                            if(useShredderPartition)
                            {
                                // If an identical stored version exists and no checksum is
                                // required, the existing hard link is kept instead of splitting
                                // the file again.
                                if(operation == BackupOperation.FileVariantHardlink && !calcChecksum)
                                    return BackupOperation.FileVariantHardlink;

                                // The original file, not the stored version chosen earlier, must
                                // be read when splitting.
                                source = fileVariant.OriginalFileInfo;
                                return BackupOperation.ShredFile;
                            }
                            else
                                return operation;
                        }
                    // For an entry stored as parts, an existing version is always hard-linked and
                    // is never checked against the checksum acceptor.
                    case FileType.Partition:
                        {
                            if(operation == BackupOperation.None)
                                return BackupOperation.None;
                            else if(operation == BackupOperation.FileVariantHardlink)
                                return BackupOperation.FileVariantHardlink;

                            // If the acceptor still accepts the entry, the parts are synced;
                            // otherwise the file is rebuilt from its parts.
                            if(BackupSettings.PartitionFileAcceptor != null && BackupSettings.PartitionFileAcceptor(fileVariant.OriginalFileInfo))
                                return BackupOperation.ShreddedFileSync;

                            source = fileVariant.OriginalFileInfo;
                            return BackupOperation.ShreddedFileRebuild;
                        }
                }
            }

            return operation;
        }

        #endregion

        /*
         * Calculate the backup operation.
         */
        #region Get Back-Up Operation

        /// <summary>
        /// Calculates the back-up operation for the file variant (including 'original' path information).
        /// </summary>
        /// <param name="fileVariant">The file variant (including 'original' path information).</param>
        /// <param name="source">The source path which is different than the path defined in the file variant (including 'original' path information).</param>
        /// <returns>The back-up operation.</returns>
        protected BackupOperation CalculateBackupOperation(IFileVariant fileVariant, out IFileInfo source)
        {
            ArgumentChecker.CheckNotNull(fileVariant, "fileVariant");

            source = null;

            // Any failure, including data store errors, is wrapped together with the file variant
            // and the source found so far, to locate the failing entry.
            try
            {
                if(fileVariant.OriginalFileInfo == null)
                {
                    source = null;
                    return BackupOperation.None;
                }
                else
                {
                    if(fileVariant.OriginalFileInfo == null)
                        return BackupOperation.None;

                    // Entries whose info reports an error are skipped, not copied.
                    if(fileVariant.OriginalFileInfo.HasError)
                        return BackupOperation.None;

                    source = fileVariant.OriginalFileInfo;

                    switch(fileVariant.OriginalFileInfo.FileType)
                    {
                        case FileType.Directory:
                            return BackupOperation.DirectoryCreate;
                        case FileType.DirectorySymlink:
                        case FileType.DirectoryJunction:
                            {
                                bool isRootSameAsSource;
                                return CalculateLinkOperation(fileVariant, out source, out isRootSameAsSource);
                            }
                        case FileType.File:
                        case FileType.Hardlink:
                            {
                                // The store is opened before each lookup, so this method does not
                                // rely on the caller having opened it.
                                _dataStore.Open();

                                // The lookup matches on full name, modification time, length and
                                // checksum. A hit means an identical version is already stored and
                                // can be hard-linked.
                                var fileVersion = _dataStore.FindFileVersion(fileVariant.FullName, fileVariant.OriginalFileInfo.Attributes.ModificationTime, fileVariant.OriginalFileInfo.Length, fileVariant.OriginalFileInfo.Checksum, true, true);

                                if(fileVersion != null)
                                {
                                    // The source becomes a copy of the info pointing at the stored
                                    // file, and it takes the stored checksum, so the hard link is
                                    // made to the stored version.
                                    source = fileVariant.OriginalFileInfo.CopyTo(fileVersion.StorePath);
                                    source.Checksum = fileVersion.Checksum;
                                    return BackupOperation.FileVariantHardlink;
                                }
                                else
                                {
                                    // A hard link with no stored match is treated as a link, not
                                    // copied.
                                    if(fileVariant.OriginalFileInfo.FileType == FileType.Hardlink)
                                    {
                                        bool isRootSameAsSource;
                                        return CalculateLinkOperation(fileVariant, out source, out isRootSameAsSource);
                                    }
                                    else
                                    {
                                        source = fileVariant.OriginalFileInfo;
                                        return BackupOperation.FileCopy;
                                    }
                                }
                            }
                        case FileType.Partition:
                            {                                
                                _dataStore.Open();

                                // The lookup for an entry stored as parts skips the checksum
                                // comparison.
                                var fileVersion = _dataStore.FindFileVersion(fileVariant.FullName, fileVariant.OriginalFileInfo.Attributes.ModificationTime, fileVariant.OriginalFileInfo.Length, /* shredded is same checksum as file */ false, true);

                                if(fileVersion != null)
                                {
                                    source = fileVariant.OriginalFileInfo.CopyTo(fileVersion.StorePath);
                                    source.Checksum = fileVersion.Checksum;
                                    return BackupOperation.FileVariantHardlink;
                                }

                                source = fileVariant.OriginalFileInfo;

                                // The same sync-or-rebuild rule as in
                                // CalculateShreddedBackupOperation, so both steps agree for
                                // entries stored as parts.
                                if(BackupSettings.PartitionFileAcceptor != null && BackupSettings.PartitionFileAcceptor(fileVariant.OriginalFileInfo))
                                    return BackupOperation.ShreddedFileSync;

                                source = fileVariant.OriginalFileInfo;
                                return BackupOperation.ShreddedFileRebuild;
                            }
                        case FileType.OtherSymlink:
                            {
                                bool isRootSameAsSource;
                                return CalculateLinkOperation(fileVariant, out source, out isRootSameAsSource);
                            }
                        // Any file type not listed is not backed up.
                        default:
                            return BackupOperation.None;
                    }

                }
            }
            catch(Exception ex)
            {
                throw new Exception(string.Format("From calculating the back-up operation (CalculateActionAndSource) for '{0}' (source: '{1}') follows an error.", fileVariant, source), ex);
            }
        }
        #endregion
    }

    /* ###################################################################################### */
}
