using System;
using System.Diagnostics;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	/// <summary>
	/// Runs the pre- and post-backup commands. Stands in for running them through
	/// CreateProcessAsUser (advapi32) under the backup user's token: the command runs as a child of
	/// this process (cmd.exe /c on Windows, /bin/sh -c elsewhere), so it gets the identity the
	/// caller impersonates or runs as.
	/// </summary>
	internal static class ProcessUtilities {
		/// <summary>Returns the command's exit code, or 0 when not waiting for it.</summary>
		public static uint RunCommandAsUser(string command, bool waitForExit) {
			// cmd takes the rest of its command line as it is; the POSIX shell reads the command
			// from its standard input, so it needs no quoting.
			bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var startInfo = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", windows ? "/c " + command : string.Empty) {
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = !windows
			};
			using (Process process = Process.Start(startInfo)) {
				if (!windows) {
					process.StandardInput.WriteLine(command);
					process.StandardInput.Close();
				}
				if (!waitForExit) {
					return 0;
				}
				process.WaitForExit();
				return (uint)process.ExitCode;
			}
		}
	}
}
