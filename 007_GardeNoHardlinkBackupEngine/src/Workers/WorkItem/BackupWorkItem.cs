/*
 * BackupWorkItem describes one backup step for a file variant: an operation, an optional source,
 * and a target file info. The target is built from the source, or from the variant's first file
 * info when there is no source, with a file type chosen by the operation. Items are stored in an
 * array on the variant's Tag, one slot per backup target index, so other code finds a variant's
 * item through GetFromFileVariant. The state machine runs Created, PreBackupOperation,
 * BackupOperation, PostBackupOperation, Complete. Operation ids are enum names, and a "_" prefix
 * marks the finish step of a non-file target. Static helpers estimate work units per operation.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Worker.WorkItem;

namespace GardeNo.HardlinkBackup.Engine.Workers.WorkItem
{
    public class BackupWorkItem : AbstractWorkItem
    {
        /// <summary>
        /// GetOperationId puts this prefix before the operation name for non-file targets when a
        /// directory is not being entered, and IsFinishOperation tests for it.
        /// </summary>
        private static readonly string OperationFinishMark = "_";

        private readonly IFileVariant fileVariant;
        private readonly BaseEntry baseEntry;
        /// <summary>
        /// operation, source and target are replaced together by Init, both from the constructor
        /// and from SetBackupOperation.
        /// </summary>
        private BackupOperation operation;

        private IFileInfo source;
        private IFileInfo target;

        public BackupWorkItem(BackupOperation operation, IFileInfo source, string targetPath, IFileVariant fileVariant,
            BaseEntry baseEntry)
        {
            ArgumentChecker.CheckNotNull(fileVariant, "fileVariant");
            ArgumentChecker.CheckNotNull(baseEntry, "baseEntry");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            this.fileVariant = fileVariant;
            this.baseEntry = baseEntry;

            Init(operation, source, targetPath);
        }
        

        /// <summary>
        /// Keeps the current target path and rebuilds the target from the new source, so it relies
        /// on target having been set by the constructor.
        /// </summary>
        public void SetBackupOperation(BackupOperation operation, IFileInfo source)
        {
            Init(operation, source, target.FilePath);
        }

        private void Init(BackupOperation newOperation, IFileInfo newSource, string targetPath)
        {
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            source = newSource;
            operation = newOperation;

            // With a null source the variant's first file info supplies the file type, the path
            // given to link operations, and the checksum.
            IFileInfo refSource = (source == null ? fileVariant.FirstFileInfo : source);

            FileType targetFileType = refSource.FileType;
            // Link operations pass the reference path as the one extra string to CopyTo; every
            // other operation passes an empty array.
            string[] addStrings = new string[0];
            switch (newOperation)
            {
                // None keeps the reference type, which is also the result for any operation not
                // listed below.
                case BackupOperation.None:
                    targetFileType = refSource.FileType;
                    break;
                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryDelete:
                    targetFileType = FileType.Directory;
                    break;
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                    targetFileType = FileType.DirectorySoftLink;
					addStrings = addStrings.Add(refSource.FilePath);
                    break;
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                    targetFileType = FileType.Junction;
					addStrings = addStrings.Add(refSource.FilePath);
                    break;
                case BackupOperation.FileInnerCopy:
                case BackupOperation.FileCopy:
                case BackupOperation.FileMove:
                case BackupOperation.FileDelete:
                case BackupOperation.ShreddedFileRebuild:
                    targetFileType = FileType.File;
                    break;
                case BackupOperation.FileVariantHardlink:
                    targetFileType = FileType.HardLink;
                    break;
                case BackupOperation.FileInnerHardlink:
                    targetFileType = FileType.HardLink;
					addStrings = addStrings.Add(refSource.FilePath);
                    break;
                case BackupOperation.FileOuterHardlink:
                    targetFileType = FileType.HardLink;
					addStrings = addStrings.Add(refSource.FilePath);
                    break;
                case BackupOperation.FileInnerSoftlink:
                case BackupOperation.FileOuterSoftlink:
                    targetFileType = FileType.SoftLink;
					addStrings = addStrings.Add(refSource.FilePath);
                    break;
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                    targetFileType = FileType.ShreddedFile;
                    break;
            }

            // CopyTo yields the target file info at targetPath with the type chosen above.
            target = refSource.CopyTo(targetFileType, targetPath, addStrings);

            // A target with no security description takes its security from the variant's original
            // file, when there is one.
            if (String.IsNullOrEmpty(target.Attributes.SecurityDescription) && fileVariant.OriginalFileInfo != null)
            {
                target.CopySecurityFrom(fileVariant.OriginalFileInfo);
            }

            // The checksum is carried over from the reference file, whichever type the target
            // ended up with.
            target.Checksum = refSource.Checksum;
        }

        public BackupWorkItemState WorkItemState
        {
            get { return GetWorkItemState<BackupWorkItemState>(); }
        }

        /// <summary>
        /// Each call advances one step, for example BackupOperation to PostBackupOperation.
        /// Complete maps to itself, and values outside the listed states come back unchanged.
        /// </summary>
        protected override int GetSuccessorWorkItemState(int workItemState)
        {
            BackupWorkItemState state = (BackupWorkItemState)workItemState;
            BackupWorkItemState result = state;
            switch (state)
            {
                case BackupWorkItemState.Created:
                    result = BackupWorkItemState.PreBackupOperation;
                    break;
                case BackupWorkItemState.PreBackupOperation:
                    result = BackupWorkItemState.BackupOperation;
                    break;
                case BackupWorkItemState.BackupOperation:
                    result = BackupWorkItemState.PostBackupOperation;
                    break;
                case BackupWorkItemState.PostBackupOperation:
                    result = BackupWorkItemState.Complete;
                    break;
                case BackupWorkItemState.Complete:
                    break;
            }
            return (int)result;
        }

        public override string Name
        {
            get { return FullName; }
        }

        /// <summary>
        /// Returns null when Tag holds no array, or when the array is too short. For example, with
        /// length 2 and backupIndex 3 the result is null. A slot that was never filled is also
        /// null.
        /// </summary>
        public static BackupWorkItem GetFromFileVariant(IFileVariant fileVariant, int backupIndex)
        {
            ArgumentChecker.CheckNotNull(fileVariant, "fileVariant");
            ArgumentChecker.CheckRange(backupIndex, 0, 255, "backupIndex");

            BackupWorkItem[] backupTaskArray = (BackupWorkItem[])fileVariant.Tag;

            if (backupTaskArray != null && backupTaskArray.Length > backupIndex)
            {
                return backupTaskArray[backupIndex];
            }

            return null;
        }

        public static BackupWorkItem[] GetAllFromFileVariant(IFileVariant fileVariant)
        {
            // Returns Tag as it stands, which is null if no item has been stored yet.
            return (BackupWorkItem[])fileVariant.Tag;
        }

        /// <summary>
        /// Grows the array to backupIndex + 1 slots. If Tag is null and the index is 2, a new array
        /// of length 3 is made, and slots 0 and 1 stay null. Unlike GetFromFileVariant, there is no
        /// range check here.
        /// </summary>
        public void SetToFileVariant(int backupIndex)
        {
            BackupWorkItem[] backupTaskArray = (BackupWorkItem[])fileVariant.Tag;

            int newLength = backupIndex + 1;
            if (backupTaskArray == null)
            {
                backupTaskArray = new BackupWorkItem[newLength];
                fileVariant.Tag = backupTaskArray;
            }
            else if (backupTaskArray.Length < newLength)
            {
                // Tag is reassigned to the array EnsureLength returns, so later lookups see the
                // grown array.
                backupTaskArray = backupTaskArray.EnsureLength<BackupWorkItem>(newLength, false);
                fileVariant.Tag = backupTaskArray;
            }

            backupTaskArray[backupIndex] = this;
        }

        public IFileVariant FileVariant
        {
            get { return fileVariant; }
        }

        public BaseEntry BaseEntry
        {
            get { return baseEntry; }
        }

        public BackupOperation Operation
        {
            get { return operation; }
        }

        /// <summary>
        /// For example, DirectoryCreate on a directory target gives "DirectoryCreate" when entering
        /// the directory and "_DirectoryCreate" otherwise. A null or file target always gets the
        /// plain name.
        /// </summary>
        public string GetOperationId(bool isEnterDirectory)
        {
            string operationId = GetTaskIdForOperation(operation);
            if ((Target == null || Target.FileType.IsFile()) || isEnterDirectory)
            {
                return operationId;
            }
            return OperationFinishMark + operationId;
        }

        public static bool IsFinishOperation(string operationId)
        {
            ArgumentChecker.CheckNotNull(operationId, "operationId");

            return operationId.StartsWith(OperationFinishMark);
        }

        public static string GetTaskIdForOperation(BackupOperation operation)
        {
            // Enum.GetName returns null for a value with no defined name.
            return Enum.GetName(typeof(BackupOperation), operation);
        }

        public string FullName
        {
            get { return fileVariant.FullName; }
        }

        public string OriginalPath
        {
            // Null when the variant has no original file. Otherwise baseEntry maps the variant's
            // full name to its original path.
            get { return (fileVariant.OriginalFileInfo == null ? null : baseEntry.GetOriginalPathForName(fileVariant.FullName)); }
        }

        public IFileInfo Original
        {
            // A new file info is created on every read, copied to the original path.
            get { return (fileVariant.OriginalFileInfo == null ? null : fileVariant.OriginalFileInfo.CopyTo(baseEntry.GetOriginalPathForName(fileVariant.FullName))); }
        }

        public string TargetPath
        {
            get { return target.FilePath; }
        }

        public IFileInfo Source
        {
            get { return source; }
        }

        public string SourcePath
        {
            get { return (source == null ? null : source.FilePath); }
        }

        public string SourceDisplayPath
        {
            get
            {
                if (source == null)
                {
                    return null;
                }

                // This is a reference comparison. Only when the source is the original file object
                // itself is the path mapped through GetOriginalNonReplacedPath.
                if (source == fileVariant.OriginalFileInfo)
                {
                    return baseEntry.GetOriginalNonReplacedPath(source.FilePath);
                }

                return source.FilePath;
            }
        }

        public IFileInfo Target
        {
            get { return target; }
        }

        /// <summary>
        /// Replaces the target directly, skipping Init's type selection, security copy and checksum
        /// copy.
        /// </summary>
        public void UpdateTarget(IFileInfo target)
        {
            ArgumentChecker.CheckNotNull(target, "target");

            this.target = target;
        }

        public long TotalWork
        {
            // Computed on each read from the current operation, so it follows SetBackupOperation.
            get { return CalculateTotalWork(Operation, FileVariant); }
        }

        /// <summary>
        /// Work units: byte-copying operations count kilobytes, metadata operations count 1, moves
        /// count 0.
        /// </summary>
        public static long CalculateTotalWork(BackupOperation operation, IFileVariant fileVariant)
        {
            ArgumentChecker.CheckNotNull(fileVariant, "fileVariant");

            long length;
            switch (operation)
            {
                case BackupOperation.None:
                case BackupOperation.FileMove:
                    break;
                case BackupOperation.FileCopy:
                case BackupOperation.FileInnerCopy:
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                case BackupOperation.ShreddedFileRebuild:
                    // A negative length counts as 0. Otherwise integer division truncates, so 5000
                    // bytes give 4 units and any file under 1024 bytes gives 0.
                    length = fileVariant.FirstFileInfo.Length;
                    if (length < 0)
                    {
                        return 0;
                    }

                    // fileSize in KByte
                    return length / 1024;

                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                case BackupOperation.DirectoryDelete:
                case BackupOperation.FileDelete:
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileOuterSoftlink:
                case BackupOperation.FileInnerSoftlink:
                    return 1;
            }

            // None and FileMove break out of the switch to here, as does any operation not listed.
            return 0;
        }

        /// <summary>
        /// Unlike CalculateTotalWork, DirectoryDelete, FileDelete and FileInnerCopy weigh 0 here, and
        /// names that do not parse also give 0 instead of throwing.
        /// </summary>
        public static int GetBackupOperationWorkFactor(string operation)
        {
            ArgumentChecker.CheckNotNull(operation, "operation");

            BackupOperation backupOp;

            // Enum.Parse is case-sensitive and throws for names it cannot match. The catch turns
            // any failure into a factor of 0.
            try
            {
                backupOp = (BackupOperation)Enum.Parse(typeof(BackupOperation), operation);
            }
            catch
            {
                return 0;
            }

            switch (backupOp)
            {
                case BackupOperation.None:
                case BackupOperation.FileInnerCopy:
                case BackupOperation.FileMove:
                case BackupOperation.DirectoryDelete:
                case BackupOperation.FileDelete:
                    break;

                case BackupOperation.FileCopy:
                case BackupOperation.ShredFile:
                case BackupOperation.ShreddedFileSync:
                case BackupOperation.ShreddedFileRebuild:
                    // 1024 is the same divisor CalculateTotalWork uses to turn bytes into
                    // kilobytes.
                    return 1024;

                case BackupOperation.DirectoryCreate:
                case BackupOperation.DirectoryInnerJunction:
                case BackupOperation.DirectoryOuterJunction:
                case BackupOperation.DirectoryInnerSoftlink:
                case BackupOperation.DirectoryOuterSoftlink:
                case BackupOperation.FileVariantHardlink:
                case BackupOperation.FileInnerHardlink:
                case BackupOperation.FileOuterHardlink:
                case BackupOperation.FileOuterSoftlink:
                case BackupOperation.FileInnerSoftlink:
                    return 1;
            }

            return 0;
        }
    }
}
