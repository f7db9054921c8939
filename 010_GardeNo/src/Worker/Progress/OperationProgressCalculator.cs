/*
 * Groups a worker's work-task reports by operation name and derives one overall progress and
 * remaining time from them. The reports are task start, progress, finish and revert. Each task id
 * is mapped by ClassifyTaskId to a key in a dictionary of per-operation statistics, and an entry
 * is created the first time its key is used. Each entry counts finished and cancelled tasks,
 * measures wall-clock time while at least one of its tasks runs, and tracks committed plus
 * in-flight work against the operation's total. CalculateProgress averages the per-operation
 * progress, weighted by each operation's estimated duration, and reports -1 as soon as any
 * operation has an unknown total. The dictionary is guarded by a lock on the calculator, and each
 * statistics object locks itself for task updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Worker.Statistics;

namespace GardeNo.Worker.Progress
{
  public class OperationProgressCalculator : AbstractWorkTaskProgressCalculator, IWorkTaskRecorder
  {
    /// <summary>
    /// Per-operation counters, where a total of -1 means unknown. Completed work is kept in two
    /// ways: m_lastTotalWork sums the Work of finished tasks, capped at the total, and
    /// m_plausibleTotalWork sums their Size. Progress reported by running tasks is held in separate
    /// in-flight counters until the task finishes.
    /// </summary>
    private class OperationStatistics
    {
      public OperationStatistics()
      {
        Clear();
      }

      /// <summary>
      /// Default per-work duration; Clear treats an entry that still holds it, and has no expected
      /// total, as unconfigured.
      /// </summary>
      private static readonly TimeSpan s_initialTypicalDuration = TimeSpan.FromMilliseconds(1.0);

      #region Properties

      private long m_totalWork;
      private long m_plausibleTotalWork;
      /// <summary>
      /// Work committed by finished tasks; SetTotalWork lowers it whenever a smaller total is set.
      /// </summary>
      private long m_lastTotalWork;
      private long m_expectedTotalWork;
      private long m_finishedCount;
      private long m_canceledCount;
      private TimeSpan m_totalDuration = TimeSpan.Zero;
      private TimeSpan m_typicalDurationPerWork = s_initialTypicalDuration;
      private long m_currentWorkTasks;
      /// <summary>
      /// Size growth reported by running tasks; reset when the last running task ends.
      /// </summary>
      private long m_currentPlausibleWork;
      /// <summary>
      /// Work reported by running tasks but not yet committed; PlausibleTotalWork adds it to
      /// m_lastTotalWork.
      /// </summary>
      private long m_currentCorrectionPlausibleWork;
      /// <summary>
      /// Start of the current span in which at least one task runs; DateTime.MinValue while none
      /// runs.
      /// </summary>
      private DateTime m_lastStart = DateTime.MinValue;

      #endregion //Properties

      /// <summary>
      /// Resets the run counters but keeps the per-work duration and the expected total. Returns
      /// true only when both are still at their defaults, so the outer Clear can drop the whole
      /// entry.
      /// </summary>
      public bool Clear()
      {
        m_totalWork = 0L;
        m_lastTotalWork = 0L; 
        m_plausibleTotalWork = 0L;
        m_currentCorrectionPlausibleWork = 0L;
        m_finishedCount = 0L;
        m_canceledCount = 0L;
        m_totalDuration = TimeSpan.Zero;
        m_currentWorkTasks = 0L;
        m_currentPlausibleWork = 0L;
        m_lastStart = DateTime.MinValue;

        return m_typicalDurationPerWork == s_initialTypicalDuration && m_expectedTotalWork == 0L;
      }

      public long CurrentWork
      {
        get { return m_plausibleTotalWork + m_currentPlausibleWork; }
      }

      public long FinishedCount
      {
        get { return m_finishedCount; }
      }

      public long CancelledCount
      {
        get { return m_canceledCount; }
      }

      public long TotalWork
      {
        get { return m_totalWork; }
      }

      /// <summary>
      /// A negative argument stores -1 (unknown). Otherwise committed work is cut down so it never
      /// exceeds the new total.
      /// </summary>
      public void SetTotalWork(long totalWork)
      {
        if (totalWork < 0L)
        {
          m_totalWork = -1L;
        }
        else
        {
          if (m_lastTotalWork > totalWork)
          {
            m_lastTotalWork = totalWork;
          }
          m_totalWork = totalWork;
        }
      }

      public void AddTotalWork(long work)
      {
        var totalWork = Math.Max(0L, TotalWork) + work;

        // Adding to an unknown total (-1) starts from 0, and subtracting too much clamps to 0
        // instead of staying negative; for example adding 5 to an unknown total gives 5.
        if (totalWork < 0)
        {
          SetTotalWork(0);
        }
        else
        {
          SetTotalWork(totalWork);
        }
      }

      public long PlausibleTotalWork
      {
        // Committed plus in-flight work, capped at the total; for example, a total of 100 with 60
        // committed and 50 in flight gives 100. With an unknown total of -1 the result is -1.
        get { return Math.Min(TotalWork, m_lastTotalWork + m_currentCorrectionPlausibleWork); }
      }

      public TimeSpan TotalDuration
      {
        get
        {
          DateTime lastStart = m_lastStart;
          // Only while a task runs is the open span since m_lastStart added, so the value grows in
          // real time.
          if (m_currentWorkTasks <= 0 || lastStart.Equals(DateTime.MinValue))
          {
            return m_totalDuration;
          }
          TimeSpan currentDuration = DateTime.Now.Subtract(lastStart);
          return m_totalDuration.Add(currentDuration);
        }
      }

      public long ExpectedTotalWork
      {
        get { return m_expectedTotalWork; }
      }

      public void SetExpectedTotalWork(long expectedTotalWork)
      {
        m_expectedTotalWork = Math.Max(0L, expectedTotalWork);
      }

      public TimeSpan TypicalDurationPerWork
      {
        get { return m_typicalDurationPerWork; }
      }

      public void SetDurationPerWork(TimeSpan time, long work)
      {
        // work must be at least 1. The per-work duration is the integer tick quotient, so 10 s
        // over 4 units gives 2.5 s.
        ArgumentChecker.CheckRange(work, 1L, long.MaxValue);

        m_typicalDurationPerWork = TimeSpan.FromTicks(time.Ticks / work);
      }

      /// <summary>
      /// Berechnet den Fortschritt.
      /// </summary>
      /// <returns>Ergibt den Fortschritt. Eine negative Zahl bedeutet, dass die Aktion unbearbeitete Aufgaben enthält. 
      /// Für diese Aktion ist daher kein Fortschrittverfolgung möglich.</returns>
      public double Progress
      {
        get
        {
          // Ratio of plausible to total work, within 0 to 1, or -1 for an unknown total; for
          // example, 50 of 200 gives 0.25.
          long totalWork = TotalWork;
          long plausibleTotalWork = PlausibleTotalWork;

          if (totalWork < 0)
          {
            return -1;
          }

          if (plausibleTotalWork >= totalWork)
          {
            return 1.0;
          }

          if (totalWork == 0)
          {
            return 1.0;
          }

          double progress = (double)plausibleTotalWork / totalWork;
          return (progress > 1.0) ? 1.0 : progress;
        }
      }

      /// <summary>
      /// Returns elapsed time plus the extrapolated rest, an estimate of the operation's whole
      /// duration; for example, 0.25 done after 30 s gives 30 + 0.75 * 30 / 0.25 = 120 s. Below 1%
      /// progress it is TotalWork times the per-work duration instead, and unknown progress gives
      /// zero.
      /// </summary>
      public TimeSpan ExpectedRemainingDuration
      {
        get
        {
          double expectedProgress = Progress;

          if (expectedProgress < 0)
          {
            return TimeSpan.Zero;
          }

          if (expectedProgress < 0.01)
          {
            return TimeSpan.FromTicks(TotalWork * m_typicalDurationPerWork.Ticks);
          }

          if (expectedProgress >= 1.0d)
          {
            return TotalDuration;
          }

          long totalDurationTicks = TotalDuration.Ticks;

          double remainingDurationTicks = (1.0d - expectedProgress) * totalDurationTicks / expectedProgress;

          return TimeSpan.FromTicks(totalDurationTicks + (long)remainingDurationTicks);
        }
      }

      public void TaskStarted(DateTime timeStamp)
      {
        lock (this)
        {
          // Only the first of several overlapping tasks opens the timing span, so parallel tasks
          // are timed once, as wall-clock time.
          if (m_currentWorkTasks <= 0)
          {
            m_lastStart = timeStamp;
          }
          m_currentWorkTasks += 1L;
        }
      }

      public void TaskProgress(long worked, long sizeChanged)
      {
        lock (this)
        {
          // Both in-flight counters are floored at 0, so negative deltas cannot drive them below
          // zero.
          m_currentPlausibleWork = Math.Max(0L, m_currentPlausibleWork + sizeChanged);
          m_currentCorrectionPlausibleWork = Math.Max(0L, m_currentCorrectionPlausibleWork + worked);
        }
      }

      public void TastFinished(bool canceled, bool reverted, long work, long size, TimeSpan runDuration)
      {
        lock (this)
        {
          // A finish without a matching start is ignored, which keeps the running count from going
          // negative.
          if (m_currentWorkTasks <= 0)
          {
            return;
          }

          m_currentWorkTasks -= 1L;

          // Reverted tasks count neither as finished nor as cancelled.
          if (!reverted)
          {
            if (canceled)
            {
              m_canceledCount += 1L;
            }
            else
            {
              m_finishedCount += 1L;
            }
          }

          DateTime now = DateTime.Now;

          // The span up to now is added and a new span starts now, so tasks still running keep
          // being timed without counting time twice.
          m_totalDuration = m_totalDuration.Add(now.Subtract(m_lastStart));

          m_lastStart = now;

          if (work > 0L)
          {
            // The finished task's work leaves the in-flight counter. Unless the task was cancelled
            // or reverted, the work is also committed, capped at a known total: a total of 100
            // with 90 committed and work 20 gives 100.
            m_currentCorrectionPlausibleWork = Math.Max(m_currentCorrectionPlausibleWork - work, 0L);

            if (!canceled && !reverted)
            {
              m_lastTotalWork = m_totalWork < 0L
                ? m_lastTotalWork + work
                : Math.Min(m_totalWork, m_lastTotalWork + work);
            }
          }

          if (size > 0L)
          {
            // Size is handled the same way: in-flight size shrinks and, on a normal finish, the
            // size joins m_plausibleTotalWork.
            m_currentPlausibleWork = Math.Max(m_currentPlausibleWork - size, 0L);

            if (!canceled && !reverted)
            {
              m_plausibleTotalWork += size;
            }
          }

          // When the last running task ends, leftover in-flight values are dropped and timing
          // stops.
          if (m_currentWorkTasks == 0L)
          {
            m_lastStart = DateTime.MinValue;

            m_currentPlausibleWork = 0L;
            m_currentCorrectionPlausibleWork = 0L;
          }
        }
      }
    }

    /// <summary>
    /// Keyed by operation name; entries are created on first lookup and removed only by Clear.
    /// </summary>
    private readonly Dictionary<string, OperationStatistics> m_operations = new Dictionary<string, OperationStatistics>();

    public OperationProgressCalculator(IWorker worker) : base(worker)
    {
    }

    private OperationStatistics GetOperationStatistics(string id)
    {
      // Every getter and setter goes through here, so even a read for an unknown id creates an
      // empty entry. Only the lookup itself runs under the calculator lock.
      ArgumentChecker.CheckNotNull(id, "id");
      lock (this)
      {
        OperationStatistics operationStatistics;
        if (m_operations.TryGetValue(id, out operationStatistics))
        {
          return operationStatistics;
        }
        operationStatistics = new OperationStatistics();
        m_operations.Add(id, operationStatistics);
        return operationStatistics;
      }
    }

    private static string GetOperationName(System.Enum operation)
    {
      // Uses the enum member's name as the key, so the enum and string overloads share an entry
      // when the string equals that name.
      return Enum.GetName(operation.GetType(), operation);
    }

    #region IProgressRecorder Member

    public long TotalWork
    {
      get
      {
        lock (this)
        {
          // One unknown total makes the whole sum unknown.
          if (m_operations.Values.Any(o => o.TotalWork < 0L))
          {
            return -1L;
          }
          return m_operations.Values.Select(o => o.TotalWork).Sum();
        }
      }
    }

    public long CurrentWork
    {
      get
      {
        lock (this)
        {
          // Operations with an unknown total yield -1 from PlausibleTotalWork, so each term is
          // floored at 0.
          return m_operations.Values.Select(o => Math.Max(0L, o.PlausibleTotalWork)).Sum();
        }
      }
    }

    public long TotalCount
    {
      get
      {
        lock (this)
        {
          return m_operations.Values.Select(o => o.FinishedCount + o.CancelledCount).Sum();
        }
      }
    }

    public long FinishedCount
    {
      get
      {
        lock (this)
        {
          return m_operations.Values.Select(o => o.FinishedCount).Sum();
        }
      }
    }

    public long CancelledCount
    {
      get
      {
        lock (this)
        {
          return m_operations.Values.Select(o => o.CancelledCount).Sum();
        }
      }
    }

    public TimeSpan GetTypicalDurationForWork(string id)
    {
      return GetOperationStatistics(id).TypicalDurationPerWork;
    }

    public void SetTypicalDurationForWork(string id, TimeSpan time, long work = 1)
    {
      GetOperationStatistics(id).SetDurationPerWork(time, work);
    }

    public long GetExpectedTotalWork(string id)
    {
      return GetOperationStatistics(id).ExpectedTotalWork;
    }

    public void SetExpectedTotalWork(string id, long expectedTotalWork)
    {
      GetOperationStatistics(id).SetExpectedTotalWork(expectedTotalWork);
    }

    public long GetTotalWork(string operation)
    {
      return GetOperationStatistics(operation).TotalWork;
    }

    public void SetTotalWork(string operation, long totalWork, int defaultCount = -1)
    {
      GetOperationStatistics(operation).SetTotalWork(totalWork);
      if (defaultCount > 0)
      {
        // Also passes a per-task share by integer division, so 100 over 3 gives 33; this happens
        // only when defaultCount is positive.
        SetDefaultTotalWorkForTaskId(operation, totalWork / defaultCount);
      }
    }

    /// <param name="totalWork">Die Anzahl der Arbeitseinheiten, die von den Unteraktionen der übergebenen Operation verarbeitet werden sollen.</param>
    public void SetTotalWork(Enum operation, long totalWork)
    {
      // Uses the default defaultCount, so no per-task share is set.
      SetTotalWork(GetOperationName(operation), totalWork);
    }

    /// <param name="totalWork">Die Anzahl der Arbeitseinheiten, die von den Unteraktionen der übergebenen Operation verarbeitet werden sollen.</param>
    public void AddTotalWork(string operation, long totalWork)
    {
      GetOperationStatistics(operation).AddTotalWork(totalWork);
    }

    /// <param name="totalWork">Die Anzahl der Arbeitseinheiten, die von den Unteraktionen der übergebenen Operation verarbeitet werden sollen.</param>
    public void AddTotalWork(Enum operation, long totalWork)
    {
      AddTotalWork(GetOperationName(operation), totalWork);
    }

    public long GetFinishedCount(string operation)
    {
      return GetOperationStatistics(operation).FinishedCount;
    }

    public long GetCancelledCount(string operation)
    {
      return GetOperationStatistics(operation).CancelledCount;
    }

    public long GetTotalCount(string operation)
    {
      OperationStatistics operationStatistics = GetOperationStatistics(operation);
      return operationStatistics.FinishedCount + operationStatistics.CancelledCount;
    }

    #endregion

    public void FillOperationStatistics(OperationStatisticsTO operationStatistics)
    {
      lock (this)
      {
        foreach (KeyValuePair<string, OperationStatistics> operation in m_operations)
        {
          // Each operation reports its finished plus cancelled count, its size-based CurrentWork
          // and its wall-clock duration, all cast to ulong.
          operationStatistics.SetElement(operation.Key,
            (ulong)(operation.Value.FinishedCount + operation.Value.CancelledCount),
            (ulong)operation.Value.CurrentWork,
            operation.Value.TotalDuration);
          // Cancelled tasks are reported a second time as the Error measure.
          operationStatistics.Add(operation.Key, OperationStatisticsTO.OperationMeasure.Error, (ulong)operation.Value.CancelledCount);
        }
      }
    }

    /// <summary>
    /// Wandelt die übergebene TaskId in Operation um.
    /// 
    /// Standardimplementierung gibt die TaskId unverändert zurück. 
    /// </summary>
    /// <param name="taskId">Die gewünschte Task-Id</param>
    protected string ClassifyTaskId(string taskId)
    {
      return taskId;
    }

    protected override void ReportTaskStarted(IWorkTask workTask)
    {
      // The start time comes from the task's own progress, while the finish is stamped with
      // DateTime.Now.
      GetOperationStatistics(ClassifyTaskId(workTask.TaskId)).TaskStarted(workTask.Progress.StartTime);
    }

    protected override void ReportTaskProgress(IWorkTask workTask, long worked, long sizeChanged, TimeSpan runDuration)
    {
      OperationStatistics operationStatistics = GetOperationStatistics(ClassifyTaskId(workTask.TaskId));
      // Progress from tasks whose own progress is unknown is not counted.
      if (!workTask.Progress.IsUnkown)
      {
        operationStatistics.TaskProgress(worked, sizeChanged);
      }
    }

    protected override void ReportTaskFinished(IWorkTask workTask, bool canceled)
    {
      GetOperationStatistics(ClassifyTaskId(workTask.TaskId)).TastFinished(canceled, false, workTask.Work, workTask.Size, workTask.Progress.TotalDuration);
    }

    protected override void ReportTaskReverted(IWorkTask workTask)
    {
      // A revert leaves the counts untouched and commits neither work nor size. It still settles
      // the in-flight values and the elapsed time.
      GetOperationStatistics(ClassifyTaskId(workTask.TaskId)).TastFinished(false, true, workTask.Work, workTask.Size, workTask.Progress.TotalDuration);
    }

    public override TimeSpan TypicalDuration
    {
      get
      {
        // Sums, over operations with a positive total and a positive per-work duration, the larger
        // of total and expected total times the per-work duration. For example, a total of 10, an
        // expected total of 40 and 2 ms each give 80 ms. If no operation contributes, the base
        // value is returned.
        long typicalDurationTicks = 0L;

        lock (this)
        {
          foreach (OperationStatistics operation in m_operations.Values)
          {
            if (operation.TotalWork <= 0L)
            {
              continue;
            }

            TimeSpan operationTypicalDuration = operation.TypicalDurationPerWork;

            if (operationTypicalDuration.Ticks <= 0L)
            {
              continue;
            }

            typicalDurationTicks += Math.Max(operation.TotalWork, operation.ExpectedTotalWork) * operationTypicalDuration.Ticks;
          }
        }

        if (typicalDurationTicks == 0L)
        {
          return base.TypicalDuration;
        }

        return TimeSpan.FromTicks(typicalDurationTicks);
      }
      set { base.TypicalDuration = value; }
    }

    protected override double CalculateProgress(IProgress currentProgress, out TimeSpan remaingingTime)
    {
      double downloadProgress = 0;
      double progress;
      double weight;

      // Sum of all operations' estimated durations, taken before the loop and used as the weight
      // denominator.
      TimeSpan operationTotalDuration = GetOperationTotalDuration();
      double operationTotalDurationTicks = operationTotalDuration.Ticks;

      lock (this)
      {
        foreach (OperationStatistics operation in m_operations.Values)
        {
          progress = operation.Progress;
          if (progress < 0.0)
          {
            // Es darf nicht in einer andere Operation gewechselt werden. Darum wird
            // kein Progress und keine Zeit angesagt.
            downloadProgress = -1;
            break;
          }

          // Weights sum to 1 because the denominator is the sum of these same durations; if that
          // sum is 0 each operation is weighted equally.
          weight = operationTotalDurationTicks > 0.0
            ? ((double)operation.ExpectedRemainingDuration.Ticks) / operationTotalDurationTicks
            : 1.0 / m_operations.Count;

          // Example: operations estimated at 120 s and 40 s, with progress 0.25 and 1.0, get
          // weights 0.75 and 0.25, giving 0.1875 + 0.25 = 0.4375. With no operations the sum stays
          // 0.
          downloadProgress += weight * progress;
        }
      }

      // Clamps the weighted sum to at most 1.
      downloadProgress = (downloadProgress >= 1.0) ? 1.0 : downloadProgress;

      // Unknown progress gives MaxValue, and below MEASUREMENT_LIMIT the typical duration is used.
      // Complete progress gives zero; otherwise the estimate is the summed operation durations
      // minus the time already run.
      if (downloadProgress < 0.0)
      {
        remaingingTime = TimeSpan.MaxValue;
      }
      else if (downloadProgress < MEASUREMENT_LIMIT)
      {
        remaingingTime = TypicalDuration;
      }
      else if (downloadProgress >= 1.0)
      {
        remaingingTime = TimeSpan.Zero;
      }
      else
      {
        remaingingTime = operationTotalDuration.Subtract(currentProgress.RunDuration);
      }

      return downloadProgress;
    }

    private TimeSpan GetOperationTotalDuration()
    {
      lock (this)
      {
        return TimeSpan.FromTicks(m_operations.Values.Select(o => o.ExpectedRemainingDuration.Ticks).Sum());
      }
    }

    #region IProgressRecorder Member

    public override void Clear()
    {
      lock (this)
      {
        // Iterates over a copy so entries can be removed inside the loop. Configured entries stay,
        // with their counters reset.
        foreach (KeyValuePair<string, OperationStatistics> operation in m_operations.ToArray())
        {
          if (operation.Value.Clear())
          {
            m_operations.Remove(operation.Key);
          }
        }

        base.Clear();
      }
    }

    #endregion

    #region ISwingProgressionRecorder Member

    public override void QueryWorkerProgress(WorkerStatus workerStatus)
    {
      base.QueryWorkerProgress(workerStatus);

      // Adds the per-operation figures after the base has filled the general status.
      FillOperationStatistics(workerStatus.OperationStatistics);
    }

    #endregion
  }
}
