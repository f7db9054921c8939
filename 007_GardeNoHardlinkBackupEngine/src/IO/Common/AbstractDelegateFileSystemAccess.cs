/*
 * Runs every file system operation of IFileSystemAccess through an impersonation scope and a
 * Windows privilege scope, then forwards it to the DelegateInstance supplied by a subclass. Each
 * interface member binds a delegate to the matching method of DelegateInstance and hands it, with
 * its arguments, to a typed CallActionProxy, CallFunctionProxy or CallOutFunctionProxy helper.
 * These helpers all end in CallMethodProxy, which picks privileges from RequirePrivilegeAttribute
 * on the target method, invokes it through DynamicInvoke and unwraps reflection exceptions.
 * Impersonation needs the services stored by the explicit InstallFilesystemServices; until that
 * call, operations run under the current identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;
using static GardeNo.Win32.Impersonator;

namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
	/// <summary>
	/// Base class to create a proxy class which handles running calls with privileges as well as running them with impersonation of a specific user
	/// </summary>
	public abstract class AbstractDelegateFileSystemAccess : IFileSystemAccess
	{
		/// <summary>
		/// Evaluated once per process when the type initializes; on Vista or later
		/// EnablePrivilegesFor also enables CreateSymbolicLink for both Read and Write access.
		/// </summary>
		private static readonly bool ms_reallyUseVistaPrivileges = OSUtilities.IsOSAtLeastVista();

		public const int DEFAULT_COPY_BUFFER_SIZE = 4096;

		/// <summary>
		/// Written only by the explicit interface implementation below and read by Impersonate; it
		/// stays null until that runs.
		/// </summary>
		private IFilesystemServices m_filesystemServices;

		#region abstract methods

		/// <inheritdoc />
		public abstract void InstallFilesystemServices(IFilesystemServices filesystemServices);

		/// <summary>
		/// Read anew by every proxy member when it binds its delegate, so the delegate always
		/// targets whatever instance the subclass returns at that moment.
		/// </summary>
		protected abstract IFileSystemAccess DelegateInstance { get; }

		#endregion

		/// <summary>
		/// Only callers going through an IFileSystemAccess reference reach this method; a call
		/// through the class type binds to the public abstract overload and leaves
		/// m_filesystemServices unset, which disables impersonation.
		/// </summary>
		void IFileSystemAccess.InstallFilesystemServices(IFilesystemServices filesystemServices)
		{
			m_filesystemServices = filesystemServices;
			InstallFilesystemServices(filesystemServices);
		}

		/// <summary>
		/// Returns the highest Access among RequirePrivilegeAttribute instances on the delegate's
		/// method, inherited ones included, compared by enum order; for example, a method marked
		/// Read and Write yields Write, and one with no attribute yields None.
		/// </summary>
		protected PrivilegeAccess DetermineRequiredAccess(System.Delegate method)
		{
			PrivilegeAccess accessRightsAttributeValue = PrivilegeAccess.None;
			foreach (var attribAsObj in method.Method.GetCustomAttributes(typeof(RequirePrivilegeAttribute), true))
			{
				PrivilegeAccess attribAccess = ((RequirePrivilegeAttribute) attribAsObj).Access;
				if (attribAccess > accessRightsAttributeValue)
				{
					accessRightsAttributeValue = attribAccess;
				}
			}
			return accessRightsAttributeValue;
		}

		/// <summary>
		/// None and unknown values still return an enabler with no privileges so callers can always
		/// dispose the result in a using block; Write enables the Read set plus TakeOwnership.
		/// </summary>
		protected PrivilegeEnabler EnablePrivilegesFor(PrivilegeAccess privilegeAccess)
		{
			switch (privilegeAccess)
			{
				case PrivilegeAccess.None:
					return new PrivilegeEnabler();
				case PrivilegeAccess.Read:
					if (ms_reallyUseVistaPrivileges)
					{
						return new PrivilegeEnabler(Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.CreateSymbolicLink);
					}
					else
					{
						return new PrivilegeEnabler(Privilege.Security, Privilege.Restore, Privilege.Backup);
					}
				case PrivilegeAccess.Write:
					if (ms_reallyUseVistaPrivileges)
					{
						return new PrivilegeEnabler(Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.CreateSymbolicLink, Privilege.TakeOwnership);
					}
					else
					{
						return new PrivilegeEnabler(Privilege.Security, Privilege.Restore, Privilege.Backup, Privilege.TakeOwnership);
					}
				default:
					return new PrivilegeEnabler();
			}
		}

		/// <summary>
		/// Returns null when no services are installed or no impersonator is configured; a using
		/// block accepts null and skips disposal, so the call proceeds under the current identity.
		/// </summary>
		protected Impersonation Impersonate()
		{
			return m_filesystemServices?.FileSystemInstance.Impersonator?.Impersonate();
		}

		/// <summary>
		/// A proxy method to access the underlying DelegateInstance and call a method on it returning a value
		/// </summary>
		protected virtual object CallMethodProxy(System.Delegate method, params object[] args)
		{
			// The identity switch happens first, then privileges are enabled within it; disposal
			// runs in reverse, so privileges are dropped before the identity is restored.
			try
			{
				using (Impersonate())
				{
					using (EnablePrivilegesFor(DetermineRequiredAccess(method)))
					{
						// The same args array is handed to the target, and DynamicInvoke writes
						// out and ref values back into it, which the CallOutFunctionProxy helpers
						// depend on.
						return method.DynamicInvoke(args);
					}
				}
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				// Exceptions thrown by the target arrive wrapped by reflection; the inner one is
				// rethrown so callers see the original exception type, with PreserveStackTrace
				// called on it before the throw.
				ex.InnerException.PreserveStackTrace();
				throw ex.InnerException;
			}
		}

		/// <summary>
		/// Unlike CallMethodProxy, the access level comes from the caller, not from attributes, and
		/// the action is called directly rather than through reflection.
		/// </summary>
		public virtual void RunWithPrivileges(PrivilegeAccess access, string accessPath, Action action)
		{
			// Checked before any impersonation or privilege scope is opened.
			ArgumentChecker.CheckNotNull(action, "action");
			using (Impersonate())
			{
				using (EnablePrivilegesFor(access))
				{
					try
					{
						action();
					}
					catch (System.Reflection.TargetInvocationException ex)
					{
						ex.InnerException.PreserveStackTrace();
						throw ex.InnerException;
					}
				}
			}
		}

		#region CallMethodProxy helper methods

		/// <summary>
		/// Typed wrappers so each member passes checked arguments; the params call packs them into
		/// one object array for DynamicInvoke.
		/// </summary>
		protected void CallActionProxy(Action methodDelegate)
		{
			CallMethodProxy(methodDelegate);
		}

		protected void CallActionProxy<T1>(Action<T1> methodDelegate, T1 param1)
		{
			CallMethodProxy(methodDelegate, param1);
		}

		protected void CallActionProxy<T1, T2>(Action<T1, T2> methodDelegate, T1 param1, T2 param2)
		{
			CallMethodProxy(methodDelegate, param1, param2);
		}

		protected void CallActionProxy<T1, T2, T3>(Action<T1, T2, T3> methodDelegate, T1 param1, T2 param2, T3 param3)
		{
			CallMethodProxy(methodDelegate, param1, param2, param3);
		}

		protected void CallActionProxy<T1, T2, T3, T4>(Action<T1, T2, T3, T4> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4)
		{
			CallMethodProxy(methodDelegate, param1, param2, param3, param4);
		}

		protected void CallActionProxy<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
		{
			CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5);
		}

		protected void CallActionProxy<T1, T2, T3, T4, T5, T6>(Action<T1, T2, T3, T4, T5, T6> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6)
		{
			CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6);
		}

		protected void CallActionProxy<T1, T2, T3, T4, T5, T6, T7>(Action<T1, T2, T3, T4, T5, T6, T7> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6, T7 param7)
		{
			CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6, param7);
		}

		/// <summary>
		/// The object result is cast back to TResult; a value-type result arrives boxed and is
		/// unboxed here.
		/// </summary>
		protected TResult CallFunctionProxy<TResult>(Func<TResult> methodDelegate)
		{
			return (TResult) CallMethodProxy(methodDelegate);
		}

		protected TResult CallFunctionProxy<T1, TResult>(Func<T1, TResult> methodDelegate, T1 param1)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1);
		}

		protected TResult CallFunctionProxy<T1, T2, TResult>(Func<T1, T2, TResult> methodDelegate, T1 param1, T2 param2)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2);
		}

		protected TResult CallFunctionProxy<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> methodDelegate, T1 param1, T2 param2, T3 param3)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2, param3);
		}

		protected TResult CallFunctionProxy<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2, param3, param4);
		}

		protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5);
		}

		protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, T6, TResult>(Func<T1, T2, T3, T4, T5, T6, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6);
		}

		protected TResult CallFunctionProxy<T1, T2, T3, T4, T5, T6, T7, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5, T6 param6, T7 param7)
		{
			return (TResult) CallMethodProxy(methodDelegate, param1, param2, param3, param4, param5, param6, param7);
		}

		/// <summary>
		/// Func cannot declare an out parameter, so these delegate types fix the fourth parameter
		/// as out for the copy and checksum calls.
		/// </summary>
		public delegate TResult Func4Out5<in T1, in T2, in T3, T4, in T5, out TResult>(T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5);

		protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, TResult>(Func4Out5<T1, T2, T3, T4, T5, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5)
		{
			// default(T4) only holds index 3 until the invoked method writes its out value there.
			object[] arguments = {param1, param2, param3, default(T4), param5};
			// The array is passed as the params argument itself, not expanded, so CallMethodProxy
			// receives this same instance and the out value written into arguments[3] is visible
			// here.
			TResult result = (TResult) CallMethodProxy(methodDelegate, arguments);
			// The out parameter is assigned only after a successful call; if the target throws,
			// the exception leaves before this line.
			param4 = (T4) arguments[3];
			return result;
		}

		public delegate TResult Func4Out6<in T1, in T2, in T3, T4, in T5, in T6, out TResult>(T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6);

		protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, T6, TResult>(Func4Out6<T1, T2, T3, T4, T5, T6, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6)
		{
			// Same pattern as the five-argument overload, with the out value again at index 3.
			object[] arguments = {param1, param2, param3, default(T4), param5, param6};
			TResult result = (TResult) CallMethodProxy(methodDelegate, arguments);
			param4 = (T4) arguments[3];
			return result;
		}

		public delegate TResult Func4Out7<in T1, in T2, in T3, T4, in T5, in T6, in T7, out TResult>(T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6, T7 param7);

		protected TResult CallOutFunctionProxy<T1, T2, T3, T4, T5, T6, T7, TResult>(Func4Out7<T1, T2, T3, T4, T5, T6, T7, TResult> methodDelegate, T1 param1, T2 param2, T3 param3, out T4 param4, T5 param5, T6 param6, T7 param7)
		{
			// Seven-argument variant; the out slot stays at index 3.
			object[] arguments = {param1, param2, param3, default(T4), param5, param6, param7};
			TResult result = (TResult) CallMethodProxy(methodDelegate, arguments);
			param4 = (T4) arguments[3];
			return result;
		}

		#endregion

		#region IFileSystemAccess Members

		/// <inheritdoc />
		public virtual IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null, bool securityInfo = false)
		{
			// Type arguments are spelled out because C# cannot infer them from a method group, and
			// optional parameters are passed explicitly since delegates carry no defaults; if the
			// target enumerates lazily, the enumeration runs after the impersonation and privilege
			// scopes have closed.
			return CallFunctionProxy<string, bool, bool, bool, string, bool, IEnumerable<IFileSystemEntryInfo>>(DelegateInstance.ListFileSystemEntries, directory, includeDirectories, includeFiles, includeLinks, searchPattern,
			                                                                                                     securityInfo);
		}

		/// <inheritdoc />
		public virtual string GetFullPath(string path)
		{
			// Single-argument function proxy; privileges depend on attributes of the target's
			// GetFullPath.
			return CallFunctionProxy<string, string>(DelegateInstance.GetFullPath, path);
		}

		/// <inheritdoc />
		public virtual bool FileExists(string path)
		{
			return CallFunctionProxy<string, bool>(DelegateInstance.FileExists, path);
		}

		/// <inheritdoc />
		public long GetFileSize(string path)
		{
			// Not virtual, unlike its neighbours, so subclasses cannot intercept this call.
			return CallFunctionProxy<string, long>(DelegateInstance.GetFileSize, path);
		}

		/// <inheritdoc />
		public virtual bool DirectoryExists(string path)
		{
			return CallFunctionProxy<string, bool>(DelegateInstance.DirectoryExists, path);
		}

		/// <inheritdoc />
		public void DeleteFile(string path, IProgressMonitor progressMonitor = null)
		{
			// A null progressMonitor is forwarded unchanged to the target.
			CallActionProxy<string, IProgressMonitor>(DelegateInstance.DeleteFile, path, progressMonitor);
		}

		/// <inheritdoc />
		public void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null)
		{
			// recursive defaults to false here and is passed on explicitly.
			CallActionProxy<string, bool, IProgressMonitor>(DelegateInstance.DeleteDirectory, path, recursive, progressMonitor);
		}

		/// <inheritdoc />
		public virtual void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor)
		{
			CallActionProxy<string, string, IProgressMonitor>(DelegateInstance.MoveFile, sourceFile, targetFile, progressMonitor);
		}

		/// <inheritdoc />
		public virtual void CreateDirectory(string path)
		{
			// Single-argument action proxy.
			CallActionProxy<string>(DelegateInstance.CreateDirectory, path);
		}

		/// <inheritdoc />
		public FileStream Open(string path, FileMode fileMode, System.IO.FileAccess fileAccess, FileShare share, CopyFileOptions copyFileOptions = CopyFileOptions.None, int bufferSize = -1)
		{
			// The stream is opened inside the scopes but used after they close; Windows checks
			// access when the handle is opened, so later reads and writes keep the access granted
			// then.
			return CallFunctionProxy<string, FileMode, System.IO.FileAccess, FileShare, CopyFileOptions, int, FileStream>(DelegateInstance.Open, path, fileMode, fileAccess, share, copyFileOptions, bufferSize);
		}

		#endregion

		#region IFileSystemInformation implementation

		/// <inheritdoc />
		public FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks)
		{
			// Three arguments map to the four-type-argument function helper, the last being the
			// result.
			return CallFunctionProxy<string, FileSystemCapability, bool, FileSystemCapabilities>(DelegateInstance.CheckFileSystemCapabilities, path, requested, allowChecks);
		}

		/// <inheritdoc />
		public string[] GetAlternativeDataStreams(string path, bool names = false)
		{
			// names is forwarded as given; its default here is false.
			return CallFunctionProxy<string, bool, string[]>(DelegateInstance.GetAlternativeDataStreams, path, names);
		}

		/// <inheritdoc />
		public virtual IFileSystemEntryInfo GetFileSystemEntryInfo(string path, bool securityInfo = false)
		{
			// securityInfo is forwarded explicitly since the delegate has no default for it.
			return CallFunctionProxy<string, bool, IFileSystemEntryInfo>(DelegateInstance.GetFileSystemEntryInfo, path, securityInfo);
		}

		#endregion

		#region ILinkAccess implementation

		/// <inheritdoc />
		public virtual IEnumerable<string> EnumerateHardlinks(string path)
		{
			// As with ListFileSystemEntries, a lazily produced sequence would be iterated outside
			// the impersonation and privilege scopes.
			return CallFunctionProxy<string, IEnumerable<string>>(DelegateInstance.EnumerateHardlinks, path);
		}

		/// <inheritdoc />
		public void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false)
		{
			// overwrite defaults to false at this layer.
			CallActionProxy<string, string, bool>(DelegateInstance.CreateHardlink, sourceFile, destinationFile, overwrite);
		}

		/// <inheritdoc />
		public virtual void CreateJunctionPoint(string sourceFile, string destinationFile, bool overwrite)
		{
			// overwrite has no default here, unlike CreateHardlink and CreateSymbolicLink.
			CallActionProxy<string, string, bool>(DelegateInstance.CreateJunctionPoint, sourceFile, destinationFile, overwrite);
		}

		/// <inheritdoc />
		public void CreateSymbolicLink(string sourceFile, string destinationFile, bool targetIsDirectory, bool overwrite = false)
		{
			// Four arguments, using the four-parameter action helper.
			CallActionProxy<string, string, bool, bool>(DelegateInstance.CreateSymbolicLink, sourceFile, destinationFile, targetIsDirectory, overwrite);
		}

		#endregion

		#region IBackupFileAttributes implementation

		/// <inheritdoc />
		public byte[] ReadFromDevice(string path, long offset, int length)
		{
			// offset and length pass through unchanged; any range checks belong to the target.
			return CallFunctionProxy<string, long, int, byte[]>(DelegateInstance.ReadFromDevice, path, offset, length);
		}

		/// <inheritdoc />
		public virtual Exception[] BackupFileCopy(string sourceFile, string targetFile, bool copySecurity, out byte[] checksum, IProgressMonitor progressMonitor)
		{
			// checksum is filled from the out slot after the target returns; the returned
			// exception array comes from the target unchanged.
			return CallOutFunctionProxy<string, string, bool, byte[], IProgressMonitor, Exception[]>(DelegateInstance.BackupFileCopy, sourceFile, targetFile, copySecurity, out checksum, progressMonitor);
		}

		/// <summary>
		/// Public but non-virtual, and proxied the same way as the interface members.
		/// </summary>
		public byte[] CalcChecksumForFile(string filename, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor = null)
		{
			return CallFunctionProxy<string, CopyFileOptions, IProgressMonitor, byte[]>(DelegateInstance.CalcChecksumForFile, filename, copyFileOptions, progressMonitor);
		}

		/// <inheritdoc />
		public IFileSystemEntryInfo CopyAttributes(string sourcePath, string targetPath, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true,
		                                           bool securityInfo = false)
		{
			// Seven arguments is the largest arity the helpers support; a target with more
			// parameters needs a new helper overload.
			return CallFunctionProxy<string, string, bool, bool, bool, bool, bool, IFileSystemEntryInfo>(DelegateInstance.CopyAttributes, sourcePath, targetPath, attributes, creationDate, modificationDate,
			                                                                                              lastAccessDate, securityInfo);
		}

		/// <inheritdoc />
		public IFileSystemEntryInfo ApplyFileAttributes(string targetPath, IFileAttributes fileAttributes, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true,
		                                                bool securityInfo = false)
		{
			// Also uses the seven-argument helper; each flag is forwarded even when left at its
			// default.
			return CallFunctionProxy<string, IFileAttributes, bool, bool, bool, bool, bool, IFileSystemEntryInfo>(DelegateInstance.ApplyFileAttributes, targetPath, fileAttributes, attributes, creationDate,
			                                                                                                       modificationDate, lastAccessDate, securityInfo);
		}

		#endregion

		#region IVolumeInformation/IDiskSpace implementation

		/// <inheritdoc />
		public virtual IVolumeInformation GetVolumeInformationFor(string path)
		{
			// Single-argument function proxy returning volume data from the target.
			return CallFunctionProxy<string, IVolumeInformation>(DelegateInstance.GetVolumeInformationFor, path);
		}

		/// <inheritdoc />
		public virtual IDiskSpaceInfo GetDiskSpaceInfo(string path)
		{
			// Single-argument function proxy; the result is cast to IDiskSpaceInfo.
			return CallFunctionProxy<string, IDiskSpaceInfo>(DelegateInstance.GetDiskSpaceInfo, path);
		}

		#endregion
	}
}
