namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// The resolution a time span is shown in (see DateTimeExtension.GetTimeDisplayMode).
    /// </summary>
    public enum TimeDisplayMode
    {
        WholeDays,
        Days,
        DaysAndHours,
        WholeHours,
        Hours,
        HoursAndMinutes,
        WholeMinutes,
        MinutesAndSeconds,
        WholeSeconds,
        SecondsAndMilliseconds,
        WholeMilliseconds
    }
}
