/*
 * Runs an operation as one tracked run of a progress monitor (ShredderFeature.StartShred/StartRebuild): a first
 * task with the given id marks the start, so the monitor reports a fresh run (progress back to zero) before the
 * operation starts its own tasks on the same monitor.
 */
using System;
using GardeNo.Progress;

internal static class ProgressTrackable
{
    public static void TrackProgressVoid(Action operation, IProgressMonitor progressMonitor, string startTaskId)
    {
        // The monitor runs one task at a time, so the start task ends before the operation's first task.
        progressMonitor.StartTask(startTaskId).Finish();
        operation();
    }
}
