/*
 * Hides a window's taskbar button while it is minimized and shows it in any other state, through a
 * handler on the window's StateChanged event.
 */
using System;
using System.Windows;

namespace GardeNo.UI.Utilities
{
    public static class MinimizeToTray
    {
        public static void Enable(Window window)
        {
            window.StateChanged += OnStateChanged;
        }

        public static void Disable(Window window)
        {
            window.StateChanged -= OnStateChanged;
        }

        private static void OnStateChanged(object d, EventArgs e)
        {
            Window window = (Window)d;
            bool minimized = window.WindowState == WindowState.Minimized;

            // Normal and Maximized both show the button again.
            window.ShowInTaskbar = !minimized;
        }
    }
}
