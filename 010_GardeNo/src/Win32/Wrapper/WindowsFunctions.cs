/*
 * Declares user32 entry points for finding, showing, activating, placing and measuring windows and
 * their monitors as plain P/Invoke calls. Callers read the bool or handle results themselves.
 * EnumWindows drives an EnumWindowsProc callback, and GetWindowLong results are cast by callers to
 * the style enums.
 */
using System;
using System.Runtime.InteropServices;

namespace GardeNo.Win32.Wrapper
{
   /// <summary>
   /// user32 declarations used by WindowManagementUtilities and TaskbarWindowEnumerator.
   /// </summary>
   public static class WindowsFunctions
   {
      /// <summary>
      /// EnumWindows calls this once per top-level window. Returning false stops the enumeration
      /// early.
      /// </summary>
      public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

      [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
      [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
      [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCmd nCmdShow);
      [DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr hWnd, ShowWindowCmd nCmdShow);
      [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
      [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
      /// <summary>
      /// The second parameter is a pointer. Passing IntPtr.Zero returns only the thread id and
      /// skips the process id.
      /// </summary>
      [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);
      /// <summary>
      /// This joins or detaches the input queues of two threads, given by ids as returned from
      /// GetWindowThreadProcessId.
      /// </summary>
      [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
      [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
      [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
      [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);
      [DllImport("user32.dll")] public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
      [DllImport("user32.dll")] public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
      /// <summary>
      /// This returns the raw 32-bit value, which callers cast to flags such as
      /// WindowExtendedStyles when reading GWL_EXSTYLE.
      /// </summary>
      [DllImport("user32.dll")] public static extern uint GetWindowLong(IntPtr hWnd, GetWindowLongOffsets nIndex);
      [DllImport("user32.dll")] public static extern uint SetWindowLong(IntPtr hWnd, GetWindowLongOffsets nIndex, uint dwNewLong);
      [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
      [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
      [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
      /// <summary>
      /// cbSize must hold the structure size, which MONITORINFO's field initializer sets.
      /// </summary>
      [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFO lpmi);
   }
}
