/*
 * Removes data store file versions that no backup set in the keep list still needs. Initialize
 * opens the store and sizes the progress from its version and alias counts. Work asks the store,
 * for each file version, whether it can be cleaned up against the kept backup set ids, and deletes
 * the stored file only for non-alias versions it reports as removable. Finalize closes the store
 * in the chosen close mode and, unless the run failed, logs whether errors occurred.
 * KeepBackupSets is read only by Work, so it must be assigned before the worker runs.
 */
using System;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.HardlinkBackup.Engine.Workers.Index;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers.DS {

	public class DataStoreCleanUpWorker : AbstractFileSystemWorker {

		public static readonly string NAME_PREFIX = typeof(DataStoreCleanUpWorker).Name;
		public static readonly TimeSpan DEFAULT_DELETE_FILE_TIME = TimeSpan.FromMilliseconds(10);

		private readonly DataStore store;
		private DataStore.AutoCloseMode closeBehaviour;
		private IEnumerable<IBackupSet> keepBackupSets = new IBackupSet[0];
		private readonly ISet<Guid> keepBackupSetIds = new HashSet<Guid>();

		/// <summary>
		/// The null check runs inside the base call because the worker name needs RootDirectory
		/// before the body executes.
		/// </summary>
		public DataStoreCleanUpWorker(DataStore dataStore, FileSystem fileSystem) : base(string.Format("{0} [{1}]", NAME_PREFIX, ArgumentChecker.CheckNotNull(dataStore, "dataStore").RootDirectory), fileSystem) {
			ArgumentChecker.CheckNotNull(dataStore, "dataStore");
			store = dataStore;
			// Each file deletion is estimated at 10 ms for progress timing.
			GetCalculator().TypicalDurationPerWork = DEFAULT_DELETE_FILE_TIME;
			GetCalculator().RegisterWorkTaskOperationStatistics(base.WorkerStatus.OperationStatistics);
		}

		public DataStore DataStore {
			get { return store; }
		}

		public DataStore.AutoCloseMode DataStoreCloseBehaviour {
			get { return closeBehaviour; }
			set { closeBehaviour = value; }
		}

		public IEnumerable<IBackupSet> KeepBackupSets {
			get { return keepBackupSets; }
			set {
				keepBackupSets = value;
				// The id set is rebuilt on every assignment, so it reflects only the latest
				// collection; sets whose Id is Guid.Empty are left out.
				keepBackupSetIds.Clear();
				foreach (var v in value) {
					if (!v.Id.Equals(Guid.Empty)) {
						keepBackupSetIds.Add(v.Id);
					}
				}
			}
		}

		protected override IProgressCalculator CreateProgressCalculator() {
			return new HierarchicalProgressCalculator(this, 20) {
				TypicalDuration = TimeSpan.FromMinutes(1)
			};
		}

		private HierarchicalProgressCalculator GetCalculator() {
			return GetProgressCalculator<HierarchicalProgressCalculator>();
		}

		protected override void Initialize() {
			// Two base units are set here; the store's own counts are added only after it has
			// opened, because Info is read from the opened store.
			GetCalculator().TotalWork = 2;
			GetCalculator().SetDefaultTotalWorkForTaskId(w.kz(136432412), 1);
			GetCalculator().SetDefaultTotalWorkForTaskId(w.kz(136432383), 1);

			Logger.Info(w.kz(136425912), store.TargetDirectory);
			base.Initialize();
			try {
				store.Open();
				store.RegisterShreddedFileDeleteHandler();
			} catch(IllegalStateException e) {
				CheckErrorOnStopRequested(e);
				throw BackupException.Create(w.kz(136426163), store.TargetDirectory, store.RootDirectory, null, e);
			} catch(global::System.IO.FileNotFoundException e) {
				CheckErrorOnStopRequested(e);
				throw BackupException.Create(w.kz(136426320), store.TargetDirectory, store.IndexFilePath, null, e);
			} catch(global::System.IO.IOException e) {
				CheckErrorOnStopRequested(e);
				throw BackupException.Create(w.kz(136426351), store.TargetDirectory, store.IndexFilePath, null, e);
			}

			// For example, 100 file versions and 20 aliases add 120 units, one per enumerated
			// entry.
			GetCalculator().AddTotalWork(store.Info.FileVersionCount + store.Info.FileAliasCount);
		}

		protected override bool Work() {
			CheckIsStopRequested();
			foreach(FileVersion fileVersion in store.EnumerateAllFileVersions()) {
				if(CheckIsStopRequested()) {
					return false;
				}
				// A version the store keeps, or an alias, counts one unit of work; only a
				// removable non-alias version leads to a physical delete.
				if(store.CleanUpFileVersionWithoutDelete(fileVersion, keepBackupSetIds) && !fileVersion.StorageFormat.IsAlias()) {
					try {
						GetWorkerStatus<WorkerStatus>().SetDeleteFileName(PathUtilities.GetFileName(fileVersion.FullName, true));
						Logger.Message(BackupMessages.DeleteFile, w.kz(136427115), fileVersion.FullName, fileVersion.ChecksumString, fileVersion.VersionTimeAsString);
						store.DeleteFileVersion(fileVersion);
					} catch(global::System.Exception e) {
						// A stop request takes precedence, so cancellation ends the run instead of
						// being recorded as a delete error; other failures are recorded and the
						// loop moves on to the next version.
						if(CheckIsStopRequested(true, true)) {
							return false;
						}
						BackupException ex = new BackupException(w.kz(136427031), store.RootDirectory, null, fileVersion.StorePath, null, e);
						HandleError(ex, fileVersion.FullName, w.kz(136427046));
					}
				} else {
					GetCalculator().Worked(1);
				}
			}
			return true;
		}

		protected override void Finalize(bool failed) {
			base.Finalize(failed);
			// The store is closed after the base finalization whether or not the run failed.
			store.AutoClose(closeBehaviour);
			if(!failed) {
				if(ErrorProtocol.ErrorCount > 0) {
					Logger.Info(w.kz(136427137), store.TargetDirectory);
				} else {
					Logger.Info(w.kz(136427202), store.TargetDirectory);
				}
			}
		}

	}

}
