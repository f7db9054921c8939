using System.Runtime.InteropServices.ComTypes;

namespace GardeNo.Win32.Wrapper
{
   /// <summary>
   /// Values are the Win32 ShowWindow commands and are passed to native code unchanged; do not
   /// renumber.
   /// </summary>
   public enum ShowWindowCmd
   {
      SW_HIDE = 0,            // Hide window and pass activation to another window.
      SW_SHOWNORMAL = 1,      // Activate and display window in normal size. Restores windows too.
      SW_SHOWMINIMIZED = 2,   // Activate and display as minimized.
      SW_MAXIMIZE = 3,        // Activate and display window as maximized.
      SW_SHOWNOACTIVATE = 4,  // Display without activating.
      SW_SHOW = 5,            // Activate and display window in current size.
      SW_MINIMIZE = 6,        // Minimize and pass activation to another window.
      SW_SHOWMINNOACTIVE = 7, // Display minimized window without activation.
      SW_SHOWNA = 8,          // Display window in current state without activation.
      SW_RESTORE = 9,         // Activate and display window; restores if minimized or maximized.
      SW_SHOWDEFAULT = 10,    // Display state in STARTUPINFO structure passed to CreateProcess.
      SW_FORCEMINIMIZE = 11,  // Minimize window even if thread holding it is not responding.
   }
}
