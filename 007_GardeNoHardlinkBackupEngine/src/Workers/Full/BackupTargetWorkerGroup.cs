/*
 * Groups the workers for one backup target and holds the backup set their results are written
 * into. It lazily builds a TargetOfflineWatcher over the target directory. That watcher covers the
 * workers present at creation time and the optional network watcher. UpdateBackupSet derives the
 * set's status, end time, errors and operation statistics from the processor worker, this group
 * and a second common group, then writes the set to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	public class BackupTargetWorkerGroup : WorkerGroup {

		public const string TASKID_INITIALIZE_CHECK_BACKUP_SETS = "Initialize.CheckBackupSets";
		public const string TASKID_INITIALIZE_CREATE_TARGET_DIRECTORY = "Initialize.CreateTargetDirectory";
		public const string TASKID_INITIALIZE_WRITE_BACKUP_SET_INFO = "Initialize.WriteBackupSetInfo";

		public const string TASKID_INITIALIZE_CHECK_FILE_ACCESS = "Initialize.CheckFileAccess";
		public const string TASKID_INITIALIZE_CHECK_HARD_LINK = "Initialize.CheckHardLink";
		public const Int32 MAX_MIRROR_BACKUP_LOGS = 5;

		private readonly BackupTargetTO _backupTarget;
		private readonly BackupSetTO _backupSet;
		private readonly FileSystem _fileSystem;
		private readonly BackupDefinitionTO _backupDefinition;
		private ILogger _logger;

		private BackupWorkItemContainer _backupWorkItemContainer;

		private TargetOfflineWatcher _targetOfflineWatcher;

		private NetworkConnectionWatcherState _networkConnectionWatcher;

		/// <summary>
		/// This constructor sets no target or definition, so TargetOfflineWatcher fails its
		/// CheckTrueState check on this instance.
		/// </summary>
		public BackupTargetWorkerGroup( FileSystem fileSystem = null ) {
			this._backupTarget = null;
			this._backupSet = new BackupSetTO();
			this._fileSystem = fileSystem;
		}

		public BackupTargetWorkerGroup( BackupTargetTO backupTarget, BackupDefinitionTO backupDefinition, FileSystem fileSystem = null ) {
			ArgumentChecker.CheckNotNull( backupTarget, "backupTarget" );
			ArgumentChecker.CheckNotNull( backupDefinition, "backupDefinition" );
			this._backupTarget = backupTarget;
			// The set is the target's own TargetBackupSetTO, so status and summary updates land on
			// the target object.
			this._backupSet = backupTarget.TargetBackupSetTO;
			this._backupDefinition = backupDefinition;
			this._fileSystem = fileSystem;
		}

		public IWorker BackupProcessorWorker {
			get {
				return this[ ROLE_BACKUP_PROCESSOR_WORKER ];
			}
			set {
				// The setter ignores null. The getter looks the worker up by the same role name.
				if ( value != null ) {
					this.Add( value, ROLE_BACKUP_PROCESSOR_WORKER );
				}
			}
		}

		protected BackupDefinitionTO BackupDefinition {
			get {
				return this._backupDefinition;
			}
		}

		public BackupTargetTO BackupTarget {
			get {
				return this._backupTarget;
			}
		}

		public BackupSetTO BackupSet {
			get {
				return this._backupSet;
			}
		}

		public ILogger Logger {
			get {
				return this._logger;
			}
			set {
				this._logger = value;
				// Passed on to a watcher that already exists; a watcher created later reads the
				// logger at that time.
				if ( _targetOfflineWatcher != null ) {
					_targetOfflineWatcher.Logger = value;
				}
			}
		}

		public FileSystem FileSystem {
			get {
				return ( this._fileSystem != null ? this._fileSystem : FileSystem.Instance );
			}
		}

		public BackupWorkItemContainer BackupWorkItemContainer {
			get {
				return this._backupWorkItemContainer;
			}
			set {
				this._backupWorkItemContainer = value;
			}
		}

		public Boolean HasTargetOfflineWatcher {
			get {
				return this._targetOfflineWatcher != null;
			}
		}

		public TargetOfflineWatcher TargetOfflineWatcher {
			get {
				lock ( this ) {
					if ( this._targetOfflineWatcher == null ) {
						// Built once under the lock. AddAll adds the group's current workers, and
						// this code adds no workers that join the group later. Without a
						// BackupDefinition, the watcher keeps its one-hour default timeout.
						ArgumentChecker.CheckTrueState( this.BackupTarget != null, "BackupTarget" );
						this._targetOfflineWatcher = new TargetOfflineWatcher() {
							FileSystem = this._fileSystem,
							Logger = this.Logger,
							Directory = this.BackupTarget.TargetBackupSet.TargetDirectory,
							NetworkConnectionWatcher = _networkConnectionWatcher
							};
						var targetDirLogAdapter = this.BackupTarget.TargetBackupSetTO.TargetDirectoryLogAdapter;
						if ( targetDirLogAdapter != null ) {
							_targetOfflineWatcher.AddLogAdapter( targetDirLogAdapter );
						}

						_targetOfflineWatcher.Workers.AddAll( this );
						if ( BackupDefinition != null ) {
							_targetOfflineWatcher.MaxOfflineTime = BackupDefinition.BackupOptions.TargetOfflineTimeout;
						}
					}
				}

				return this._targetOfflineWatcher;
			}
		}

		public NetworkConnectionWatcherState NetworkConnectionWatcher {
			get {
				return this._networkConnectionWatcher;
			}
			set {
				this._networkConnectionWatcher = value;
			}
		}

		/// <summary>
		/// Returns true on the first child that has failed, or on a ScanBackupWorker whose
		/// FileScanner has failed. An empty group gives false.
		/// </summary>
		private Boolean IsChildWorkerFailed( WorkerGroup logger ) {
			for ( int childNr = 0; childNr < logger.Count; childNr++ ) {
				if ( logger[ childNr ].WorkerState.IsFailed() ) {
					return true;
				}

				if ( logger[ childNr ] is ScanBackupWorker ) {
					var childWorker = ( ScanBackupWorker )logger[ childNr ];
					if ( childWorker.FileScanner.WorkerState.IsFailed() ) {
						return true;
					}
				}
			}

			return false;
		}

		// Updates the backup set on disk
		public bool UpdateBackupSet( DateTime finishTime, IErrorProtocol errorProtocol, WorkerGroup commonWorkers, bool log ) {
			WorkerGroup currentWorkerGroup = commonWorkers;

			ArgumentChecker.CheckNotNull( errorProtocol, "errorProtocol" );
			ArgumentChecker.CheckNotNull( currentWorkerGroup, "serviceWorkers" );

			try {
				// The finished states choose between Completed and CompletedWithErrors only by
				// whether a worker in commonWorkers failed. For example, FinishedWithErrors with
				// no failed common worker gives Completed. Stopped also counts as Completed, and
				// any state not listed leaves the status unchanged.
				switch ( this.BackupProcessorWorker.WorkerState ) {
					case WorkerState.FinishedSuccessful:
					case WorkerState.FinishedWithErrors:
						this.BackupSet.BackupStatus = ( this.IsChildWorkerFailed( currentWorkerGroup ) ? BackupStatus.CompletedWithErrors : BackupStatus.Completed );
						break;

					case WorkerState.Running:
					case WorkerState.Init:
					case WorkerState.Paused:
						this.BackupSet.BackupStatus = BackupStatus.InProgress;
						break;

					case WorkerState.Stopped:
						this.BackupSet.BackupStatus = BackupStatus.Completed;
						break;

					case WorkerState.Failed:
						this.BackupSet.BackupStatus = BackupStatus.Failed;
						break;
				}

				var backupSummary = this.BackupSet.BackupSummary;
				backupSummary.EndTime = finishTime;
				// An error is counted when a worker of this group or of commonWorkers owns it. The
				// two groups pass true and false respectively to IsOwned.
				backupSummary.UpdateFrom( errorProtocol, true, e => {
						var localE = e;
						return ( this.Any( y => y.ErrorProtocol.IsOwned( localE, true ) ) || currentWorkerGroup.Any( y => y.ErrorProtocol.IsOwned( localE, false ) ) );
					} );

				// Statistics are rebuilt from scratch. The WorkerId set makes a status reachable
				// from several workers, or from both groups, count once. This group is processed
				// first and drops finish operations, so a status shared with the common group is
				// counted in its filtered form.
				backupSummary.OperationStatistics.Clear();
				var hashSet = new HashSet<string>();
				foreach ( IWorker childWorker in this ) {
					foreach ( var childStatus in childWorker.QueryStatusInfo<WorkerStatus>().FindChildStatus( null, true ) ) {
						if ( !hashSet.Contains( childStatus.WorkerId ) ) {
							hashSet.Add( childStatus.WorkerId );
							backupSummary.OperationStatistics.Add( childStatus.OperationStatistics, m => !BackupWorkItem.IsFinishOperation( m ) );
						}
					}
				}

				foreach ( IWorker childWorker in currentWorkerGroup ) {
					foreach ( var childStatus in childWorker.QueryStatusInfo<WorkerStatus>().FindChildStatus( null, true ) ) {
						if ( !hashSet.Contains( childStatus.WorkerId ) ) {
							hashSet.Add( childStatus.WorkerId );
							backupSummary.OperationStatistics.Add( childStatus.OperationStatistics );
						}
					}
				}

				if ( log ) {
					Logger.Info( "Write updated backup set: '{0}'", this.BackupSet.TargetDirectory );
				}

				// Any exception in this method, including one from the write, is logged, and the
				// method returns false instead of rethrowing.
				this.BackupSet.Write( FileSystem, true, true );
				return ( true );
			} catch ( Exception e ) {
				Logger.Exception( e, "Failed to update the backup set '{0}'.", this.BackupSet.TargetDirectory );
				return ( false );
			}
		}

		/// <summary>
		/// Builds the watcher on first use; starting it again does nothing. Returns true to fit the
		/// delegate-worker callback shape.
		/// </summary>
		public Boolean StartWatchingTargetDirectory( IDelegateWorker worker ) {
			TargetOfflineWatcher o = this.TargetOfflineWatcher;
			o.StartWatching();
			return ( true );
		}

		public const string ROLE_BACKUP_PROCESSOR_WORKER = "BackupProcessorWorker";
	}
}
