namespace GardeNo.HardlinkBackup.Engine.Resources;

/// <summary>
/// Error texts of the notification session; no texts were shipped for them, so each text is its resource name.
/// </summary>
public static class ErrorMessageResources {
    public static string BackupException_Notification_NoEMailSenderForUserOrDefault => nameof(BackupException_Notification_NoEMailSenderForUserOrDefault);
    public static string BackupException_Notification_FailedToSendMail => nameof(BackupException_Notification_FailedToSendMail);
}
