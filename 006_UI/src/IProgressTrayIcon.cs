/*
 * Tray icon service holding tooltip text and reporting or resetting progress.
 */
using GardeNo.Component;
using GardeNo.UI.Dialogs.Services;

[ServiceInterface]
public interface IProgressTrayIcon
{
  string TooltipText { get; set; }
  void ResetProgress();
  void ReportProgress(ProgressState progressState, double percentage);
}
