using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

using Microsoft.Win32;

using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities {

    /// <summary>
    /// Offers static multi-purpose system utilities for dealing with program startup behaviour, opening commonly used
    /// system processes, and putting the computer into standby, hibernate, shut down, logoff or running processes under
    /// elevated rights.
    /// </summary>
    public static class SystemUtilities {

        #region fields
        /// <summary>
        /// The flag is kept per thread because SetThreadExecutionState acts on the calling thread.
        /// Threads that never set it report true.
        /// </summary>
        private readonly static ThreadLocal<Boolean> allowStandbyInCurrentThread =
            new ThreadLocal<Boolean>(() => true);
        #endregion fields

        #region constants
        /// <summary>
        /// [SOFTWARE\Microsoft\Windows\CurrentVersion\Run] The name of the registry key containing elevated startup
        /// programs.
        /// </summary>
        public const string RUN_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// [SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce] The name of the registry key containing elevated startup
        /// once programs.
        /// </summary>
        public const string RUN_ONCE_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        #endregion constants

        #region externals
        [DllImport("Powrprof.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);
        [DllImport("user32.dll")]
        private static extern int ExitWindowsEx(int uOptions, int dwReserved);
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        #endregion externals

        #region public methods
        /// <summary>
        /// Shuts the computer down.
        /// </summary>
        public static void ShutDownComputer() {
            // A /t 0 timeout shuts down at once, with no countdown the user could cancel.
            Process.Start("shutdown", "/s /t 0");
        }
        /// <summary>
        /// Suspends the computer, but keeps RAM contents alive.
        /// </summary>
        public static void SuspendComputer() {
            // The return value is ignored, so a refused suspend fails without notice.
            SetSuspendState(false, true, true);
        }
        /// <summary>
        /// Hibernates the computer and saves the current state to the hard drive.
        /// </summary>
        public static void HibernateComputer() {
            SetSuspendState(true, true, true);
        }
        /// <summary>
        /// Logs the current user off the computer.
        /// </summary>
        public static void LogOffCurrentUser() {
            ExitWindowsEx(0, 0);
        }

        /// <summary>
        /// Determines if the computer is allowed to go to sleep in the current thread.
        /// </summary>
        /// <returns><c>true</c> if the computer is allowed to go to stleep, <c>false</c> if the computer
        /// should stay awake in the current thread.</returns>
        public static bool GetAllowStandbyInCurrentThread() {
            return allowStandbyInCurrentThread.Value;
        }
        /// <summary>
        /// Defines if the computer is allowed to go to sleep in the current thread.
        /// </summary>
        /// <param name="allowStandby"><c>true</c> to allow the computer to go to sleep, <c>false</c>
        /// to keep the computer awake in the current thread.</param>
        public static void SetAllowStandbyInCurrentThread(bool allowStandby) {
            // Exceptions are swallowed, so a failed native call leaves the stored flag changed
            // while the execution state is unknown.
            try {
                allowStandbyInCurrentThread.Value = allowStandby;
                if (allowStandby) {
                    // ES_CONTINUOUS
                    SetThreadExecutionState(0x80000000u);
                } else {
                    // ES_CONTINUOUS | ES_SYSTEM_REQUIRED
                    SetThreadExecutionState(0x80000001u);
                }
            } catch {
                // ignore exceptions if any
            }
        }

        /// <summary>
        /// Executes the specified file with the given arguments and rights of the owner of this process, but if the
        /// owner of this process does not have the rights, then it executes the file under elevated rights. This
        /// function runs asynchronously unless <paramref name="waitForSuccess"/> is set to <c>true</c>.
        /// </summary>
        /// <param name="fileName">The name of the file the start process should start.</param>
        /// <param name="arguments">The arguments that should be provided to the start process.</param>
        /// <param name="waitForSuccess"><c>true</c> to wait for the started process to exit and <c>false</c> not to
        /// wait for it to exit.</param>
        /// <returns><c>true</c> if <paramref name="waitForSuccess"/> is <c>true</c> and the process exit code of the
        /// executed file is <c>0</c>, or <c>true</c> if <paramref name="waitForSuccess"/> is <c>false</c> and the file
        /// could be successfuly executed, or otherwise <c>false</c>.</returns>
        public static bool RunElevated(string fileName, string arguments, bool waitForSuccess = false) {
            var startInfo = new ProcessStartInfo();
            // The "runas" verb needs shell execution, which is the default UseShellExecute value
            // on .NET Framework. It asks for elevation even when the process already has rights.
            startInfo.Verb = "runas";
            startInfo.FileName = fileName;
            if (arguments != null) {
                startInfo.Arguments = arguments;
            }
            try {
                using (Process process = Process.Start(startInfo)) {
                    if (waitForSuccess) {
                        // This blocks the caller until the child process exits.
                        process.WaitForExit();
                        return process.ExitCode == 0;
                    }
                    return true;
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Adds an applicaton to the startup once registry entry into the registries of the current user.
        /// </summary>
        /// <param name="appName">The application name.</param>
        /// <param name="startString">The elevated start string (file and parameters) for the application.</param>
        /// <param name="hkcuKey">The HKCU Registry key (<c>null</c> for the default <see cref="Registry.CurrentUser"/>.</param>
        public static void AddStartupOnceEntry(string appName, string startString, RegistryKey hkcuKey = null) {
            appName.CheckNotNull("appName");
            startString.CheckNotNull("startString");

            if (hkcuKey == null) {
                hkcuKey = Registry.CurrentUser;
            }
            // CreateSubKey opens the RunOnce key for writing, or creates it if it is missing.
            RegistryKey key = hkcuKey.CreateSubKey(RUN_ONCE_REGISTRY_KEY);
            // Writing an existing appName replaces its value, so there is at most one entry per
            // name.
            key.SetValue(appName, startString);
            key.Close();
        }
        /// <summary>
        /// Removes an application from the startup registry entry of the current user.
        /// </summary>
        /// <param name="appName">The application name.</param>
        public static void RemoveStartupOnceEntry(string appName) {
            appName.CheckNotNull("appName");

            // This always uses Registry.CurrentUser, even when the entry was added through a
            // custom hkcuKey.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_ONCE_REGISTRY_KEY, true);
            if (key == null) {
                return;
            }
            // The false argument makes removal of a missing value a no-op.
            key.DeleteValue(appName, false);
            key.Close();
        }

        /// <summary>
        /// Opens the specified directory in Windows Explorer from another process.
        /// </summary>
        /// <param name="directoryPath">The path to the directory.</param>
        /// <returns><c>true</c> if the process was started, otherwise <c>false</c>.</returns>
        public static bool ShowDirectoryInExplorer(string directoryPath) {
            directoryPath.CheckNotNull("directoryPath");
            return StartProcess("explorer.exe", directoryPath);
        }
        /// <summary>
        /// Opens the specified file in the default text file editor (usually Notepad) from another process.
        /// </summary>
        /// <param name="filename">The path to the text file.</param>
        /// <returns><c>true</c> if the process was started, otherwise <c>false</c>.</returns>
        public static bool ShowFileInNotepad(string filename) {
            filename.CheckNotNull("filename");
            return StartProcess("notepad.exe", filename);
        }
        /// <summary>
        /// Starts the specified process with <paramref name="filename"/> and <paramref name="arguments"/> as the start
        /// information.
        /// </summary>
        /// <param name="filename">The file to execute.</param>
        /// <param name="arguments">The command line arguments to use when starting the process.</param>
        /// <returns><c>true</c> if the process was started, otherwise <c>false</c>.</returns>
        public static bool StartProcess(string filename, params string[] arguments) {
            using (Process p = new Process()) {
                p.StartInfo.FileName = filename;
                // The arguments are joined with quote-space-quote between them. For example, {"a b",
                // "c"} becomes a b" "c, which keeps each argument separate only when the extension
                // adds the outer quotes.
                p.StartInfo.Arguments = arguments.ToString("\" \"", null, null);
                p.StartInfo.CreateNoWindow = true;
                return p.Start();
            }
        }

        /// <summary>
        /// Determines if this process runs in administrator mode.
        /// </summary>
        /// <returns><c>true</c> if the current process runs as administrator, <c>false</c> otherwise.</returns>
        public static bool IsAdministrator() {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        #endregion public methods
    }
}
