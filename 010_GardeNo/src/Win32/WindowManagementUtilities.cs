/*
 * Wraps Win32 calls that act on other top-level windows by handle. It lists taskbar windows
 * through TaskbarWindowEnumerator and changes foreground and z-order, show state, style bits and
 * maximized bounds. Every method is static and keeps no state: it reads the current window or
 * monitor data from the system and writes it back. The style methods read the style word, change
 * only their own bits and write it back, so all other bits are kept.
 */
using System;
using System.Drawing;

using System.Runtime.InteropServices;
using GardeNo.Win32.Wrapper;

namespace GardeNo.Win32
{
	public class WindowManagementUtilities
	{
		#region Static methods
		public static WindowInfo[] ListTaskbarWindows()
		{
			return TaskbarWindowEnumerator.GetTaskbarWindows();
		}

		/// <summary>
		/// Check if window is on taskbar
		/// </summary>
		/// <param name="handle">The handle of window to check</param>
		/// <returns>True if window is on taskbar, false otherwise.</returns>
		public static bool IsWindowOnTaskbar(IntPtr handle)
		{
		    // Passes straight through to TaskbarWindowEnumerator; the rule for what counts as a
		    // taskbar window lives there.
		    return TaskbarWindowEnumerator.IsOnTaskbar(handle);
		}

		public static bool BringWindowToFront(IntPtr hWnd)
		{
			// The window may be minimized, so we must restore it in this case.
			if (WindowsFunctions.IsIconic(hWnd))
				WindowsFunctions.ShowWindowAsync(hWnd, ShowWindowCmd.SW_RESTORE);

			// Try a simple SetForeground call first
			WindowsFunctions.ShowWindowAsync(hWnd, ShowWindowCmd.SW_SHOW);
			// When this plain call succeeds the method stops here. Otherwise it tries attaching to
			// the foreground thread, then the path with the system-parameter calls.
			if (WindowsFunctions.SetForegroundWindow(hWnd))
				return true;

			// Get the hWnd and thread the Foreground window belongs to.
			IntPtr foregroundWindow = WindowsFunctions.GetForegroundWindow();
			IntPtr dummy = IntPtr.Zero;
			// Only the thread IDs are used; the process-ID pointer is passed as zero.
			uint foregroundThreadID = WindowsFunctions.GetWindowThreadProcessId(foregroundWindow, dummy);
			uint thisThreadID = WindowsFunctions.GetWindowThreadProcessId(hWnd, dummy);

			// If we could attach to the foreground window's thread...
			if (WindowsFunctions.AttachThreadInput(thisThreadID, foregroundThreadID, true))
			{
				// Raise the priority of the selected window.
				WindowsFunctions.BringWindowToTop(hWnd);
				WindowsFunctions.SetForegroundWindow(hWnd);

				// Detaching right away keeps the two threads' input joined only for the two calls
				// above.
				WindowsFunctions.AttachThreadInput(thisThreadID, foregroundThreadID, false);
			}

			// Checked again because the attach can fail, or SetForegroundWindow can still be
			// refused after it.
			if (WindowsFunctions.GetForegroundWindow() != hWnd)
			{
				// Tweaks the ForegroundLockTimeout setting,
				// calls SetForeground, then restores ForegroundLockTimeout.
				IntPtr timeout = IntPtr.Zero;
				IntPtr timeoutBuffer = Marshal.AllocHGlobal(sizeof(int));
				try
				{
					WindowsFunctions.SystemParametersInfo(0x2000, 0, timeoutBuffer, 0);
					timeout = (IntPtr)Marshal.ReadInt32(timeoutBuffer);
				}
				finally
				{
					Marshal.FreeHGlobal(timeoutBuffer);
				}
				WindowsFunctions.SystemParametersInfo(0x2001, 0, dummy, 0x0002);
				WindowsFunctions.BringWindowToTop(hWnd);
				WindowsFunctions.SetForegroundWindow(hWnd);
				WindowsFunctions.SystemParametersInfo(0x2001, 0, timeout, 0x0002);
			}
			// Every path after the first call returns true, even when the window did not reach the
			// front; IsActiveWindow can confirm the outcome.
			return true;
		}

		public static bool IsActiveWindow(IntPtr windowHandle)
		{
		    return windowHandle == WindowsFunctions.GetForegroundWindow();
		}

		public static bool BringToBack(IntPtr handle)
		{
		    // SWP_SHOWWINDOW also shows a hidden window while it is moved to the bottom.
		    return WindowsFunctions.SetWindowPos(handle, (IntPtr)1 /*HWND_BOTTOM*/, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_SHOWWINDOW);
		}

		public static bool MinimizeWindow(IntPtr handle)
		{
		    var placement = new WINDOWPLACEMENT();
		    WindowsFunctions.GetWindowPlacement(handle, ref placement);
		    // Only showCmd is changed, so the restore position and size read by GetWindowPlacement
		    // are kept for a later restore.
		    placement.showCmd = ShowWindowCmd.SW_SHOWMINIMIZED;
		    return WindowsFunctions.SetWindowPlacement(handle, ref placement);
		}

