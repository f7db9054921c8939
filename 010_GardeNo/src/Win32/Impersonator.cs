/*
 * Runs code as another Windows user: the owner of a client process (its token is copied) or a user
 * logged on with name and password. Impersonate and Unimpersonate return an Impersonation whose
 * Dispose restores the thread's previous identity; ImpersonatePermanent keeps one per thread until
 * UndoImpersonationPermanent. On Unix there is nothing to impersonate and every call is a no-op.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace GardeNo.Win32
{
	public class Impersonator
	{
		[ThreadStatic] private static Stack<Impersonation> permanentImpersonations;

		/// <summary>
		/// Null on Unix.
		/// </summary>
		private readonly WindowsIdentity identity;

		/// <summary>
		/// Impersonates the user who runs the process <paramref name="processId"/>.
		/// </summary>
		public Impersonator(string userName, int processId)
		{
			if (PrivilegeEnabler.IS_UNIX)
				return;
			IntPtr token;
			// TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE
			if (!PrivilegeEnabler.OpenProcessToken(Process.GetProcessById(processId).Handle, 0x8 | 0x2 | 0x4, out token))
				throw new Win32Exception();
			identity = new WindowsIdentity(token);
			PrivilegeEnabler.CloseHandle(token);
		}

		public Impersonator(string userName, string domain, string password)
		{
			if (PrivilegeEnabler.IS_UNIX)
				return;
			IntPtr token;
			// LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT
			if (!LogonUser(userName, domain, password, 2, 0, out token))
				throw new Win32Exception();
			identity = new WindowsIdentity(token);
			PrivilegeEnabler.CloseHandle(token);
		}

		/// <summary>
		/// A user name given as DOMAIN\user is split into domain and user.
		/// </summary>
		public Impersonator(string userName, string password)
			: this(userName.Substring(userName.IndexOf('\\') + 1), userName.IndexOf('\\') < 0 ? null : userName.Substring(0, userName.IndexOf('\\')), password)
		{
		}

		/// <summary>
		/// True while the current thread runs as this impersonator's user.
		/// </summary>
		public bool IsImpersonated
		{
			get
			{
				var current = identity == null ? null : WindowsIdentity.GetCurrent(true);
				return current != null && current.User == identity.User;
			}
		}

		public Profile UserProfile
		{
			get { return new Profile(identity); }
		}

		public Impersonation Impersonate()
		{
			return new Impersonation(identity == null ? null : identity.Impersonate());
		}

		public Impersonation CreateImpersonation()
		{
			return Impersonate();
		}

		/// <summary>
		/// Runs as the process's own identity until the returned object is disposed.
		/// </summary>
		public Impersonation Unimpersonate()
		{
			return new Impersonation(identity == null ? null : WindowsIdentity.Impersonate(IntPtr.Zero));
		}

		/// <summary>
		/// Reverts the current thread to the process's own identity.
		/// </summary>
		public void UndoImpersonation()
		{
			if (identity != null)
				WindowsIdentity.Impersonate(IntPtr.Zero);
		}

		public void ImpersonatePermanent()
		{
			(permanentImpersonations ?? (permanentImpersonations = new Stack<Impersonation>())).Push(Impersonate());
		}

		public void UndoImpersonationPermanent()
		{
			if (permanentImpersonations != null && permanentImpersonations.Count > 0)
				permanentImpersonations.Pop().Dispose();
		}

		public sealed class Impersonation : IDisposable
		{
			private WindowsImpersonationContext context;

			internal Impersonation(WindowsImpersonationContext context)
			{
				this.context = context;
			}

			public void Dispose()
			{
				if (context != null)
					context.Undo();
				context = null;
			}
		}

		public sealed class Profile
		{
			private readonly WindowsIdentity identity;

			internal Profile(WindowsIdentity identity)
			{
				this.identity = identity;
			}

			/// <summary>
			/// The user's HKEY_CURRENT_USER hive (loaded while the user is logged on); on Unix the
			/// current user's.
			/// </summary>
			public RegistryKey HKCURegistryKey
			{
				get { return identity == null ? Registry.CurrentUser : Registry.Users.OpenSubKey(identity.User.Value, true); }
			}
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);
	}
}
