namespace GardeNo.HardlinkBackup.Engine;

/// <summary>
/// Texts of the scheduler tasks: {0} is the backup definition file.
/// </summary>
public static class Texts {
    /// <summary>Description of a scheduled backup task.</summary>
    public const string TASK_SCHEDULE_DESCRIPTION = "Scheduled backup: {0}";

    /// <summary>Command line of the main program for a scheduled run.</summary>
    public const string SCHEDULER_PARMS = "-silent \"{0}\"";
}
