/*
 * Base for a sequential worker that runs a full backup. It owns a common BackupTargetWorkerGroup
 * whose backup set holds the overall summary and the start time. Configure must be called before a
 * run: it resets the worker, stamps the backup date, and builds a logger that writes both to the
 * global LogManager and to a per-session log manager. Initialize and Finalize bracket the run on
 * the worker's thread. They disable standby and switch the thread to the invariant culture,
 * keeping the user's UI culture in UserCulture. ConfigureLogAdapter turns the LoggingLevel option
 * into message filters for a log adapter.
 */
using System;
using System.Globalization;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	public abstract class AbstractFullWorker : AbstractSequentialWorker<IWorker> {
		/// <summary>
		/// These are the names of the two adapters that Configure installs, although Configure
		/// writes the same strings as literals.
		/// </summary>
		public const string SESSION_TO_GLOBAL_LOGADAPTER_NAME = "GLOBAL_Logger";
		public const string COMMON_TO_SESSION_LOGADAPTER_NAME = "SESSION_Logger";
		/// <summary>
		/// In Compact logging, only messages matching DeleteBackupSet pass the include filter.
		/// </summary>
		public static readonly String[] COMPACT_LOG_FILTER_MESSAGES = {
			BackupMessages.DeleteBackupSet.ToString()
		};
		/// <summary>
		/// In Normal logging, messages for file and directory operations, backup set deletion and
		/// checksum calculation pass the include filter.
		/// </summary>
		public static readonly String[] NORMAL_LOG_FILTER_MESSAGES = {
			BackupMessages.ProcessCopyFile.ToString(),
			BackupMessages.ProcessCreateDirectory.ToString(),
			BackupMessages.ProcessLinkDirectory.ToString(),
			BackupMessages.ProcessMoveFile.ToString(),
			BackupMessages.ProcessCopyFile.ToString(),
			BackupMessages.ProcessLinkFile.ToString(),
			BackupMessages.ProcessDeleteDirectory.ToString(),
			BackupMessages.ProcessDeleteFile.ToString(),
			BackupMessages.ProcessMovedFile.ToString(),
			BackupMessages.ProcessDeleteDirectory.ToString(),
			BackupMessages.ProcessShredFile.ToString(),
			BackupMessages.DeleteBackupSet.ToString(),
			BackupMessages.CalculateFileChecksum.ToString()
		};

		private readonly BackupTargetWorkerGroup _common;
		private readonly FileSystem _fileSystem;
		private BackupSettingsTO _backupSettings;
		private IServiceLocator _localSessionsServiceLocator;
		private DefaultLogManager _localSessionsLogManager;
		private ILogAdapter _globalLogAdapter;
		private CultureInfo _userCulture;

		/// <summary>
		/// The common group shares this file system. Its summary is created here, so
		/// OverallBackupSummary is available before Configure runs.
		/// </summary>
		protected AbstractFullWorker( FileSystem fileSystem ) : base( null ) {
			ArgumentChecker.CheckNotNull( fileSystem, "fileSystem" );
			this._fileSystem = fileSystem;
			this._common = new BackupTargetWorkerGroup( fileSystem );
			this._common.BackupSet.CreateSummary();
		}

		protected BackupTargetWorkerGroup Common {
			get {
				return this._common;
			}
		}

		protected FileSystem FileSystem {
			get {
				return this._fileSystem;
			}
		}

		protected IServiceLocator LocalSessionsServiceLocator {
			get {
				return this._localSessionsServiceLocator;
			}
		}

		protected DefaultLogManager SessionLogManager {
			get {
				return this._localSessionsLogManager;
			}
		}

		protected ILogAdapter GlobalLogAdapter {
			get {
				return this._globalLogAdapter;
			}
		}

		public BackupSummaryTO OverallBackupSummary {
			get {
				return this._common.BackupSet.BackupSummary;
			}
		}

		public BackupSettingsTO BackupSettings {
			get {
				return this._backupSettings;
			}
		}

		public DateTime StartTime {
			get {
				return this._common.BackupSet.BackupDate;
			}
		}

		public CultureInfo UserCulture {
			get {
				return this._userCulture;
			}
		}

		protected void Configure( IServiceLocator sessionServiceLocator, BackupSettingsTO backupOptions ) {
			// Clear runs before the new settings, backup date and session objects are assigned.
			Clear();
			this._backupSettings = backupOptions;
			this._common.BackupSet.BackupDate = DateTime.Now;
			this._localSessionsServiceLocator = sessionServiceLocator;
			this._localSessionsLogManager = new DefaultLogManager();
			// The session log manager takes over the global effective log levels at the moment
			// Configure runs.
			this._localSessionsLogManager.LogFilter.LogLevels = LogManager.Instance.EffectiveLogLevel;
			var sessionToCommonLogTarget = new DefaultLogManager();
			this._globalLogAdapter = new LogManagerLogAdapter( "GLOBAL_Logger", LogManager.Instance );
			sessionToCommonLogTarget.Install( this._globalLogAdapter );
			sessionToCommonLogTarget.Install( new LogManagerLogAdapter( "SESSION_Logger", this._localSessionsLogManager ) );
			// Every entry from Logger passes through sessionToCommonLogTarget, so it reaches both
			// the global log and the session log. The common group receives the same logger.
			Logger = new InstanceLogger( sessionToCommonLogTarget, 1 );
			this._common.Logger = Logger;
			((ErrorProtocol)this.ErrorProtocol).Threshold = backupOptions.MaxErrorsThreshold;
		}

		/// <summary>
		/// Reads BackupSettings, so it must be called after Configure. Verbose adds Debug entries
		/// and stack traces and sets no message filter; Normal and Compact restrict output to their
		/// message lists. Any other level keeps LogLevel.Normal and leaves the patterns as they
		/// were.
		/// </summary>
		protected void ConfigureLogAdapter( AbstractLogAdapter logAdapter ) {
			ArgumentChecker.CheckNotNull( logAdapter, "logAdapter" );
			logAdapter.MessagePattern = "{TIME:yyyy-MM-dd HH:mm:ss} {MESSAGE}";
			logAdapter.LogFilter.LogLevels = LogLevel.Normal;
			switch ( this.BackupSettings.LoggingLevel ) {
				case LoggingLevel.Normal:
					logAdapter.LogFilter.MessageIncludePatterns = NORMAL_LOG_FILTER_MESSAGES;
					logAdapter.LogExceptionStackTrace = false;
					break;
				case LoggingLevel.Compact:
					logAdapter.LogFilter.MessageIncludePatterns = COMPACT_LOG_FILTER_MESSAGES;
					logAdapter.LogExceptionStackTrace = false;
					break;
				case LoggingLevel.Verbose:
					logAdapter.LogFilter.LogLevels = LogLevel.Normal | LogLevel.Debug;
					logAdapter.LogExceptionStackTrace = true;
					break;
			}
		}

		public void AbortCurrentOperation( String abortReason ) {
			// Aborts the child that is running when there is one; otherwise it aborts this worker.
			IWorker currentWorker = CurrentChildWorker;
			if ( currentWorker != null ) {
				currentWorker.Abort( abortReason );
			} else {
				this.Abort( abortReason );
			}
		}

		protected override void Initialize() {
			base.Initialize();
			SystemUtilities.SetAllowStandbyInCurrentThread( false );
			// The user's UI culture is saved before the thread is switched to the invariant
			// culture, so it stays available through UserCulture.
			this._userCulture = Thread.CurrentThread.CurrentUICulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

			// StartTime comes from the backup set, so it is read before the summary is cleared and
			// then written back as the summary's start.
			DateTime backupStartTime = StartTime;
			this._common.BackupSet.BackupSummary.Clear();
			this._common.BackupSet.BackupSummary.StartTime = backupStartTime;
		}

		protected override void Finalize( Boolean failed ) {
			base.Finalize( failed );
			// Re-allows standby, which Initialize disabled on this thread.
			SystemUtilities.SetAllowStandbyInCurrentThread( true );
		}
	}
}
