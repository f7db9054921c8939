/*
 * Registers the service to run as LocalSystem with automatic start, and wraps installation in stop
 * and start steps. The service is stopped before install and uninstall, any earlier registration
 * is removed before installing, and the Committed event starts it again if it is stopped or
 * stopping.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GardeNo.HardlinkBackup.Service;

[RunInstaller(true)]
public class HardlinkBackupServiceInstaller:Installer {
	private readonly ServiceProcessInstaller  processInstaller;
	private readonly ServiceInstaller         serviceInstaller;
		
	public HardlinkBackupServiceInstaller() {
		processInstaller = new ServiceProcessInstaller();
		// Service will run under system account
		processInstaller.Account  = ServiceAccount.LocalSystem;


		// Service will have Name - with attribute Name any other name could be chosen
		serviceInstaller = new ServiceInstaller();
		serviceInstaller.ServiceName = HardlinkBackupService.SERVICE_NAME;
		serviceInstaller.Description = HardlinkBackupService.SERVICE_DESCRIPTION;
		serviceInstaller.StartType   = ServiceStartMode.Automatic;

		Installers.Add( processInstaller );
		Installers.Add( serviceInstaller );

		this.BeforeInstall   += StopService;
		this.BeforeUninstall += StopService;
		this.Committed       += StartService;
	}

	/// <summary>
	/// Stops the service and removes any earlier registration, so the base installer registers it
	/// fresh. Errors from this cleanup are swallowed so that installation goes ahead.
	/// </summary>
	public override void Install( IDictionary stateSaver ) {
		// ignore exceptions
		try {
			StopService( null, null );
			if( Win32.ServiceInstaller.ServiceIsInstalled( HardlinkBackupService.SERVICE_NAME ) ) {
				Win32.ServiceInstaller.Uninstall( HardlinkBackupService.SERVICE_NAME );
			}
		}
		catch { }

		base.Install( stateSaver );
	}

	/// <summary>
	/// Waits at most one second; a timeout is ignored. InvalidOperationException, which ServiceController
	/// raises when the service is not installed or cannot be stopped, is ignored too.
	/// </summary>
	private void StopService( object sender, InstallEventArgs e ) {
		try {
			using ServiceController sc = new ServiceController( serviceInstaller.ServiceName );

			sc.Stop();
			sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds( 1000 ) );
		}
		catch( InvalidOperationException ) {
		}
		catch( System.ServiceProcess.TimeoutException ) {
		}
	}

	private void StartService( object sender, InstallEventArgs e ) {
		try {
			using ServiceController sc = new ServiceController( serviceInstaller.ServiceName );

			if( sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending ) {
				if( sc.Status == ServiceControllerStatus.StopPending ) {
					sc.WaitForStatus( ServiceControllerStatus.Stopped );
				}
				sc.Start();
			}
		}
		catch( InvalidOperationException ) {
		}
	}
}
