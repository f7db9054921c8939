/*
 * Recurrence of a scheduled trigger, with explicit values from zero.
 */
namespace GardeNo.HardlinkBackup.Engine.TO
{
    [System.Serializable]
    public enum TriggerType
    {
        Once = 0,
        Hourly = 1,
        Daily = 2,
        Weekly = 3,
        Monthly = 4
    }
}
