/*
 * Wraps another file system access so that calls failing with an access error are retried once
 * inside the scope of Impersonator.Unimpersonate(), with privileges enabled for the call. Ordinary
 * calls go through CallMethodProxy, and RunWithPrivileges follows the same two-attempt pattern.
 * Directory listings use the same retry path for each enumeration step. IsAccessProblem decides
 * whether a failure qualifies for a retry. If the retry fails with another access error, the first
 * error is rethrown; a different failure from the retry is thrown instead. Without an
 * impersonator, no retry happens.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.IO.Delegate
{
	public class RetryImpersonatedFileSystemAccess : AbstractDelegateFileSystemAccess, IFileSystemAccessFactory
	{
		public RetryImpersonatedFileSystemAccess(IFileSystemAccess fileSystemAccess, Impersonator impersonator = null)
		{
			ArgumentChecker.CheckNotNull<IFileSystemAccess>(fileSystemAccess, "fileSystemAccess");
			this.delegateAccess = fileSystemAccess;
			this.impersonator = impersonator;
		}

		public Impersonator Impersonator
		{
			get
			{
				return this.impersonator;
			}
		}

		/// <summary>
		/// Classifies a failure as retryable. For IOException it keeps the low 16 bits of the
		/// HRESULT, so 0x80070003 becomes 3. Code 3 counts only when the earlier failure was also
		/// an IOException, which happens only while judging a retry.
		/// </summary>
		private bool IsAccessProblem(Exception e, Exception previous)
		{
			if (e is UnauthorizedAccessException)
			{
				return true;
			}

			if (e is System.IO.IOException)
			{
				var errorCode = Marshal.GetHRForException(e) & 0xFFFF;
				if (previous is System.IO.IOException && errorCode == 3)
				{
					return true;
				}

				return errorCode == 1314 || errorCode == 0x162c;
			}

			return false;
		}

		/// <summary>
		/// The first attempt runs inside Impersonate() with privileges enabled. On an access
		/// failure with an impersonator set, the action runs again un-impersonated. Reflection
		/// wrappers are peeled off both attempts so that IsAccessProblem sees the real exception.
		/// </summary>
		public override void RunWithPrivileges(PrivilegeAccess access, string accessPath, Action action)
		{
			try
			{
				ArgumentChecker.CheckNotNull<Action>(action, "action");
				using (this.Impersonate())
				{
					using (this.EnablePrivilegesFor(access))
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
			catch (Exception ex)
			{
				if (this.IsAccessProblem(ex, null) && this.Impersonator != null)
				{
					try
					{
						using (this.Impersonator.Unimpersonate())
						{
							using (this.EnablePrivilegesFor(access))
							{
								try
								{
									action();
								}
								catch (System.Reflection.TargetInvocationException ex2)
								{
									ex2.InnerException.PreserveStackTrace();
									throw ex2.InnerException;
								}
							}
						}

						return;
					}
					catch (Exception exception2)
					{
						// The retry hit another access error, so the first attempt's exception is
						// reported instead.
						if (this.IsAccessProblem(exception2, ex))
						{
							throw ex;
						}

						throw exception2;
					}
				}

				throw;
			}
		}

		/// <summary>
		/// Retries only failures that IsAccessProblem accepts; everything else is rethrown
		/// unchanged.
		/// </summary>
		protected override object CallMethodProxy(System.Delegate method, params object[] args)
		{
			try
			{
				return base.CallMethodProxy(method, args);
			}
			catch (Exception ex)
			{
				if (this.IsAccessProblem(ex, null))
				{
					return this.RetryCallMethodProxy(method, ex, args);
				}

				throw;
			}
		}

		/// <summary>
		/// With no impersonator it throws the given exception, or a new UnauthorizedAccessException
		/// when that is null. MoveNextWithRetry relies on the null case to report the retry's own
		/// error. The privileges enabled come from DetermineRequiredAccess for the delegate being
		/// invoked.
		/// </summary>
		protected object RetryCallMethodProxy(System.Delegate method, Exception exception, params object[] args)
		{
			if (this.Impersonator == null)
			{
				throw exception == null ? new UnauthorizedAccessException() : exception;
			}

			try
			{
				try
				{
					using (this.Impersonator.Unimpersonate())
					{
						using (this.EnablePrivilegesFor(this.DetermineRequiredAccess(method)))
						{
							return method.DynamicInvoke(args);
						}
					}
				}
				catch (System.Reflection.TargetInvocationException ex)
				{
					ex.InnerException.PreserveStackTrace();
					throw ex.InnerException;
				}
			}
			catch (Exception exception2)
			{
				if (this.IsAccessProblem(exception2, exception))
				{
					throw exception == null ? exception2 : exception;
				}

				throw;
			}
		}

		/// <summary>
		/// The base listing is deferred into a lambda, so nothing is listed until enumeration
		/// begins. Every step is then driven by MoveNextWithRetry.
		/// </summary>
		public override IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null,
			bool securityInfo = false)
		{
			string listDirectory = directory;
			bool listDirectories = includeDirectories;
			bool listFiles = includeFiles;
			bool listLinks = includeLinks;
			string listPattern = searchPattern;
			bool listSecurityInfo = securityInfo;
			return new DelegateEnumerable<IFileSystemEntryInfo>(() => { return base.ListFileSystemEntries(listDirectory, listDirectories, listFiles, listLinks, listPattern, listSecurityInfo); }, this.MoveNextWithRetry);
		}

		/// <summary>
		/// After the first access failure, the enumerator is reset through the retry path and
		/// flagged as Retrying. From then on, every step runs un-impersonated; the impersonated
		/// attempt is not tried again.
		/// </summary>
		private bool MoveNextWithRetry(DelegateEnumerator<IFileSystemEntryInfo> e)
		{
			if (e.Retrying)
			{
				return (bool) this.RetryCallMethodProxy(new Func<DelegateEnumerator<IFileSystemEntryInfo>, bool>(this.MoveNextWithPrivileges), null, e);
			}

			try
			{
				return this.MoveNextWithPrivileges(e);
			}
			catch (Exception ex)
			{
				if (this.IsAccessProblem(ex, null))
				{
					this.RetryCallMethodProxy(new Action(e.Reset), ex);
					e.Retrying = true;
					return (bool) this.RetryCallMethodProxy(new Func<DelegateEnumerator<IFileSystemEntryInfo>, bool>(this.MoveNextWithPrivileges), null, e);
				}

				throw;
			}
		}

		private bool MoveNextWithPrivileges(DelegateEnumerator<IFileSystemEntryInfo> e)
		{
			using (this.EnablePrivilegesFor(PrivilegeAccess.Read))
			{
				return e.Enumerator.MoveNext();
			}
		}

		public override void InstallFilesystemServices(IFilesystemServices filesystemServices)
		{
			this.filesystemServices = filesystemServices;
			this.delegateAccess.InstallFilesystemServices(filesystemServices);
		}

		protected override IFileSystemAccess DelegateInstance
		{
			get
			{
				return this.delegateAccess;
			}
		}

		/// <summary>
		/// Builds a sibling that shares the same delegate and impersonator.
		/// </summary>
		public IFileSystemAccess Create()
		{
			return new RetryImpersonatedFileSystemAccess(this.delegateAccess, this.impersonator);
		}

		private readonly IFileSystemAccess delegateAccess;
		private readonly Impersonator impersonator;
		private IFilesystemServices filesystemServices;
	}
}
