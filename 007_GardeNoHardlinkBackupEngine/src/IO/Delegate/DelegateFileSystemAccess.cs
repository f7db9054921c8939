/*
 * Exposes a wrapped file-system access object as a single WCF service instance that takes
 * concurrent calls, forwarding operations through the base class. Installed filesystem services
 * are recorded here and also passed on to the wrapped instance. Entry-info lookups log any
 * exception and return null instead.
 */
using System;
using System.ServiceModel;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.IO.FileAccess;
using GardeNo.Logging;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO.Delegate
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
	public class DelegateFileSystemAccess : AbstractDelegateFileSystemAccess, IFileSystemAccessFactory
	{
		private readonly IFileSystemAccess delegateFileSystemAccess;
		private IFilesystemServices filesystemServices;

		public DelegateFileSystemAccess(IFileSystemAccess fileSystemAccess)
		{
			ArgumentChecker.CheckNotNull(fileSystemAccess, "fileSystemAccess");
			this.delegateFileSystemAccess = fileSystemAccess;
		}

		protected override IFileSystemAccess DelegateInstance
		{
			get { return delegateFileSystemAccess; }
		}

		public override void InstallFilesystemServices(IFilesystemServices filesystemServices)
		{
			this.filesystemServices = filesystemServices;
			delegateFileSystemAccess.InstallFilesystemServices(filesystemServices);
		}

		private IFilesystemServices CheckDelegateServicesAvaiable()
		{
			// Throws with this message until InstallFilesystemServices has stored a non-null
			// value.
			ArgumentChecker.CheckTrue(filesystemServices != null, "FileSystemServices are not installed in this istance. Please use InstallFilesystemServices first. Type: [{0}]", GetType().Name);
			return filesystemServices;
		}


		public override IFileSystemEntryInfo GetFileSystemEntryInfo(string path, bool securityInfo = false)
		{
			try
			{
				return base.GetFileSystemEntryInfo(path, securityInfo);
			}
			catch (Exception ex)
			{
				Logger.Exception(ex);
				// Callers get null for any failure, not only for a missing path.
				return null;
			}
		}


		public IFileSystemAccess Create()
		{
			// The new wrapper shares the wrapped instance but starts with no services in its own
			// field.
			return new DelegateFileSystemAccess(delegateFileSystemAccess);
		}
	}
}
