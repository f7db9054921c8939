/*
 * Service contract for checking whether a user can connect, reading UI mode, and opening or
 * closing the application window.
 */
namespace GardeNo.HardlinkBackup.UI.Services
{
  public interface ITrayIconInfoProvider
  {
    bool CanConnect(string userName, bool forceUIModeOnly);

    bool IsUIMode { get; }

    string GetTaskIconObjectId();

    void OpenHardlinkBackupWindow();

    /// <summary>
    /// Closes HardlinkBackup
    /// </summary>
    void CloseHardlinkBackup();
  }
}
