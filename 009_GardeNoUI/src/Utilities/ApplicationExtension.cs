/*
 * Extension methods on the WPF Application: one finds the currently active window, the other
 * restarts the program by starting the entry executable again once the application has exited.
 */
namespace GardeNo.UI.Utilities {
    using System.Linq;
    using System.Windows;
    using System.Diagnostics;
    using GardeNo.Utilities;


    public static class ApplicationExtension {
        /// ---------------------------------------------------------------------
        public static Window GetActiveWindow(this Application currentApp) {
            // Checks Application.Current rather than the instance passed in, and returns null when
            // there is no application or it has no windows.
            if (Application.Current == null || Application.Current.Windows.Count < 1) {
                return null;
            }
            // SingleOrDefault gives null when no window is active and throws if more than one
            // window reports IsActive.
            return Application.Current.Windows.Cast<Window>().SingleOrDefault(d => d.IsActive);
        }

        /// ---------------------------------------------------------------------
        public static void Restart(this Application currentApp, int exitCode = 1) {
            ArgumentChecker.CheckNotNull(currentApp, "currentApp");
            // The Exit handler is attached before Shutdown, so the new process starts only after
            // the current application has finished exiting.
            currentApp.Exit += Application_Exit;
            currentApp.Shutdown(exitCode);
        }

        /// ---------------------------------------------------------------------
        private static void Application_Exit(object d, ExitEventArgs e) {
            // Starts the file of the application's resource assembly again as a new process.
            Process.Start(Application.ResourceAssembly.Location);
        }
    }
}
