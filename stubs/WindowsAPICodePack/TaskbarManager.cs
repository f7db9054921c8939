// Stand-in for Microsoft.WindowsAPICodePack.Taskbar (Windows API Code Pack, shell library): the taskbar progress
// calls the UI makes. It answers as the library does on a platform without a taskbar: IsPlatformSupported is false
// and Instance throws PlatformNotSupportedException, so callers check IsPlatformSupported first.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    /// <summary>The states of a taskbar button's progress bar.</summary>
    public enum TaskbarProgressBarState
    {
        NoProgress = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 4,
        Paused = 8
    }

    /// <summary>The application's taskbar button; this platform has none.</summary>
    public class TaskbarManager
    {
        private TaskbarManager() { }

        /// <summary>False: there is no taskbar with progress support here.</summary>
        public static bool IsPlatformSupported => false;

        public static TaskbarManager Instance
        {
            get { throw new PlatformNotSupportedException("The taskbar is not supported on this platform."); }
        }

        public void SetProgressState(TaskbarProgressBarState state) { }

        public void SetProgressValue(int currentValue, int maximumValue) { }
    }
}
