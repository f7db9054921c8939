/*
 * Watches a directory, and optionally a network connection, and turns their state into one shared
 * offline condition. While watching, that condition is attached to the stop condition of each
 * worker in Workers. The condition is built lazily on the first read of OfflineState as the OR of
 * "directory does not exist" and "network watcher is false". Going offline starts the max-offline
 * timer, and coming back online stops it. If the timer fires while still watching, watching stops
 * and every worker is aborted with a reason that the subclass builds. Directory, FileSystem and
 * NetworkConnectionWatcher must be set before OfflineState is first read, because that read
 * captures them.
 */
using System;
using System.Globalization;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Logging;
using GardeNo.States;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	public abstract class AbstractDirectoryOfflineWatcher : AbstractWatcher {
		/// <summary>
		/// This is the value the constructor gives MaxOfflineTime, so by default workers are
		/// aborted after one hour offline.
		/// </summary>
		public static readonly TimeSpan DEFAULT_MAX_OFFLINE_TIME_SPAN = TimeSpan.FromHours( 1 );

		/// <summary>
		/// These workers get the offline state added to their stop condition when watching starts,
		/// and they are aborted when the max offline time expires.
		/// </summary>
		private readonly WorkerGroup _workers = new WorkerGroup();

		private FileSystem _fileSystem;
		private ILogger _logger;
		private ORConditionalBooleanState _offlineState;
		private DirectoryExistsWatcherState _directoryExistsState;
		private NetworkConnectionWatcherState _networkConnectionWatcher;
		private TimerBooleanStateAdapter _offlineTimer;
		private TimeSpan _maxOfflineTime;

		/// <summary>
		/// Created once by the subclass through StopReasonOffline. Its string form is copied into
		/// the directory-exists state's Reason after each change.
		/// </summary>
		private StringParameters _stopReason = null;
		private SingleThreadTimer _maxOfflineTimer;
		private string _directory;

		/// <summary>
		/// Runs the MaxOfflineTime setter, which already reads StopReasonOffline and so calls the
		/// abstract CreateStopReasonOffline from the base constructor, before any subclass
		/// constructor body has run.
		/// </summary>
		protected AbstractDirectoryOfflineWatcher() {
			this.MaxOfflineTime = DEFAULT_MAX_OFFLINE_TIME_SPAN;
		}

		/// <summary>
		/// Because one object is reused, the "directory", "offlineStart" and "offlineTimeout"
		/// values written across this class accumulate in the same parameters.
		/// </summary>
		private StringParameters StopReasonOffline {
			get {
				if ( _stopReason == null ) {
					_stopReason = CreateStopReasonOffline();
				}

				return _stopReason;
			}
		}

		public WorkerGroup Workers {
			get {
				return this._workers;
			}
		}

		public String Directory {
			get {
				return this._directory;
			}
			set {
				this._directory = value;
			}
		}

		public NetworkConnectionWatcherState NetworkConnectionWatcher {
			get {
				return _networkConnectionWatcher;
			}
			set {
				_networkConnectionWatcher = value;
			}
		}

		public FileSystem FileSystem {
			get {
				// Falls back to the shared FileSystem.Instance when none was assigned.
				return ( _fileSystem != null ? _fileSystem : FileSystem.Instance );
			}
			set {
				_fileSystem = value;
			}
		}

		public ILogger Logger {
			get {
				return this._logger;
			}
			set {
				_logger = value;
			}
		}

		/// <summary>
		/// Called from OfflineState while holding the same lock; the lock is reentrant, so nesting
		/// it is allowed. It also creates _offlineTimer, which measures how long the offline state
		/// has been true and backs OfflineTime.
		/// </summary>
		private ORConditionalBooleanState CreateOfflineState() {
			lock ( this ) {
				this._directoryExistsState = new DirectoryExistsWatcherState( Directory, FileSystem );
				this._directoryExistsState.DirectoryExistsChanged += e => {
					// Changes that arrive while not watching are ignored, so the timer and the
					// reason are only touched between start and stop.
					if ( IsWatching ) {
						if ( e.GetValue( false ) ) {
							Logger.Info( "'{0}': Directory is online again.", Directory );
							this.MaxOfflineTimer.Stop();
							// "offlineStart" is rewritten with the current time on both
							// transitions, in the invariant "u" format. The refreshed parameters
							// are then copied into the state's Reason string.
							this.StopReasonOffline[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
							if ( this._networkConnectionWatcher != null ) {
								this._networkConnectionWatcher.StopReasonParameters[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
							}

							this._directoryExistsState.Reason = this.StopReasonOffline.ToParameterString();
							OnDirectoryGoOnline();
						} else {
							Logger.Info( "'{0}': Directory has gone offline.", Directory );
							this.MaxOfflineTimer.Start( false );
							this.StopReasonOffline[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
							if ( this._networkConnectionWatcher != null ) {
								this._networkConnectionWatcher.StopReasonParameters[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
							}

							this._directoryExistsState.Reason = this.StopReasonOffline.ToParameterString();
							OnDirectoryGoOffline();
						}
					}
				};

				this.StopReasonOffline[ "directory" ] = this.Directory;
				this.StopReasonOffline[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
				// Offline is NOT(directory exists). When a network watcher is set, NOT(network
				// connected) is added below, so either source alone makes the state true.
				this._offlineState = new ORConditionalBooleanState( NOTConditionalBooleanState.Create( this._directoryExistsState ) );
				if ( this._networkConnectionWatcher != null ) {
					this._offlineState.Add( NOTConditionalBooleanState.Create( this._networkConnectionWatcher ) );
					this._networkConnectionWatcher.StopReasonParameters[ "offlineStart" ] = System.DateTime.Now.ToString( "u", CultureInfo.InvariantCulture );
				}

				this._directoryExistsState.Reason = this.StopReasonOffline.ToParameterString();
				this._offlineTimer = new TimerBooleanStateAdapter( this._offlineState );
				return this._offlineState;
			}
		}

		/// <summary>
		/// The first read builds the state and fixes the Directory, FileSystem and network watcher
		/// it uses.
		/// </summary>
		public IConditionalBooleanState OfflineState {
			get {
				lock ( this ) {
					if ( this._offlineState == null ) {
						this._offlineState = CreateOfflineState();
					}
				}

				return this._offlineState;
			}
		}

		public TimeSpan OfflineTime {
			get {
				// Stays TimeSpan.Zero until OfflineState has been read.
				return ( this._offlineTimer != null ? this._offlineTimer.TrueTime : TimeSpan.Zero );
			}
		}

		public TimeSpan MaxOfflineTime {
			get {
				return this._maxOfflineTime;
			}
			set {
				this._maxOfflineTime = value;
				// An existing timer is replaced by one with the new interval and the same tick
				// handler. It is restarted only if the old one was running, so a change made while
				// offline begins a fresh countdown.
				if ( _maxOfflineTimer != null ) {
					bool isRunning = _maxOfflineTimer.IsRunning;
					_maxOfflineTimer.Stop();
					_maxOfflineTimer = new SingleThreadTimer( this._maxOfflineTime, false );
					_maxOfflineTimer.Tick += this.MaxOfflineTimer_Tick;
					if ( isRunning ) {
						_maxOfflineTimer.Start( false );
					}
				}

				// The "d\.hh\:mm\:ss" format keeps days, so a timeout of 25 hours reads as
				// "1.01:00:00". The abort reason uses the same format.
				this.StopReasonOffline[ "offlineTimeout" ] = value.ToString( @"d\.hh\:mm\:ss" );
				if ( _networkConnectionWatcher != null ) {
					_networkConnectionWatcher.StopReasonParameters[ "offlineTimeout" ] = value.ToString( @"d\.hh\:mm\:ss" );
				}
			}
		}

		/// <summary>
		/// Created on first use with the MaxOfflineTime current at that moment.
		/// </summary>
		private SingleThreadTimer MaxOfflineTimer {
			get {
				if ( this._maxOfflineTimer == null ) {
					this._maxOfflineTimer = new SingleThreadTimer( "Timeout " + this.Directory + " offline", this.MaxOfflineTime, false );
					this._maxOfflineTimer.Tick += this.MaxOfflineTimer_Tick;
				}

				return this._maxOfflineTimer;
			}
		}
		
		public Boolean IsOnline {
			get {
				// Reading this builds the offline state if it does not exist yet.
				return ( !this.OfflineState.Value );
			}
		}

		protected override void OnStartWatching() {
			// Reading OfflineState first ensures _directoryExistsState and _offlineTimer exist
			// before they are started. If the directory is already offline at start, the timeout
			// begins at once; otherwise it waits for the first offline transition.
			IConditionalBooleanState offlineState = this.OfflineState;

			this._directoryExistsState.Start();
			if ( this._networkConnectionWatcher != null ) {
				_networkConnectionWatcher.Start();
			}

			foreach ( IWorker worker in this.Workers ) {
				worker.StopCondition.Add( offlineState );
			}

			this._offlineTimer.Start();
			if ( offlineState.GetValue( true ) ) {
				Logger.Info( "'{0}': Directory is currently offline. Start waiting for online...", Directory );
				MaxOfflineTimer.Start( false );
			} else {
				Logger.Info( "'{0}': Directory is currently online.", Directory );
			}
		}

		/// <summary>
		/// Undoes OnStartWatching in the same order: stop the sources, detach the condition from
		/// each worker, then stop both timers.
		/// </summary>
		protected override void OnStopWatching() {
			Logger.Info( "'{0}': Stop watching directory state. Currently '{1}'", Directory, IsOnline ? "online" : "offline" );
			IConditionalBooleanState offlineState = this.OfflineState;

			this._directoryExistsState.Stop();
			if ( this._networkConnectionWatcher != null ) {
				_networkConnectionWatcher.Stop();
			}

			foreach ( IWorker worker in this.Workers ) {
				worker.StopCondition.Remove( offlineState );
			}

			this._offlineTimer.Stop();
			MaxOfflineTimer.Stop();
		}

		protected virtual void OnDirectoryGoOnline() {
		}

		protected virtual void OnDirectoryGoOffline() {
		}

		private void MaxOfflineTimer_Tick( SingleThreadTimer o ) {
			// The IsWatching check skips a tick that arrives after watching has ended. Stopping
			// first detaches the offline condition before the abort reason is built and every
			// worker is aborted.
			if ( IsWatching ) {
				StopWatching();
				var abortReason = CreateAbortReasonOfflineTimeout();
				abortReason[ "directory" ] = this.Directory;
				abortReason[ "maxOfflineTime" ] = this.MaxOfflineTime.ToString( @"d\.hh\:mm\:ss" );
				foreach ( IWorker worker in _workers ) {
					worker.Abort( abortReason.ToParameterString() );
				}
			}
		}

		protected abstract StringParameters CreateStopReasonOffline();

		protected abstract StringParameters CreateAbortReasonOfflineTimeout();

	}

}