		public static void RemoveIcon(IntPtr handle)
		{
		    var exStyle = WindowsFunctions.GetWindowLong(handle, GetWindowLongOffsets.GWL_EXSTYLE);
		    // OR-ing keeps the existing extended bits. The dialog modal frame does not draw the
		    // title-bar icon.
		    WindowsFunctions.SetWindowLong(handle, GetWindowLongOffsets.GWL_EXSTYLE, exStyle | (uint)WindowExtendedStyles.WS_EX_DLGMODALFRAME);
		    // Changes no position, size or z-order; it runs after the style write and also shows
		    // the window.
		    WindowsFunctions.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_SHOWWINDOW);            
		}

        /// <summary>
        /// A null argument leaves its bit as read, true sets it and false clears it. Example:
        /// maximizeBox false alone clears only WS_MAXIMIZEBOX and keeps the system menu, frame and
        /// minimize bits.
        /// </summary>
        public static void SetSystemButtons(IntPtr handle, bool? minimizeBox = null, bool? maximizeBox = null, bool? resizeBox = null, bool? closeBox = null)
        {
            var style = WindowsFunctions.GetWindowLong(handle, GetWindowLongOffsets.GWL_STYLE);
            if (closeBox.HasValue)
            {
                if ((bool)closeBox)
                    style |= (uint)WindowStyles.WS_SYSMENU;
                else
                    style &= ~(uint)WindowStyles.WS_SYSMENU;
            }
            if (resizeBox.HasValue)
            {
                if ((bool)resizeBox)
                    style |= (uint)WindowStyles.WS_THICKFRAME;
                else
                    style &= ~(uint)WindowStyles.WS_THICKFRAME;
            }
            if (minimizeBox.HasValue)
            {
                if ((bool)minimizeBox)
                    style |= (uint)WindowStyles.WS_MINIMIZEBOX;
                else
                    style &= ~(uint)WindowStyles.WS_MINIMIZEBOX;
            }
            if (maximizeBox.HasValue)
            {
                if ((bool)maximizeBox)
                    style |= (uint)WindowStyles.WS_MAXIMIZEBOX;
                else
                    style &= ~(uint)WindowStyles.WS_MAXIMIZEBOX;
            }
            // The style is written once, after all four checks, followed by the same SetWindowPos
            // call as in RemoveIcon.
            WindowsFunctions.SetWindowLong(handle, GetWindowLongOffsets.GWL_STYLE, style);
            WindowsFunctions.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_SHOWWINDOW);
        }

		public static void SetWindowNoActivateOnClick(IntPtr handle)
		{
			var exStyle = WindowsFunctions.GetWindowLong(handle, GetWindowLongOffsets.GWL_EXSTYLE);
			// Only adds the bit; no method here clears it again.
			WindowsFunctions.SetWindowLong(handle, GetWindowLongOffsets.GWL_EXSTYLE, exStyle | (uint)WindowExtendedStyles.WS_EX_NOACTIVATE);
		}

		public static void SetWindowVisible(IntPtr handle, bool visible)
		{
			WindowsFunctions.ShowWindow(handle, visible ? ShowWindowCmd.SW_SHOW : ShowWindowCmd.SW_HIDE);
		}


		public static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
		{
            // lParam points at the MINMAXINFO that came with the message. Changes reach the system
            // only through the StructureToPtr at the end.
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

			// Get the monitor that the window is on, if there is one.
			var monitor = WindowsFunctions.MonitorFromWindow(hwnd, 2 /*MONITOR_DEFAULTTONEAREST*/);
            if (monitor != IntPtr.Zero)
            {
				// Get the monitor info for the node.
				var monitorInfo = new MONITORINFO();
				WindowsFunctions.GetMonitorInfo(monitor, monitorInfo);

			    var rcWorkArea = monitorInfo.rcWork;
			    var monitorRect = monitorInfo.rcMonitor;

			    // Values are offsets from the monitor's origin, not screen coordinates. Example: a
			    // monitor at 0,0–1920,1080 with a 40-pixel taskbar at the bottom gives position
			    // 0,0 and size 1920x1040. A 60-pixel taskbar on the left gives x 60 and width
			    // 1860.
			    mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - monitorRect.left);
			    mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - monitorRect.top);
			    mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
			    mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
            }

		    // When no monitor is found, the structure is written back unchanged.
		    Marshal.StructureToPtr(mmi, lParam, true);
		}

		public static Rectangle GetMinMaxInfo(IntPtr hwnd)
		{
			//// Get the monitor that the window is on. If there is none, then exit.
			var monitor = WindowsFunctions.MonitorFromWindow(hwnd, 2 /*MONITOR_DEFAULTTONEAREST*/);
			// Callers get Rectangle.Empty, a zero-size result, when no monitor handle comes back.
			if (monitor == IntPtr.Zero)
				return Rectangle.Empty;

			// Get the monitor info for the node.
			var monitorInfo = new MONITORINFO();
			WindowsFunctions.GetMonitorInfo(monitor, monitorInfo);

		    var rcWorkArea = monitorInfo.rcWork;
		    var monitorRect = monitorInfo.rcMonitor;
			var rect = new Rectangle();
		    // Uses the same offset and size math as WmGetMinMaxInfo, returned as a
		    // monitor-relative Rectangle.
		    rect.X = Math.Abs(rcWorkArea.left - monitorRect.left);
			rect.Y = Math.Abs(rcWorkArea.top - monitorRect.top);
			rect.Width = Math.Abs(rcWorkArea.right - rcWorkArea.left);
			rect.Height = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);

			return rect;
		}
        #endregion
	}
}
