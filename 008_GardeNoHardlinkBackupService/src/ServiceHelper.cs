/*
 * Starts a Windows service by name through ServiceController, optionally stopping it first, and
 * waits up to ten seconds at each step. Any failure, including a wait that times out, is logged
 * and returned as false.
 */
using System;
using System.ServiceProcess;

using GardeNo.Logging;

namespace GardeNo.HardlinkBackup.Service;

public static class ServiceHelper {
	public static readonly TimeSpan SERVICE_RESPONSE_TIMEOUT = TimeSpan.FromSeconds( 10 );

    public static bool StartService(string serviceName, bool stopIfRunning) {
		try {
			using ServiceController sc = new ServiceController( serviceName );
			if( stopIfRunning ) {
				// if we want to start even if already running, stop it first
				if( sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused || sc.Status == ServiceControllerStatus.PausePending || sc.Status == ServiceControllerStatus.ContinuePending ) {
					sc.Stop();
					sc.WaitForStatus( ServiceControllerStatus.Stopped, SERVICE_RESPONSE_TIMEOUT );
				}
			}
			// A service that is stopping must reach Stopped before Start is allowed. A running
			// service with stopIfRunning off is left alone and still counts as success.
			if( sc.Status == ServiceControllerStatus.StopPending ) {
				sc.WaitForStatus( ServiceControllerStatus.Stopped, SERVICE_RESPONSE_TIMEOUT );
			}
			if( sc.Status == ServiceControllerStatus.Stopped ) {
				sc.Start();
				sc.WaitForStatus( ServiceControllerStatus.Running, SERVICE_RESPONSE_TIMEOUT );
			}
			return true;
		}
		catch( Exception e ) {
			Logger.Exception( e, "An exception occurred while starting service \"{0}\"", serviceName );
			return false;
		}
	}
}
