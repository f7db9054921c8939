/*
 * Enables Windows privileges on the current thread's token (or the process token when the thread
 * does not impersonate) for the lifetime of a PrivilegeEnabler, and restores the previous state in
 * Dispose. A privilege the token does not hold is skipped silently, as AdjustTokenPrivileges does.
 * On Unix there are no such privileges: enabling is a no-op that succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GardeNo.Win32
{
	/// <summary>
	/// Privileges by the middle part of their Windows name: Backup is SeBackupPrivilege.
	/// </summary>
	public enum Privilege
	{
		AssignPrimaryToken,
		Backup,
		CreateSymbolicLink,
		IncreaseQuota,
		Restore,
		Security,
		TakeOwnership
	}

	public sealed class PrivilegeEnabler : IDisposable
	{
		internal static readonly bool IS_UNIX = Environment.OSVersion.Platform == PlatformID.Unix;

		private const int TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;

		private readonly List<TOKEN_PRIVILEGES> previousStates = new List<TOKEN_PRIVILEGES>();
		private IntPtr token;

		public PrivilegeEnabler(params Privilege[] privileges)
		{
			if (IS_UNIX || privileges.Length == 0)
				return;
			if (!OpenThreadToken(GetCurrentThread(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, true, out token) &&
				!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
				throw new Win32Exception();
			foreach (var privilege in privileges)
			{
				var state = new TOKEN_PRIVILEGES { Count = 1, Attributes = SE_PRIVILEGE_ENABLED };
				TOKEN_PRIVILEGES previous;
				int length;
				if (!LookupPrivilegeValue(null, "Se" + privilege + "Privilege", out state.Luid) ||
					!AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf(state), out previous, out length))
				{
					var error = new Win32Exception();
					Dispose();
					throw error;
				}
				previousStates.Add(previous);
			}
		}

		public void Dispose()
		{
			if (token == IntPtr.Zero)
				return;
			// Only privileges this instance switched on are listed in a previous state (Count 1).
			foreach (var state in previousStates)
			{
				var previous = state;
				TOKEN_PRIVILEGES ignored;
				int length;
				if (previous.Count > 0)
					AdjustTokenPrivileges(token, false, ref previous, Marshal.SizeOf(previous), out ignored, out length);
			}
			previousStates.Clear();
			CloseHandle(token);
			token = IntPtr.Zero;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct TOKEN_PRIVILEGES
		{
			public int Count;
			public long Luid;
			public int Attributes;
		}

		[DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
		[DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
		[DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr handle);
		[DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenThreadToken(IntPtr thread, int access, bool openAsSelf, out IntPtr token);
		[DllImport("advapi32.dll", SetLastError = true)] internal static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);
		[DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, int length, out TOKEN_PRIVILEGES previousState, out int returnLength);
	}
}
