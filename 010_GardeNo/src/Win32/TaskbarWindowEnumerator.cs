/*
 * Lists the top-level windows that have a taskbar button: visible windows that either carry
 * WS_EX_APPWINDOW, or have no owner and are not tool windows.
 */
using System;
using System.Collections.Generic;
using GardeNo.Win32.Wrapper;

namespace GardeNo.Win32
{
	public class WindowInfo
	{
		public WindowInfo(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; private set; }
	}

	public static class TaskbarWindowEnumerator
	{
		public static WindowInfo[] GetTaskbarWindows()
		{
			var windows = new List<WindowInfo>();
			WindowsFunctions.EnumWindows((hWnd, lParam) =>
			{
				if (IsOnTaskbar(hWnd))
					windows.Add(new WindowInfo(hWnd));
				return true;
			}, IntPtr.Zero);
			return windows.ToArray();
		}

		public static bool IsOnTaskbar(IntPtr handle)
		{
			if (!WindowsFunctions.IsWindowVisible(handle))
				return false;
			var exStyle = (WindowExtendedStyles)WindowsFunctions.GetWindowLong(handle, GetWindowLongOffsets.GWL_EXSTYLE);
			if ((exStyle & WindowExtendedStyles.WS_EX_APPWINDOW) != 0)
				return true;
			// GW_OWNER = 4
			return WindowsFunctions.GetWindow(handle, 4) == IntPtr.Zero && (exStyle & WindowExtendedStyles.WS_EX_TOOLWINDOW) == 0;
		}
	}
}
