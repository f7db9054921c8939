using System.Security.Principal;

namespace GardeNo.Win32 {
    /// <summary>
    /// User Account Control state of this process.
    /// </summary>
    public static class UacHelper {
        /// <summary>
        /// Whether the process runs with an administrator token (elevated).
        /// </summary>
        public static bool IsProcessElevated {
            get {
                using (var identity = WindowsIdentity.GetCurrent()) {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
