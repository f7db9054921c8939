/*
 * Window helpers: help topic ids per page, a dispatcher wrapper for callbacks, and saving and
 * restoring a window's bounds as one string setting. Saving and restoring share the format
 * left;top;width;height;state. The numbers are written in the invariant culture, so a saved string
 * reads back under any locale.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace GardeNo.UI.Utilities.Help
{
    /// <summary>Where a help topic is found.</summary>
    public enum HelpLinkType
    {
        NONE,
        WEB,
    }
}

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>Hands session-client callbacks to the UI thread.</summary>
    public sealed class DispatcherAction
    {
        private readonly Dispatcher dispatcher;

        public DispatcherAction(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void BeginInvoke(Delegate method, params object[] parameters)
        {
            // Queues the call on the dispatcher's thread and returns without waiting for it to
            // run.
            dispatcher.BeginInvoke(method, parameters);
        }
    }

    /// <summary>Help topic ids of the pages (a page may add 1..9 for its parts).</summary>
    public static class PageIdLookup
    {
        /// <summary>
        /// The order sets the ids: moving a page changes its id and the id of every page after it.
        /// </summary>
        private static readonly string[] PAGES =
        {
            HomePage.NAME, BackupOverviewPage.NAME, SourceDirectoryPage.NAME, BackupModePage.NAME, BackupOptionsPage.NAME,
            SchedulingPage.NAME, NotificationPage.NAME, CleanUpPage.NAME, BackupProgressPage.NAME, SummaryPage.NAME,
            BackupSetPage.NAME, RestoreBackupSetPage.NAME, SettingsPage.NAME, AboutPage.NAME,
        };

        public static int GetPageId(string pageName)
        {
            int index = Array.IndexOf(PAGES, pageName);
            // Ids step by ten from 10. For example, HomePage gives 10 and SummaryPage (tenth)
            // gives 100; an unknown name gives 0.
            return index < 0 ? 0 : (index + 1) * 10;
        }
    }

    /// <summary>Keeps a window's place as "left;top;width;height;state" for the settings.</summary>
    public static class WindowPositionExtension
    {
        public static string SaveWindowPosition(this Window window)
        {
            // When the window is maximized or minimized, RestoreBounds gives its normal-state
            // bounds, so the size to return to is kept rather than the full screen.
            Rect bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
            // Minimized is saved as Normal, so a restored window never starts minimized; a saved
            // value looks like "100;50;800;600;Maximized".
            return string.Join(";", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture)))
                + ";" + (window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal);
        }

        public static void RestoreWindowPosition(this Window window, string position)
        {
            string[] parts = (position ?? "").Split(';');
            // A null, empty or malformed string leaves the window as it is.
            if (parts.Length != 5 || !parts.Take(4).All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double _)))
            {
                return;
            }
            double[] values = parts.Take(4).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            // Manual makes the window open at the stored Left and Top rather than at a computed
            // startup place.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = values[0];
            window.Top = values[1];
            window.Width = values[2];
            window.Height = values[3];
            // An unreadable state keeps the window's current state.
            if (Enum.TryParse(parts[4], out WindowState state))
            {
                window.WindowState = state;
            }
        }
    }
}
