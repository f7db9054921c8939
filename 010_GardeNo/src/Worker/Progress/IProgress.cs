/*
 * Read-only view of progress. It gives the value as a Double with an integer form scaled to a
 * caller's maximum, a flag for unknown progress, start and finish times, and elapsed, paused,
 * remaining and estimated durations.
 */
using System;

namespace GardeNo.Worker.Progress
{
    public interface IProgress
    { 
        Int32 GetProgressAsInt(Int32 maxValue);
        Boolean IsUnkown { get; }
        DateTime StartTime { get; }
        DateTime FinishTime { get; }
        TimeSpan RunDuration { get; }
        TimeSpan PauseDuration { get; }
        TimeSpan TotalDuration { get; }
        TimeSpan RemainingDuration { get; }
        TimeSpan EstimatedDuration { get; }
        Double Progress { get; }
    }
}
