/*
 * Checks every source directory and prepares every backup target before a backup run copies
 * anything. Work first tests each source for network reachability and existence. It then handles
 * the targets in list order: for each one it attaches that target's file log adapter, checks link
 * support, previous backup-sets, write rights and hardlink support, creates the target directory
 * if needed and writes the new backup-set metadata with status InProgress. A failed check throws a
 * BackupException carrying the path involved, which ends Work at that point. Progress is reported
 * through six subtasks per target; Initialize does nothing and Finalize only logs the outcome.
 */
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.Worker;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	public class InitializeBackupWorker : AbstractInitializeWorker
	{
		private BackupRunDefinitionTO backupRunDefinition;

		/// <summary>
		/// One log adapter per backup target, matched by index to
		/// BackupRunDefinition.BackupTargets. It must be assigned before Work runs and hold at
		/// least as many entries as there are targets, since Work indexes it directly.
		/// </summary>
		private FileLogAdapter[] targetFileLogAdapters;

		public InitializeBackupWorker(BackupRunDefinitionTO backupRunDefinition, Impersonator backupImpersonator, FileSystem fileSystem)
			: base(backupImpersonator, fileSystem)
		{
			// A null definition is rejected here, so Work can dereference BackupRunDefinition
			// without further checks.
			ArgumentChecker.CheckNotNull(backupRunDefinition, "BackupDefinition");
			BackupRunDefinition = backupRunDefinition;
		}

		public BackupRunDefinitionTO BackupRunDefinition
		{
			get{ return backupRunDefinition; }
			private set { backupRunDefinition = value; }
		}

		public FileLogAdapter[] TargetFileLogAdapters
		{
			get{ return targetFileLogAdapters; }
			set{ targetFileLogAdapters = value; }
		}

		protected override void Initialize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
		{}

		protected override bool Work(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask)
		{
			Logger.Info("Initialize backup.");
			// One unit per source directory plus six per target, one for each subtask started in
			// the target loop. For example, 2 sources and 3 targets give 2 + 6 × 3 = 20 units.
			workingTask.TotalWork = (BackupRunDefinition.BackupDefinition.SourceDirectories.Count()) + (6 * BackupRunDefinition.BackupTargets.Count());
			foreach (SourceDirectoryTO sourceDirectory in BackupRunDefinition.BackupDefinition.SourceDirectories)
			{
				Logger.Info("Check source directory \"{0}\" ({1}).", sourceDirectory.Path, sourceDirectory.Name);
				// Reachability is tested before existence, so an unreachable share is reported
				// with its root path rather than as a missing directory.
				if (!CheckNetworkAccess(sourceDirectory.Path))
					throw new BackupException("Cannot access network path \"{0}\".", sourceDirectory.Path, null, PathUtilities.GetRootPath(sourceDirectory.Path));
				if (!FileSystem.DirectoryExists(sourceDirectory.Path))
					throw new BackupException("Cannot find source directory \"{0}\".", sourceDirectory.Path, null, sourceDirectory.Path);
				workingTask.Worked(1);
			}

			for (int backupTargetIdx = 0; backupTargetIdx < BackupRunDefinition.BackupTargets.Count(); backupTargetIdx++)
			{
				BackupTargetTO backupTarget = BackupRunDefinition.BackupTargets[backupTargetIdx];
				BackupSetTO backupTargetSet = backupTarget.BackupSet;

				CheckNetworkAccess(backupTargetSet.TargetDirectory);

				IProgressMonitorTask targetPathTask = workingTask.StartTask("Handling target...", 1, 2, "Target: {target}", PathUtilities.GetRootPath(backupTarget.TargetDirectory));

				Logger.Info("Handling target [{0}]...", PathUtilities.GetRootPath(backupTargetSet.TargetDirectory));

				// The adapter at the same index as the target is attached to its backup-set; a
				// false result is reported as an inaccessible target directory.
				if (!AttachLogAdapter(backupTargetSet, TargetFileLogAdapters[backupTargetIdx]))
					throw new BackupException("Cannot access target directory \"{0}\".", backupTarget.TargetDirectory, null, PathUtilities.GetRootPath(backupTarget.TargetDirectory));
				
				targetPathTask.Worked(1);
				targetPathTask.Finish();

				IProgressMonitorTask progressTask = workingTask.StartTask("Check target...", 1, 1, "Target: {target}", backupTargetSet.TargetDirectory);

				// Volume link support is only required when inner or outer link traversal is set
				// to Splice.
				if (BackupRunDefinition.BackupDefinition.BackupOptions.InnerLinkBehaviour == FileVariant.LinkTraversalBehaviour.Splice
						|| BackupRunDefinition.BackupDefinition.BackupOptions.OuterLinkBehaviour == FileVariant.LinkTraversalBehaviour.Splice)
				{
					CheckVolumneLinkSupport(backupTargetSet.TargetDirectory);
				}

				progressTask.Finish();

				BackupSetTO[] backupSources = backupTarget.MarkedBackupSets;

				// The source label starts at the first marked set, or is empty when there is none,
				// and is updated for each set inside the loop.
				targetPathTask = workingTask.StartTask("Check state of new and previous backup-sets...", 1, backupSources.Length, "Target: {target}", backupTargetSet.TargetDirectory, "Source: {source}", backupSources.Length < 1 ? string.Empty : backupSources[0].TargetDirectory);

				foreach (BackupSetTO backupSource in backupSources)
				{
					Logger.Info("Check previous backup-set [{0}]...", backupSource.TargetDirectory);
					targetPathTask["source"] = backupSource.TargetDirectory;
					// Every marked previous backup-set must still exist on disk; one missing set
					// aborts the whole initialization.
					if (!FileSystem.DirectoryExists(backupSource.TargetDirectory))
					{
						throw new BackupException("Cannot find previous backup-set \"{0}\".", backupSource.TargetDirectory, null, backupSource.TargetDirectory);
					}
					targetPathTask.Worked(1);
				}

				targetPathTask.Finish();

				targetPathTask = workingTask.StartTask("Create target directory...", 1, 1, "Target: {target}", backupTargetSet.TargetDirectory);
				if (!FileSystem.DirectoryExists(backupTargetSet.TargetDirectory))
				{
					Logger.Info("Create target directory [{0}].", backupTargetSet.TargetDirectory);

					FileSystem.CreateDirectory(backupTargetSet.TargetDirectory);

					// Existence is checked again after creation, so a CreateDirectory call that
					// returns without producing the directory is caught here.
					if (!FileSystem.DirectoryExists(backupTargetSet.TargetDirectory))
					{
						Logger.Fatal("Cannot create target directory [{0}].", backupTargetSet.TargetDirectory);
						throw new BackupException("Cannot create target directory [{0}].", backupTargetSet.TargetDirectory, backupTargetSet.TargetDirectory, backupTargetSet.TargetDirectory);
					}
				}

				// Only Mirror mode may reuse an existing backup-set in the target directory; every
				// other mode requires a new one.
				if (backupTargetSet.Exists(FileSystem) && (BackupRunDefinition.BackupDefinition.BackupMode != BackupMode.Mirror))
				{
					throw new BackupException("Target backup-set \"{0}\" already exists.", backupTargetSet.TargetDirectory, null, backupTargetSet.TargetDirectory);
				}
				targetPathTask.Finish();

				targetPathTask = workingTask.StartTask("Check writing rights on target directory...", 1, 1, "Target: {target}", backupTargetSet.TargetDirectory);
				Logger.Info("Check writing rights on target directory [{0}].", backupTargetSet.TargetDirectory);
				CheckWriteAccessRights(backupTargetSet.TargetDirectory
										, BackupRunDefinition.BackupDefinition.BackupOptions.CopySecurityInformation
										, BackupRunDefinition.BackupDefinition.BackupOptions.CopyAllMetaData);
				// Hardlink mode is rejected on a target whose file system lacks hardlink support
				// before any backup-set metadata is written.
				if ((BackupRunDefinition.BackupDefinition.BackupMode == BackupMode.Hardlink) && !FileSystem.IsHardlinkSupported(backupTargetSet.TargetDirectory))
				{
					throw new BackupException("Hardlink support is missing on target path \"{0}\".", backupTargetSet.TargetDirectory, null, backupTargetSet.TargetDirectory);
				}
				targetPathTask.Finish();

				// Counts one unit per marked set plus one, but Worked is only called inside this
				// step in Move mode.
				targetPathTask = workingTask.StartTask("Check state of backup sets...", 1, 1 + backupSources.Length, "Target: {target}", backupTargetSet.TargetDirectory);
				if (BackupRunDefinition.BackupDefinition.BackupMode == BackupMode.Move)
				{
					foreach (BackupSetTO backupSource in backupSources)
					{
						// In Move mode, a previous set recorded as Completed is switched to
						// Modified in two places: in its metadata freshly read from its directory
						// and in the in-memory object. Sets in any other status are left
						// unchanged.
						if (backupSource.BackupStatus == BackupStatus.Completed)
						{
							Logger.Info("Prepare previous backup-set \"{0}\" for move.", backupSource.TargetDirectory);
							BackupSetTO metadataBackupSet = BackupSetTO.Read(backupSource.TargetDirectory, true, FileSystem);
							metadataBackupSet.BackupStatus = BackupStatus.Modified;
							backupSource.BackupStatus = BackupStatus.Modified;
							try
							{
								metadataBackupSet.Write(FileSystem);
							}
							catch (Exception ex)
							{
								// A failed metadata write is rethrown with the set's directory and
								// the original exception as its inner cause.
								throw new BackupException("Cannot write backup-set metadata to \"{0}\".", backupSource.TargetDirectory, null, backupSource.TargetDirectory, null, ex);
							}
						}
						targetPathTask.Worked(1);
					}
				}
				
				Logger.Debug("Prepare target backup-set \"{0}\".", backupTargetSet.TargetDirectory);
				// The new backup-set takes the run's mode and the InProgress status before its
				// metadata is written.
				backupTargetSet.BackupMode = BackupRunDefinition.BackupDefinition.BackupMode;
				backupTargetSet.BackupStatus = BackupStatus.InProgress;

				if (backupTargetSet.Exists(FileSystem) && (BackupRunDefinition.BackupDefinition.BackupMode != BackupMode.Mirror))
				{
					throw new BackupException("Target backup-set \"{0}\" already exists.", backupTargetSet.TargetDirectory, null, backupTargetSet.TargetDirectory);
				}

				try
				{
					backupTargetSet.Write(FileSystem);
				}
				catch (Exception ex)
				{
					throw new BackupException("Cannot write backup-set metadata to \"{0}\".", backupTargetSet.TargetDirectory, null, backupTargetSet.TargetDirectory, null, ex);
				}
				targetPathTask.Finish();
			}

			return true;
		}

		/// <summary>
		/// Only logs whether initialization ended with an error; this method removes nothing that
		/// Work created.
		/// </summary>
		protected override void Finalize(IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, bool failed)
		{
			if (failed)
			{
				Logger.Info("Finished backup initialize with error.");
				return;
			}
			Logger.Info("Finished backup initialize successfully.");
		}
	}
}
