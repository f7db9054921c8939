/*
 * Combines the progress reports of child workers into one progress value and into a remaining-time
 * estimate. The estimate is either the largest child remainder, for children running side by side,
 * or the sum of remainders, for children running one after another. The result is unknown (-1 or
 * TimeSpan.MaxValue) if any child's estimated or remaining duration is TimeSpan.MaxValue, or if an
 * active child reports negative progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GardeNo.Progress;

namespace GardeNo.Worker.Progress
{
  /// <summary>
  /// Helper-Klasse um den Gesamtfortschritt zu Berechnen
  /// </summary>
  public static class ProgressHelper
  {
    public static double CalculateProgress(IEnumerable<IProgressReportable> childs)
    {
      // Materializes the sequence once, because it is enumerated twice: for the duration sum and
      // for the weighting loop.
      return CalculateProgress((childs as IProgressReportable[] ?? childs.ToArray()));
    }

    public static double CalculateProgress(params IProgressReportable[] childs)
    {
      double progress = 0.0;

      TimeSpan totalTime = CalculateEstimatedDurationSum(childs);
      if (totalTime == TimeSpan.MaxValue)
      {
        return -1;
      }

      double totalTimeTicks = totalTime.Ticks;

      foreach (IProgressReportable progressRecorder in childs)
      {
        // A child's weight is its estimated duration minus pauses, divided by the summed total;
        // children taking 30 s and 10 s get 0.75 and 0.25.
        double weightChild = ((double)(progressRecorder.Progress.EstimatedDuration.Ticks - progressRecorder.Progress.PauseDuration.Ticks)) / totalTimeTicks;

        switch (progressRecorder.WorkerState)
        {
          // Children not yet started add nothing, while finished or failed children count as fully
          // done.
          case WorkerState.Init:
            break;

          case WorkerState.Running:
          case WorkerState.Stopped:
          case WorkerState.Paused:
            double childProgress = progressRecorder.Progress.Progress;
            if (childProgress < 0.0)
            {
              return -1.0;
            }
            progress += weightChild * childProgress;
            break;

          case WorkerState.FinishedSuccessful:
          case WorkerState.FinishedWithErrors:
          case WorkerState.Failed:
            progress += weightChild;
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      return (progress >= 1.0) ? 1.0 : progress;
    }

    public static TimeSpan CalculateEstimatedDurationSum(IEnumerable<IProgressReportable> childs)
    {
      long totalTimeTicks = 0L;

      foreach (IProgressReportable progressRecorder in childs)
      {
        TimeSpan childTime = progressRecorder.Progress.EstimatedDuration;
        if (childTime == TimeSpan.MaxValue)
        {
          return TimeSpan.MaxValue;
        }
        // Pause time is subtracted so that only working time is counted.
        totalTimeTicks += childTime.Ticks - progressRecorder.Progress.PauseDuration.Ticks;
      }

      return TimeSpan.FromTicks(totalTimeTicks);
    }

    public static TimeSpan CalculateRemainingDurationMaximum(IEnumerable<IProgressReportable> childs)
    {
      TimeSpan max = TimeSpan.Zero;

      foreach (IProgressReportable progressRecorder in childs)
      {
        switch (progressRecorder.WorkerState)
        {
          // Unfinished children, including those still in Init, contribute their remaining
          // duration; finished ones contribute nothing.
          case WorkerState.Init:
          case WorkerState.Running:
          case WorkerState.Stopped:
          case WorkerState.Paused:
            TimeSpan remaingingDuration = progressRecorder.Progress.RemainingDuration;
            if (remaingingDuration == TimeSpan.MaxValue)
            {
              return TimeSpan.MaxValue;
            }
            // Keeps the longest remaining time, since children running side by side are done only
            // when the slowest is.
            if (max.CompareTo(remaingingDuration) < 0)
            {
              max = remaingingDuration;
            }
            break;

          case WorkerState.FinishedSuccessful:
          case WorkerState.FinishedWithErrors:
          case WorkerState.Failed:
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      return max;
    }

    public static TimeSpan CalculateRemainingDurationSum(IEnumerable<IProgressReportable> childs)
    {
      long totalTimeTicks = 0L;

      foreach (IProgressReportable progressRecorder in childs)
      {
        switch (progressRecorder.WorkerState)
        {
          case WorkerState.Init:
          case WorkerState.Running:
          case WorkerState.Stopped:
          case WorkerState.Paused:
            TimeSpan remaingingDuration = progressRecorder.Progress.RemainingDuration;
            if (remaingingDuration == TimeSpan.MaxValue)
            {
              return TimeSpan.MaxValue;
            }
            // Remainders are added, as for children that run one after another.
            totalTimeTicks += remaingingDuration.Ticks;
            break;

          case WorkerState.FinishedSuccessful:
          case WorkerState.FinishedWithErrors:
          case WorkerState.Failed:
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      return TimeSpan.FromTicks(totalTimeTicks);
    }
  }
}
