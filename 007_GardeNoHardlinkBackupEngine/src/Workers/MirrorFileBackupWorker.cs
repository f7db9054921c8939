/*
 * Brings an existing mirror in line with the current source by updating files and directories in
 * place inside the target directory. GetBackupOperation turns entries the base class would leave
 * alone into deletes when their compare state is Deleted, and maps FileVariantHardlink to None.
 * EnterDirectory, FinishDirectory and ProcessFile then carry out each operation against the target
 * tree. Inner links whose mirror-side source does not exist yet are passed to AddForwardLink, and
 * the HandleForeward overrides create such links when they are called with them. Paths removed
 * during the run are kept in a shared set, so a later delete of anything at or beneath a removed
 * path is skipped.
 */
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Progress;
using GardeNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	public class MirrorFileBackupWorker : AbstractFileBackupWorker
	{
		/// <summary>
		/// Lower-cased, normalized target paths that were deleted or replaced in this run.
		/// Directories are stored in suffixed form so CheckInDeletedMirrorPath can match them as
		/// ancestors.
		/// </summary>
		private HashSet<string> mirrorDeletedPaths = new HashSet<string>();
		public MirrorFileBackupWorker(FileVariantStore fileVariantStore, string targetDirectory, FileSystem fileSystem = null)
			: base(fileVariantStore, targetDirectory, fileSystem)
		{}

		private void AddDeletedMirrorPath(string path, bool isDirectory)
		{
			ArgumentChecker.CheckNotNull(path, "path");
			// Directories and files are normalized differently, so a stored directory and a lookup
			// that walks up to it produce the same string. Lower-casing makes the matching
			// case-insensitive.
			if (isDirectory)
			{
				path = PathUtilities.GetSuffixedPathName(path);
			}
			else
			{
				path = PathUtilities.GetCleanPathName(path);
			}
			path = path.ToLowerInvariant();
			// Additions are serialized on the worker instance; a path that is already present is
			// not added twice.
			lock (this)
			{
				if (!mirrorDeletedPaths.Contains(path))
				{
					mirrorDeletedPaths.Add(path);
				}
			}
		}

		private bool CheckInDeletedMirrorPath(string path, bool isDirectory)
		{
			// Returns early when nothing has been deleted yet, which also happens before the null
			// check runs.
			if (mirrorDeletedPaths.Count < 1)
			{
				return false;
			}
			ArgumentChecker.CheckNotNull(path, "path");

			if (isDirectory)
			{
				path = PathUtilities.GetSuffixedPathName(path);
			}
			else
			{
				path = PathUtilities.GetCleanPathName(path);
			}
			path = path.ToLowerInvariant();
			// Tests the path itself, then each parent in suffixed directory form, so a file
			// anywhere below a deleted directory counts as deleted. The walk ends once the parent
			// path becomes empty or whitespace.
			while (!string.IsNullOrWhiteSpace(path))
			{
				if (mirrorDeletedPaths.Contains(path))
				{
					return true;
				}
				path = PathUtilities.GetSuffixedPathName(PathUtilities.GetParentPath(path));
			}
			return false;
		}

		protected override AbstractFileBackupWorker.BackupOperation GetBackupOperation(BaseEntry baseEntry, IFileVariant fileVariant, out string sourcePath)
		{
			AbstractFileBackupWorker.BackupOperation backupOperation = base.GetBackupOperation(baseEntry, fileVariant, out sourcePath);
			switch (backupOperation)
			{
				case AbstractFileBackupWorker.BackupOperation.None:
					// An entry the base would leave untouched but whose compare state is Deleted
					// has to be removed from the mirror, as a directory or as a file.
					if (GetCompareState(fileVariant) == FileCompareState.Deleted)
					{
						if (fileVariant.IsDirectory)
							return AbstractFileBackupWorker.BackupOperation.DirectoryDelete;
						else
							return AbstractFileBackupWorker.BackupOperation.FileDelete;
					}
					else
						return AbstractFileBackupWorker.BackupOperation.None;
				// A variant the base would hardlink from a previous set is left as it is in the
				// mirror, so no operation is performed.
				case AbstractFileBackupWorker.BackupOperation.FileVariantHardlink:
					return AbstractFileBackupWorker.BackupOperation.None;
			}
			return backupOperation;
		}

		protected override IFileChangeInfo EnterDirectory(BackupOperation backupOperation, string sourcePath, string targetPath, BaseEntry baseEntry, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			IFileChangeInfo fileInfo = null;
			DateTime start = DateTime.Now;
			switch (backupOperation)
			{
				case BackupOperation.DirectoryCreate:
					if (!FileSystem.DirectoryExists(targetPath))
					{
						CreateDirectory(targetPath, fileVariant, progressTask);
					}
					else
					{
						IFilesystemEntryInfo dirInfo = FileSystem.GetFileSystemEntryInfo(targetPath);
						// The directory exists, but its name on disk does not match the wanted
						// last segment under ordinal comparison, for instance when only letter
						// case differs. The existing entry is deleted under its stored name,
						// recorded as deleted and recreated with the wanted name.
						if (!dirInfo.FileName.Equals(PathUtilities.GetLastPathSegment(targetPath), StringComparison.Ordinal))
						{
							Delete(PathUtilities.CombinePaths(PathUtilities.GetParentPath(targetPath), dirInfo.FileName), true, fileVariant, progressTask);
							AddDeletedMirrorPath(targetPath, true);
							CreateDirectory(targetPath, fileVariant, progressTask);
						}
						else
						{
							// An existing directory whose name matches exactly is kept and counted
							// as a linked directory with zero bytes.
							BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.LinkDirectory, 0, DateTime.Now.Subtract(start));
							UpdateBackupStatus(AbstractFileBackupWorker.BackupOperation.None, baseEntry.GetOriginalNonReplacedPath(sourcePath), targetPath);
						}
					}
					fileInfo = new FileChangeInfo(FileType.Directory, fileVariant.OriginalFileChangeInfo.ModificationTime);
					break;
				case BackupOperation.DirectoryInnerJunction:
				case BackupOperation.DirectoryOuterJunction:
					fileInfo = new ExtendedFileChangeInfo(FileType.DirectoryJunction, fileVariant.OriginalFileChangeInfo.ModificationTime, 0L, sourcePath);
					if (!FileSystem.DirectoryExists(targetPath))
					{
						// Outer links are created at once. An inner link is created only if its
						// source already exists in the mirror; otherwise it goes to
						// AddForwardLink.
						if ((backupOperation == BackupOperation.DirectoryOuterJunction) || FileSystem.DirectoryExists(sourcePath))
						{
							CreateJunction(sourcePath, targetPath, fileVariant, progressTask);
						}
						else
						{
							AddForwardLink(backupOperation, targetPath, sourcePath);
						}
					}
					else
					{
						BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.LinkDirectory, 0, DateTime.Now.Subtract(start));
					}
					break;
				case BackupOperation.DirectoryInnerSoftlink:
				case BackupOperation.DirectoryOuterSoftlink:
					fileInfo = new ExtendedFileChangeInfo(FileType.DirectorySymbolicLink, fileVariant.OriginalFileChangeInfo.ModificationTime, 0L, sourcePath);
					if (!FileSystem.DirectoryExists(targetPath))
					{
						if ((backupOperation == BackupOperation.DirectoryOuterSoftlink) || FileSystem.DirectoryExists(sourcePath))
						{
							LinkDirectory(sourcePath, targetPath, fileVariant, progressTask);
						}
						else
						{
							AddForwardLink(backupOperation, targetPath, sourcePath);
						}
						BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.LinkDirectory, 0, DateTime.Now.Subtract(start));
					}
					else
					{
						BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.LinkDirectory, 0, DateTime.Now.Subtract(start));
					}
					break;
				// Nothing is removed on entry; the directory is deleted in FinishDirectory.
				case BackupOperation.DirectoryDelete:
					{
						break;
					}
			}
			return fileInfo;
		}

		protected override void HandleForewardDirectoryLink(BackupOperation backupOperation, string sourcePath, string targetPath, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			// Only inner soft links and inner junctions are created here; any other operation is
			// ignored.
			switch (backupOperation)
			{
				case BackupOperation.DirectoryInnerSoftlink:
					LinkDirectory(sourcePath, targetPath, fileVariant, progressTask);
					break;
				case BackupOperation.DirectoryInnerJunction:
					CreateJunction(sourcePath, targetPath, fileVariant, progressTask);
					break;
			}
		}

		protected override void FinishDirectory(BackupOperation backupOperation, string sourcePath, string targetPath, BaseEntry baseEntry, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			switch (backupOperation)
			{
				case BackupOperation.DirectoryCreate:
					bool isRootDir = !PathUtilities.GetRootPath(sourcePath).Equals(PathUtilities.GetCleanPathName(sourcePath));
					// Directory information is copied from the source when the directory is
					// finished, passing the worker's CopySecurityInformation setting.
					FileSystem.CopyInformation(sourcePath, targetPath, isRootDir, false, true, true, CopySecurityInformation);
					break;
				case BackupOperation.DirectoryDelete:
					IFilesystemEntryInfo fso = FileSystem.GetFileSystemEntryInfo(targetPath);
					// The directory is deleted only if its stored name matches the last segment
					// exactly, so an entry found under a differently spelled name is left in
					// place.
					if (fso.FileName.Equals(PathUtilities.GetLastPathSegment(targetPath), StringComparison.Ordinal))
					{
						Delete(targetPath, true, fileVariant, progressTask);
					}
					break;
				case BackupOperation.DirectoryInnerJunction:
				case BackupOperation.DirectoryOuterJunction:
				case BackupOperation.DirectoryInnerSoftlink:
				case BackupOperation.DirectoryOuterSoftlink:
					break;
			}
		}

		protected override IFileChangeInfo ProcessFile(BackupOperation backupOperation, string sourcePath, string targetPath, IFileChangeInfo fileInfo, BaseEntry baseEntry, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			byte[] checksum = null;
			switch (backupOperation)
			{
				case BackupOperation.FileDelete:
					// Skipped when the file or any of its ancestor directories has already been
					// removed in this run.
					if (!CheckInDeletedMirrorPath(targetPath, false))
					{
						Delete(targetPath, false, fileVariant, progressTask);
					}
					fileInfo = null;
					break;
				case BackupOperation.FileCopy:
					// An existing target is deleted and recorded before the copy, so a later
					// FileDelete for the same path does nothing.
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
						AddDeletedMirrorPath(targetPath, false);
					}
					try
					{
						CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
						// update checksum in original change info since it could be changed from renamed or rewritten file
						fileVariant.OriginalFileChangeInfo.Checksum = checksum;
						// When a move detector is present, the copied file is recorded with the
						// entry's modification time, its length and the new checksum; fileInfo
						// must not be null at this point.
						if (MoveDetector != null)
						{
							MoveDetector.RecordTargetFile(TargetDirectory, fileVariant.FullName, fileInfo.ModificationTime, fileInfo.Length, checksum);
						}
					}
					catch (FileNotFoundException)
					{
						// File could be moved to an other directory
						return null;
					}
					break;
				case BackupOperation.None:
				case BackupOperation.FileVariantHardlink:
					//nothing todo
					BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.LinkFile, 0, TimeSpan.Zero);
					break;
				case BackupOperation.FileInnerHardlink:
					// Each link or copy operation from here on first removes an existing target
					// file, so the new entry replaces it.
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
					}
					// The hardlink is made only when its source exists in the mirror. Otherwise
					// the entry is copied and reported as a plain file.
					if (FileSystem.FileExists(sourcePath))
					{
						LinkFile(FileType.FileHardlink, sourcePath, targetPath, fileVariant, progressTask);
					}
					else
					{
						// couldn't create hardlink on mirror -> copy from original file name
						sourcePath = fileVariant.OriginalFileChangeInfo.GetPath(baseEntry.GetOriginalPathForName(fileVariant.FullName), false);
						CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
						// update checksum in original change info since it is changed from hardlink to file
						fileVariant.OriginalFileChangeInfo.Checksum = checksum;
						fileInfo = fileInfo.ChangeFileType(FileType.File);
					}
					break;
				case BackupOperation.FileOuterHardlink:
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
					}
					LinkFile(FileType.FileHardlink, sourcePath, targetPath, fileVariant, progressTask);
					break;
				case BackupOperation.FileInnerSoftlink:
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
					}
					// An inner soft link whose target is not yet in the mirror goes to
					// AddForwardLink instead of being linked now.
					if (FileSystem.FileExists(sourcePath))
					{
						LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
					}
					else
					{
						AddForwardLink(backupOperation, targetPath, sourcePath);
					}
					break;
				case BackupOperation.FileInnerCopy:
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
					}
					if (FileSystem.FileExists(sourcePath))
					{
						CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
					}
					else
					{
						// source not present on mirror -> copy from original file name
						sourcePath = fileVariant.OriginalFileChangeInfo.GetPath(baseEntry.GetOriginalPathForName(fileVariant.FullName), false);
						CopyFile(sourcePath, targetPath, out checksum, baseEntry, fileVariant, progressTask);
					}
					break;
				case BackupOperation.FileOuterSoftlink:
					if (FileSystem.FileExists(targetPath))
					{
						FileSystem.DeleteFile(targetPath, progressTask);
					}
					LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
					break;
			}
			// Only operations that copied data set checksum, so only those overwrite the checksum
			// in the returned info. Deletes and a missing copy source return null instead.
			if ((fileInfo != null) && (checksum != null))
				fileInfo.Checksum = checksum;
			return fileInfo;
		}

		protected override void HandleForewardFileLink(BackupOperation backupOperation, string sourcePath, string targetPath, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			// Only inner file soft links are created here; any other operation has no effect.
			switch (backupOperation)
			{
				case BackupOperation.FileInnerSoftlink:
					LinkFile(FileType.FileSymbolicLink, sourcePath, targetPath, fileVariant, progressTask);
					break;
			}
		}
	}
}
