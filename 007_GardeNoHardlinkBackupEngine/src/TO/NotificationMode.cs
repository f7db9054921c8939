/*
 * Three notification outputs: none, a shown summary, or mail.
 */
namespace GardeNo.HardlinkBackup.Engine.TO
{
    [System.Serializable]
    public enum NotificationMode
    {
        None,

        ShowSummary,

        SendMail,
    }
}
