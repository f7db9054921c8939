/*
 * Queries and removes service registrations through the Windows service control manager.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GardeNo.Win32
{
	public static class ServiceInstaller
	{
		/// <summary>
		/// This returns false whenever OpenService fails for any reason. It closes the service
		/// handle at once because only the open's success is used.
		/// </summary>
		public static bool ServiceIsInstalled(string serviceName)
		{
			IntPtr manager = OpenManager();
			try
			{
				IntPtr service = OpenService(manager, serviceName, ServiceRights.QueryStatus);
				if (service == IntPtr.Zero)
					return false;
				CloseServiceHandle(service);
				return true;
			}
			finally
			{
				CloseServiceHandle(manager);
			}
		}

		/// <summary>
		/// OpenService asks for delete rights only. Both handles are closed in finally blocks even
		/// when a Win32Exception, built from the last error, is thrown.
		/// </summary>
		public static void Uninstall(string serviceName)
		{
			IntPtr manager = OpenManager();
			try
			{
				IntPtr service = OpenService(manager, serviceName, ServiceRights.Delete);
				if (service == IntPtr.Zero)
					throw new Win32Exception();
				try
				{
					if (!DeleteService(service))
						throw new Win32Exception();
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(manager);
			}
		}

		/// <summary>
		/// This connects to the local machine's service control manager (null machine and database
		/// names) with connect rights only. Callers own the returned handle and must close it.
		/// </summary>
		private static IntPtr OpenManager()
		{
			IntPtr manager = OpenSCManager(null, null, ServiceManagerRights.Connect);
			if (manager == IntPtr.Zero)
				throw new Win32Exception();
			return manager;
		}

		/// <summary>
		/// The W entry points with Unicode marshalling pass the service name as UTF-16 text.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceManagerRights desiredAccess);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
		private static extern IntPtr OpenService(IntPtr manager, string serviceName, ServiceRights desiredAccess);
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool DeleteService(IntPtr service);
		[DllImport("advapi32.dll")]
		private static extern bool CloseServiceHandle(IntPtr handle);
	}
}
