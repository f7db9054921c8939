// Stand-in for Microsoft.WindowsAPICodePack.Taskbar (Windows API Code Pack, shell library): the taskbar progress
// calls the UI makes. It answers as a platform without a taskbar: IsPlatformSupported is false, and the progress
// calls only remember the state and value they were given.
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
        private static readonly TaskbarManager instance = new TaskbarManager();

        private TaskbarManager() { }

        /// <summary>False: there is no taskbar with progress support here.</summary>
        public static bool IsPlatformSupported => false;

        public static TaskbarManager Instance => instance;

        /// <summary>The last state set.</summary>
        public TaskbarProgressBarState ProgressState { get; private set; }

        /// <summary>The last value set, and its maximum.</summary>
        public int ProgressValue { get; private set; }
        public int ProgressMaximum { get; private set; }

        public void SetProgressState(TaskbarProgressBarState state) => ProgressState = state;

        public void SetProgressValue(int currentValue, int maximumValue)
        {
            ProgressValue = currentValue;
            ProgressMaximum = maximumValue;
        }
    }
}
