/*
 * Mirrors a window's progress onto its taskbar button through TaskbarManager. Platform support is
 * probed once and then cached. An InvalidOperationException from an update turns taskbar updates
 * off for the rest of the process, while other exceptions are only logged.
 */
using System;
using System.Windows;

using GardeNo.Logging;
using GardeNo.UI.Dialogs.Services;

using Microsoft.WindowsAPICodePack.Taskbar;

namespace GardeNo.UI.Dialogs {
  public static class TaskbarProgressHelper {
    /// <summary>
    /// Null until the first read of IsSupportingTaskbarProgress, then holds the cached answer.
    /// </summary>
    private static bool? isPlatformSupported = new bool?();
    /// <summary>
    /// Cleared after an InvalidOperationException, and never set back, so every later call skips
    /// the taskbar.
    /// </summary>
    private static bool isTaskbarUsable = true;

    public static bool IsSupportingTaskbarProgress {
      get {
        if (!isPlatformSupported.HasValue) {
          try {
            isPlatformSupported = TaskbarManager.IsPlatformSupported;
          } catch {
            isPlatformSupported = false;
          }
        }
        return isPlatformSupported.Value;
      }
    }

    public static void ShowTaskbarProgress(
      Window window,
      double progressValue,
      ProgressState progressState)
    {
      // Hidden windows get no update.
      if (TaskbarProgressHelper.IsSupportingTaskbarProgress && window.Visibility == Visibility.Visible && TaskbarProgressHelper.isTaskbarUsable) {
        // A negative value overrides whatever state was requested and clears the indicator.
        if (progressValue < 0.0)
          progressState = ProgressState.NoProgress;

        try {
          switch (progressState) {
            case ProgressState.NoProgress:
              TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
              break;
            // Covers Normal and any other state without its own case.
            default:
              TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
              // The value is a fraction scaled to percent: 0.375 becomes 37 of 100, since the cast
              // truncates rather than rounds.
              TaskbarManager.Instance.SetProgressValue((int)((progressValue < 0.0 ? 0.0 : progressValue) * 100.0), 100);
              break;
            case ProgressState.Indeterminate:
              TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Indeterminate);
              break;
            case ProgressState.Paused:
              TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Paused);
              TaskbarManager.Instance.SetProgressValue((int)((progressValue < 0.0 ? 0.0 : progressValue) * 100.0), 100);
              break;
            case ProgressState.Error:
              TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Error);
              TaskbarManager.Instance.SetProgressValue((int)((progressValue < 0.0 ? 0.0 : progressValue) * 100.0), 100);
              break;
          }
        } catch (InvalidOperationException ex) {
          Logger.Exception(LogLevel.Error, ex, "TaskbarProgillHelper.ShowTaskbarProgress", Array.Empty<object>());
          TaskbarProgressHelper.isTaskbarUsable = false;
        } catch (Exception ex) {
          Logger.Exception(LogLevel.Error, ex, "TaskbarProgillHelper.ShowTaskbarProgress", Array.Empty<object>());
        }
      }
    }
  }
}
