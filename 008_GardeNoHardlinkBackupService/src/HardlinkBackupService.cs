/*
 * Hosts the backup engine's server as a Windows service, and can also run it inside a client
 * process. The constructor picks a TCP or named-pipe host factory from the shared communication
 * settings. StartService then sets up logging, the engine globals and the server, and StopService
 * shuts the server down. OnStart, OnStop and OnShutdown route into these two methods. When running
 * as a real service, an unhandled exception triggers a stop followed by a fresh start. Server
 * start and stop failures are logged rather than thrown, while setup failures go to the event log
 * and are rethrown.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceProcess;

using GardeNo.HardlinkBackup.Service.Properties;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Service;

[SecurityPermission( SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain )]
[PermissionSet( SecurityAction.Demand, Name = "FullTrust" )]
public class HardlinkBackupService : ServiceBase {
	#region Constants

	public const  string   SERVICE_NAME          = "HardlinkBackupService";
	public const  string   SERVICE_DESCRIPTION   = "Backup-Service for HardlinkBackup";
    #endregion

	#region Constructor

	/// <summary>
	/// Chosen once in the constructor and passed to the engine on every start, including a restart
	/// after an unhandled exception.
	/// </summary>
	private readonly IServiceHostFactory serviceHostFactory;
	/// <summary>
	/// When false, StartService skips the event-log adapter and the unhandled-exception restart
	/// hook.
	/// </summary>
	private readonly bool                startAsRealService;

	/// <summary>
	/// Used by Main: a real service with useUserPort off.
	/// </summary>
	public HardlinkBackupService()
		: this( true, false ) {
	}

	public HardlinkBackupService(bool realService, bool useUserPort) {
		try {
			InitializeComponent();

			startAsRealService = realService;
			// Settings.Default is one shared instance, so setting UseUserPort here changes the
			// communication settings for every other reader in the process.
			Engine.Service.ServiceCommunicationSettingsTO commSettings = Settings.Default.ServiceCommSettings;
			commSettings.UseUserPort = useUserPort;

			// UseTcp is true in the default settings, so named pipes are used only when the
			// configuration turns TCP off.
			if( commSettings.UseTcp )
				serviceHostFactory = new TcpServiceHostFactory( commSettings.UsedTcpPort );
			else
				serviceHostFactory = new NamedPipeServiceHostFactory();
		}
		catch ( Exception e ) {
			// ServiceBase.EventLog writes under the service name as its source, so that source is
			// registered first if it is missing.
			if( !System.Diagnostics.EventLog.SourceExists( SERVICE_NAME ) ) {
				System.Diagnostics.EventLog.CreateEventSource( SERVICE_NAME, "Application" );
			}

			EventLog.WriteEntry( "Error creating service: " + e.ToString(), System.Diagnostics.EventLogEntryType.Error );
			throw e;
		}
	}

	/// <summary>
	/// Initializes the service properties.
	/// </summary>
	private void InitializeComponent() {
		// 
		// HardlinkBackupService
		// 
		this.CanShutdown          = true;
		this.CanStop              = true;
		this.CanHandlePowerEvent  = true;

        this.ServiceName = SERVICE_NAME;
	}

	#endregion

	#region Main

	/// <summary>
	/// Run hands the service to the service control manager, which then calls OnStart, OnStop and
	/// the other callbacks.
	/// </summary>
	public static void Main() {
		// Mono's WCF holds a pool thread for each listener and each open channel, and the workers'
		// directory check needs a free one: a higher minimum keeps backups and restores from stalling.
		System.Threading.ThreadPool.SetMinThreads( 64, 64 );

		HardlinkBackupService service = new HardlinkBackupService();

		System.ServiceProcess.ServiceBase.Run( service );
	}

	#endregion

	#region Unix Entry Point

	/// <summary>
	/// Logging is installed first so that the engine setup and the server start below are logged.
	/// The compatibility layer, file-system access and scan settings are set before the server
	/// starts.
	/// </summary>
	public void StartService() {
		try {
			if( startAsRealService ) {
				// The check keeps a restart after a crash from installing a second event-log
				// adapter.
				if( !LogManager.IsInstalled( EventLogAdapter.NAME ) ) {
					LogManager.Install( new EventLogAdapter( SERVICE_NAME ) );
					EventLogAdapter.Instance.LogFilter.LogLevels = LogLevel.INFO | LogLevel.WARNING | LogLevel.ERROR | LogLevel.FATAL; // ignore DEBUG, TIMING and MESSAGE
				}

				AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
			}

			if( Settings.Default.LogToLogFile ) {
				string logDirectory = Settings.Default.LogDirectory;

				// With no configured directory, logs go under the common application data folder,
				// in a subfolder named for the assembly's company and then one named for the
				// assembly.
				if( string.IsNullOrWhiteSpace( logDirectory ) ) {
					logDirectory = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
					if( !string.IsNullOrEmpty( logDirectory ) ) {
						System.Reflection.Assembly currAssembly = AssemblyHelper.GetAssembly();

						logDirectory = PathUtilities.CombinePaths( logDirectory, AssemblyHelper.GetAssemblyCompany( currAssembly ) );
						logDirectory = PathUtilities.CombinePaths( logDirectory, AssemblyHelper.GetAssemblyName( currAssembly ) );
					}
				}

				if( !string.IsNullOrWhiteSpace( logDirectory ) ) {
					LogManager.Install( new FileLogAdapter( SERVICE_NAME, logDirectory, null ) ); // three arguments: two bind to (directory, filenamePattern)
					FileLogAdapter.MaintainLogDirectory( 10, logDirectory );
				}
			}

			// Replaces the global filter, independently of the event-log adapter's own levels set
			// above.
			LogManager.LogFilter = Settings.Default.LogFilter;
			Engine.Compatibility.Installer.InstallAll();
			Engine.IO.FileSystem.InstallFileSystemAccess( Engine.IO.Alpha.AlphaFileSystemAccess.Factory );
			Engine.Options.ScanBackupSettingsTO.Instance = Settings.Default.ScanBackupSettings;

			Logger.Info( "Starting {0} Version {1} {2}", ServiceName, AssemblyHelper.GetAssemblyVersionAsString( AssemblyHelper.GetAssembly() ), startAsRealService ? "as real service" : "in client process" );
			using ITimingLogger sw = Logger.LogTiming( "Started Service {0} in {TIME}.", ServiceName );
			try {
				Engine.Service.Server.HardlinkBackupServiceFactory.Start( ServiceName, serviceHostFactory, startAsRealService );
			}
			catch ( Exception e ) {
				// A failed server start is not rethrown: the timing message is rewritten, the
				// error is logged and ServiceBase.Stop ends the service.
				sw.SetMessage( "Error while starting {0}. Service will be stopped.", ServiceName );
				Logger.Exception( e, "An exception occurred while starting {0}:", ServiceName );
				Stop();
			}
		}
		catch( Exception e ) {
			if( !System.Diagnostics.EventLog.SourceExists( SERVICE_NAME ) ) {
				System.Diagnostics.EventLog.CreateEventSource( SERVICE_NAME, "Application" );
			}

			EventLog.WriteEntry( "Error starting service: " + e.ToString(), System.Diagnostics.EventLogEntryType.Error );
			throw e;
		}
	}

	/// <summary>
	/// Failures from the engine's Stop are logged and not thrown, so both OnStop and the restart
	/// path carry on afterwards.
	/// </summary>
	public void StopService() {
		Logger.Info( "Stopping {0} Version {1}", ServiceName, AssemblyHelper.GetAssemblyVersionAsString( AssemblyHelper.GetAssembly() ) );
		using ITimingLogger sw = Logger.LogTiming( "Stopped Service {0} in {TIME}.", ServiceName );
		try {
			Engine.Service.Server.HardlinkBackupServiceFactory.Stop( ServiceName );
		}
		catch ( Exception e ) {
			sw.SetMessage( "Error while stopping {0}.", ServiceName );
			Logger.Exception( e, "An exception occurred while stopping {0}:", ServiceName );
		}
	}
	#endregion

	#region ServiceBase

	/// <summary>
	/// An exception from this Stop call is not caught here, so it fails the start before
	/// StartService runs.
	/// </summary>
	protected override void OnStart( string[] args ) {
		// in case service was still running...
		Engine.Service.Server.HardlinkBackupServiceFactory.Stop( ServiceName );

		StartService();
	}

	/// <summary>
	/// Logs the crash, then stops and starts again. Only an exception from the restart leaves the
	/// handler.
	/// </summary>
	private void UnhandledExceptionHandler( object sender, UnhandledExceptionEventArgs e ) {
		try {
			if( e.ExceptionObject is Exception ) {
				Logger.Exception( LogLevel.FATAL, (Exception)e.ExceptionObject, "Unhandled exception occurred on service execution:" );
			}
			else {
				Logger.Fatal( "Unhandled error occurred on service execution: {0}", e.ExceptionObject );
			}
		}
		catch( Exception ex ) {
			Logger.Exception( LogLevel.FATAL, ex, "Exception occurred during unhandled exception handling:" );
		}

		try {
			Logger.Info( "Trying to restart service" );
			StopService();
		}
		catch( Exception ex ) {
			Logger.Exception( ex, "An exception occurred while trying to stop service:" );
		}

		try {
			StartService();
		}
		catch( Exception ex ) {
			Logger.Exception( ex, "An exception occurred while trying to restart service:" );
			Logger.Fatal( "Giving up: Service cannot be restarted. Let windows record the error." );
			throw;
		}
	}

	protected override void OnStop() {
		Logger.Info( "Service {0} requested to stop", ServiceName );
		StopService();
	}

	/// <summary>
	/// Returning true grants suspend queries and acknowledges suspend and resume. Any other status
	/// is only logged and answered with false.
	/// </summary>
	protected override bool OnPowerEvent( PowerBroadcastStatus powerStatus ) {
		switch( powerStatus ) {
			case PowerBroadcastStatus.QuerySuspend:
			case PowerBroadcastStatus.QuerySuspendFailed:
				Logger.Info( string.Format( "Computer is trying to suspend ({0})", powerStatus ) );
				return true;
			case PowerBroadcastStatus.Suspend:
				Logger.Info( string.Format( "Computer is suspending ({0})", powerStatus ) );
				return true;
			case PowerBroadcastStatus.ResumeCritical:
			case PowerBroadcastStatus.ResumeSuspend:
			case PowerBroadcastStatus.ResumeAutomatic:
				Logger.Info( string.Format( "Computer is resuming from suspend ({0})", powerStatus ) );
				return true;
			default:
				Logger.Info( string.Format( "Received Power Event  ({0})", powerStatus ) );
				break;
		}

		return false;
	}

	protected override void OnShutdown() {
		Logger.Info( "Computer is shutting down - stopping service {0}", ServiceName );
		if( Engine.Service.Server.HardlinkBackupServiceFactory.ServiceLocator is not null)
			StopService();
		base.OnShutdown();
	}
	#endregion
}
