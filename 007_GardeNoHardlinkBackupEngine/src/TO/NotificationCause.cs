/*
 * Three cases for when notifying applies: always, after errors, after failure.
 */
namespace GardeNo.HardlinkBackup.Engine.TO
{
    [System.Serializable]
    public enum NotificationCause
    {
        Always,

        OnlyIfErrorsOccured,

        OnlyIfFailed
    }
}
