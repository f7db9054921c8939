/*
 * Runs a hardlink-style backup in which files that would be hardlinked from a previous backup-set
 * are moved into the new set instead. GetBackupOperation rewrites FileVariantHardlink as FileMove.
 * ProcessFile handles both of these itself and passes every other operation to the hardlink
 * worker. After each move, the source's parent directory is removed if it has become empty.
 */
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Progress;
using GardeNo.Utilities;
using System;
using System.IO;
using System.Security.AccessControl;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	public class MoveFileBackupWorker : HardlinkFileBackupWorker
	{
		public MoveFileBackupWorker(FileVariantStore fileVariantStore, string targetDirectory, FileSystem fileSystem = null)
			: base(fileVariantStore, targetDirectory, fileSystem)
		{}

		protected override AbstractFileBackupWorker.BackupOperation GetBackupOperation(BaseEntry baseEntry, IFileVariant fileVariant, out string sourcePath)
		{
			AbstractFileBackupWorker.BackupOperation backupOperation = base.GetBackupOperation(baseEntry, fileVariant, out sourcePath);

			switch (backupOperation)
			{
				case BackupOperation.FileVariantHardlink:
					return BackupOperation.FileMove;
			}
			return backupOperation;
		}

		protected override IFileChangeInfo ProcessFile(BackupOperation backupOperation, string sourcePath, string targetPath, IFileChangeInfo fileInfo, BaseEntry baseEntry, IFileVariant fileVariant, IProgressMonitorTask progressTask)
		{
			switch (backupOperation)
			{
				case BackupOperation.FileVariantHardlink:
				case BackupOperation.FileMove:
					MoveFile(sourcePath, targetPath, fileVariant, progressTask);
					// The moved entry is returned with file type File instead of a link type.
					return fileInfo.ChangeFileType(FileType.File);
				default:
					return base.ProcessFile(backupOperation, sourcePath, targetPath, fileInfo, baseEntry, fileVariant, progressTask);
			}
		}

		protected void MoveFile(string sourcePath, string targetPath, IFileVariant fileVariant, IProgressMonitorTask progressMonitorTask)
		{
			var start = DateTime.Now;
			Logger.Message<BackupMessages>(BackupMessages.ProcessMoveFile, "Move file \"{0}\" to \"{1}\".", sourcePath, targetPath);
            progressMonitorTask.SubtaskWork = progressMonitorTask.TotalWork;
			try
			{
				FileSystem.MoveFile(sourcePath, targetPath, progressMonitorTask);
				// check/delete directory of source file if empty
				string sourceDirectoryPath = PathUtilities.GetParentPath(sourcePath);
				// Only the immediate parent is checked, and it is deleted only when it holds no
				// subdirectories and no files; emptied grandparents remain.
				if ((FileSystem.ListDirectories(sourceDirectoryPath).Length <= 0)
						&& (FileSystem.ListFiles(sourceDirectoryPath).Length <= 0))
				{
					Logger.Message<BackupMessages>(BackupMessages.ProcessDeleteDirectory, "Delete directory \"{0}\".", sourceDirectoryPath);
					FileSystem.DeleteDirectory(sourceDirectoryPath, true, progressMonitorTask);
				}
			}
			catch (Exception ex)
			{
				// Any failure during the move or the cleanup is wrapped in a BackupException, so
				// no statistics are recorded for it.
				throw new BackupException("Cannot move directory \"{0}\" to directory \"{1}\" (Securityflags '{4}').", fileVariant.FullName, sourcePath, targetPath, CopySecurityInformation, ex);
			}
			// Records the variant's original length as moved bytes, together with the time elapsed
			// since the start.
			BackupStatus.Statistics.AddFile(TO.OperationStatisticsTO.Operation.MoveFile, fileVariant.OriginalFileChangeInfo.Length, DateTime.Now.Subtract(start));
		}
	}
}
