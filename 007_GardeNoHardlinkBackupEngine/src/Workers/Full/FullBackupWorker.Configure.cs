using System.Linq;
using System.Text;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.HardlinkBackup.Engine.Workers.DS;
using GardeNo.HardlinkBackup.Engine.Workers.Index;
using GardeNo.HardlinkBackup.Engine.Workers.Init;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using GardeNo.Worker;
using WorkerExecutionMode = GardeNo.Worker.ParentSettings.WorkerExecutionMode;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full
{
	public partial class FullBackupWorker
	{
		private bool mResume;

		/// <summary>
		/// The target backup set announced last through TargetBackupSetChangedEvent, i.e. the one whose
		/// backupset.hbs was written last.
		/// </summary>
		public BackupSetTO LastBackupSetWritten { get; private set; }

		/// <summary>
		/// Builds the run: validate the definition, run the pre-backup command, check that targets and
		/// sources are reachable, prepare the backup sets (clean-up marks, set names, one base entry per
		/// source), create the new sets, optionally take shadow copies, then scan and back up in
		/// parallel per target (with post and optional workers), delete the sets marked for deletion,
		/// and finally write the summaries, notify and release the shadow copies. Resume rebuilds a
		/// stopped run (the target sets exist already).
		/// </summary>
		public void Configure(IServiceLocator sessionServiceLocator, BackupRunDefinitionTO backupRunDefinition, BackupSettingsTO backupSettings, bool resume = false)
		{
			ArgumentChecker.CheckNotNull(backupRunDefinition, "backupRunDefinition");
			Configure(sessionServiceLocator, backupSettings);
			mBackupRunDefinition = backupRunDefinition;
			mResume = resume;
			BackupDefinitionTO definition = backupRunDefinition.BackupDefinition;
			BackupOptionsTO options = definition.BackupOptions;
			backupRunDefinition.UpdateBackupTargets();
			TargetBackupSetChangedEvent += (index, backupSet) => LastBackupSetWritten = backupSet;
			if (resume)
			{
				Logger.Info("resume stopped session");
			}
			Logger.Info("backup-definition file name: {0}", definition.FileName);

			var fileVariantStore = new FileVariantStore();
			mFreeMemoryWatcher = new FreeMemoryWatcher { Logger = Logger, FileVariantStore = fileVariantStore };

			Common.Add(Add(new ValidateBackupDefinitionWorker(definition, resume)));
			Common.Add(Add(new MethodDelegateWorker(TASKID_RUN_PRE_BACKUP_COMMAND, RunPreBackupCommand)));
			// Target directories are created if missing; a missing source stops the run.
			var checkTargets = new CheckDirectoriesExistsWorker(backupRunDefinition.BackupTargets.Select(e => e.TargetDirectory), true, options.TargetOfflineTimeout, null, FileSystem);
			var checkSources = new CheckDirectoriesExistsWorker(definition.SourceDirectories.Select(e => e.EffectivePath), false, options.TargetOfflineTimeout, null, FileSystem);
			checkSources.CheckedRootPaths = checkTargets.CheckedRootPaths;
			Common.Add(Add(checkTargets, WorkerExecutionMode.Regular, WorkerExecutionMode.None, "checkTargetDirExists"));
			Common.Add(Add(checkSources, WorkerExecutionMode.Regular, WorkerExecutionMode.None, "checkSourceDirExists"));
			Common.Add(Add(new MethodDelegateWorker(TASKID_PREPARE_BACKUP_SETS, DoPrepareBackupSets)));
			Common.Add(Add(new CreateBackupTargetsWorker(definition, backupRunDefinition.BackupTargets, FileSystem, resume)));
			Add(new MethodDelegateWorker(OnBackupSetsPrepared));
			Add(new MethodDelegateWorker(StartTargetLogsAndWatchers));
			if (options.UseVolumneShadowCopies)
			{
				mShadowCopyWorker = new ShadowCopyWorker(fileVariantStore);
				Add(mShadowCopyWorker.PrepareShadowCopyWorker);
			}

			mFileScanWorker = new FileScanWorker(fileVariantStore, FileSystem);
			FileScanSettings scanSettings = mFileScanWorker.FileScanSettings;
			scanSettings.SkipDeleted = definition.BackupMode != BackupMode.Mirror && options.MoveDetectionMode == MoveDetectionMode.Off;
			scanSettings.InnerLinkBehaviour = options.InnerLinkBehaviour;
			scanSettings.OuterLinkBehaviour = options.OuterLinkBehaviour;
			// Hardlink sets are complete anyway; the other modes change their sets in place.
			scanSettings.AlwaysCheckExistenceOfScannedFiles = definition.BackupMode != BackupMode.Hardlink;
			scanSettings.UseFileIndex = options.IndexMode != IndexMode.CreateIndexOnly && options.IndexMode != IndexMode.UseNoIndex;
			Common.Add(mFileScanWorker);
			mPrepareWorkItemWorker = new ScanBackupWorker(mFileScanWorker) { Logger = Logger };

			BackupTargetTO[] targets = backupRunDefinition.BackupTargets.ToArray();
			mBackupTargetWorkerGroups = new BackupTargetWorkerGroup[targets.Length];
			var deleteWorker = new SequentialWorker<IWorker>(DELETE_WORKER);
			var dataStores = new System.Collections.Generic.List<DataStore>();
			for (int i = 0; i < targets.Length; i++)
			{
				BackupTargetTO target = targets[i];
				var group = mBackupTargetWorkerGroups[i] = new BackupTargetWorkerGroup(target, definition, FileSystem) { Logger = Logger };
				AbstractFileBackupWorkItemProcessor processor;
				AbstractBackupWorkItemCalculator calculator;
				CommandFileWriter<ShellCommands> linkScript = null;
				DataStore dataStore = null;
				switch (definition.BackupMode)
				{
					case BackupMode.Hardlink:
					case BackupMode.LinkScript:
						var hardlinkProcessor = new HardlinkFileBackupWorkItemProcessor { LatestBackupSetLinkName = options.LatestBackupSetLinkName };
						if (definition.BackupMode == BackupMode.LinkScript)
						{
							// the links are written into linkScript.txt of the new set instead of being made
							hardlinkProcessor.LinkScript = linkScript = new UnixShellCommandFileWriter { RootDirectory = target.TargetDirectory };
						}
						processor = hardlinkProcessor;
						calculator = new HardlinkBackupWorkItemCalculator(target, processor.BackupSettings);
						break;
					case BackupMode.Move:
						processor = new MoveFileBackupWorkItemProcessor();
						calculator = new MoveFileBackupWorkItemCalculator(target, processor.BackupSettings);
						break;
					case BackupMode.Mirror:
						processor = new MirrorFileWorkItemProcessor();
						calculator = new MirrorFileBackupWorkItemCalculator(target, processor.BackupSettings);
						break;
					case BackupMode.DataStore:
						// the maintenance opens (or rebuilds) the store before the scan; the processor
						// leaves it open for the clean-up after the delete, which closes it
						dataStores.Add(dataStore = new DataStore(target.TargetDirectory, FileSystem));
						processor = new DataStoreBackupWorkItemProcessor(dataStore) { LatestBackupSetLinkName = options.LatestBackupSetLinkName, DataStoreCloseBehaviour = DataStore.AutoCloseMode.LeaveOpen };
						calculator = new DataStoreBackupWorkItemCalculator(dataStore, target, processor.BackupSettings);
						var maintenance = new DataStoreMaintainanceWorker(dataStore, FileSystem) { DataStoreCloseBehaviour = DataStore.AutoCloseMode.UploadAndLeaveOpen, Logger = Logger };
						Add(new MethodDelegateWorker(e =>
						{
							// the store records its versions as used by the new set's id
							if (target.TargetBackupSetTO.Id == System.Guid.Empty)
							{
								target.TargetBackupSetTO.NewId();
							}
							maintenance.ExistingBackupSets = target.ExistingBackupSetsNotToDelete;
							return true;
						}));
						Add(maintenance);
						break;
					default:
						throw new BackupException("Backup mode not supported", definition.FileName, null, null, definition.BackupMode);
				}
				processor.BackupSettings.UseBackupCopy = options.CopyAllMetaData;
				processor.BackupSettings.ApplySecurityInformation = options.CopySecurityInformation;
				processor.BackupSettings.CalculateChecksums = options.RecalcMissingChecksums;
				processor.BackupSettings.InnerLinkBehaviour = options.InnerLinkBehaviour;
				processor.BackupSettings.OuterLinkBehaviour = options.OuterLinkBehaviour;
				processor.BackupSettings.UseUnbufferedForBigFiles = backupSettings.UseUnbufferedForBigFiles;
				group.BackupWorkItemContainer = new BackupWorkItemContainer(target, i, fileVariantStore, calculator, FileSystem);

				// per target: the main worker (backup, checksums, index), the post worker (moved and
				// deleted files) and the optional worker (deleting marked sets when the disk is full)
				var mainWorker = new BackupWorkItemProcessorWorker(ScanBackupWorker.GetMainWorkerRole(i), group.BackupWorkItemContainer, false,
					new InitializeBackupWorkItemProcessor(null, linkScript == null ? null : (System.Action<bool>)(failed =>
						linkScript.WriteToFile(PathUtilities.CombinePaths(target.TargetBackupSetTO.TargetDirectory, "linkScript.txt"), Encoding.UTF8))),
					processor) { Logger = Logger };
				if (options.RecalcMissingChecksums)
				{
					mainWorker.AddWorkItemProcessor(new CalculateChecksumProcessor(CalculateChecksumMode.MissingChecksums));
				}
				if (options.IndexMode != IndexMode.UseNoIndex)
				{
					mainWorker.AddWorkItemProcessor(new WriteFileIndexProcessor());
				}
				mPrepareWorkItemWorker.AddMainWorker(mainWorker, i);
				group.BackupProcessorWorker = mainWorker;

				var postWorker = new BackupWorkItemProcessorWorker(ScanBackupWorker.GetSecondaryWorkerRole(i, ScanBackupWorker.ROLE_POST_BACKUP_PROCESSOR_WORKER), group.BackupWorkItemContainer, false) { Logger = Logger };
				if (options.MoveDetectionMode != MoveDetectionMode.Off)
				{
					postWorker.AddWorkItemProcessor(new FileMoveDetectionProcessor { LinkScript = linkScript });
				}
				postWorker.AddWorkItemProcessor(new DeleteMarkedFilesBackupWorkItemProcessor());
				mPrepareWorkItemWorker.AddSecondaryWorker(postWorker, i, ScanBackupWorker.ROLE_POST_BACKUP_PROCESSOR_WORKER);
				group.Add(postWorker, ScanBackupWorker.ROLE_POST_BACKUP_PROCESSOR_WORKER);

				var finalDelete = new DeleteBackupTargetBackupSetsWorker(target, null, FileSystem);
				DeleteBackupTargetBackupSetsWorker optionalDelete = null;
				OptionalWorker optionalWorker = mPrepareWorkItemWorker.GetOptionalWorker(i);
				processor.HandleMissingDiskSpace += () =>
				{
					// the sets marked for deletion are deleted at once, the final delete skips them
					if (optionalDelete == null && target.MarkedBackupSetsForDeletion.Length > 0)
					{
						optionalDelete = new DeleteBackupTargetBackupSetsWorker(target, null, FileSystem);
						optionalWorker.StartOptionalWork(optionalDelete);
					}
					return false;
				};
				deleteWorker.Add(new MethodDelegateWorker(e =>
				{
					if (optionalDelete != null)
					{
						finalDelete.ExcludedBackupSets.UnionWith(optionalDelete.SuccessfulDeleterBackupSets);
					}
					return true;
				}), WorkerExecutionMode.Regular, WorkerExecutionMode.Regular);
				deleteWorker.Add(finalDelete, WorkerExecutionMode.Regular, WorkerExecutionMode.Regular);
				if (dataStore != null)
				{
					// the store keeps the versions used by the remaining sets and the new one
					var cleanUp = new DataStoreCleanUpWorker(dataStore, FileSystem) { DataStoreCloseBehaviour = DataStore.AutoCloseMode.Close, Logger = Logger };
					deleteWorker.Add(new MethodDelegateWorker(e =>
					{
						cleanUp.KeepBackupSets = target.ExistingBackupSets.Except(finalDelete.SuccessfulDeleterBackupSets)
							.Except(optionalDelete != null ? optionalDelete.SuccessfulDeleterBackupSets : Enumerable.Empty<BackupSetTO>()).Concat(new[] { target.TargetBackupSetTO }).ToArray();
						return true;
					}), WorkerExecutionMode.Regular, WorkerExecutionMode.Regular);
					deleteWorker.Add(cleanUp, WorkerExecutionMode.Regular, WorkerExecutionMode.Regular);
				}
				// created now, so it watches the workers of this group (and the scanner, see Initialize); it
				// watches the target until the new set is named (StartTargetLogsAndWatchers)
				group.TargetOfflineWatcher.Directory = target.TargetDirectory;
			}
			Add(mPrepareWorkItemWorker);
			Add(deleteWorker);
			Add(new MethodDelegateWorker(BuildSummaryAndNotify), WorkerExecutionMode.Final, WorkerExecutionMode.Final);
			if (dataStores.Count > 0)
			{
				Add(new MethodDelegateWorker(e => { dataStores.ForEach(d => d.Dispose()); return true; }), WorkerExecutionMode.Final, WorkerExecutionMode.Final);
			}
			if (mShadowCopyWorker != null)
			{
				Add(mShadowCopyWorker.ReleaseShadowCopyWorker, WorkerExecutionMode.Final, WorkerExecutionMode.Final);
			}
		}

		/// <summary>
		/// Opens the log of each new target set (next to the session log) and points the target's
		/// offline watcher at it; the watchers run from now on.
		/// </summary>
		private bool StartTargetLogsAndWatchers(IDelegateWorker worker)
		{
			foreach (BackupTargetWorkerGroup group in mBackupTargetWorkerGroups)
			{
				FileLogAdapter[] logAdapters;
				group.BackupSet.CreateLogger(false, GlobalLogAdapter, out logAdapters, null, mResume);
				group.TargetOfflineWatcher.Directory = group.BackupSet.TargetDirectory;
				foreach (FileLogAdapter logAdapter in logAdapters)
				{
					ConfigureLogAdapter(logAdapter);
					SessionLogManager.Install(logAdapter);
					group.TargetOfflineWatcher.AddLogAdapter(logAdapter);
				}
				group.TargetOfflineWatcher.StartWatching();
			}
			mFreeMemoryWatcher.StartWatching();
			return true;
		}
	}
}
