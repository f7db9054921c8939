using System;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.Worker.Progress
{
  public class WorkProgressCalculator : AbstractWorkTaskProgressCalculator, IWorkProgressCalculator
  {
    private long m_totalWork;
    private long m_currentWork;
    private TimeSpan m_typicalDurationPerWork = TimeSpan.Zero;

    public WorkProgressCalculator(IWorker worker) : base(worker)
    {
    }

    public long TotalWork
    {
      get {return m_totalWork;}
      set 
      {
        if (value < 0L)
        {
          m_totalWork = -1L;
        }
        else
        {
          m_totalWork = value;
        }
      }
    }

    public override TimeSpan TypicalDuration
    {
      get
      {
        // With a per-unit rate and a known positive total, the estimate is rate times total; 2 ms
        // per unit over 500 units gives 1 s.
        return (m_typicalDurationPerWork > TimeSpan.Zero) && (TotalWork > 0) 
                ? TimeSpan.FromTicks(m_typicalDurationPerWork.Ticks * TotalWork)
                : base.TypicalDuration;
      }
      set
      {
        base.TypicalDuration = value;
      }
    }

    public TimeSpan TypicalDurationPerWork
    {
      get { return m_typicalDurationPerWork; }
      set 
      {
        TimeSpan zero = TimeSpan.Zero;
        ArgumentChecker.CheckTrue(zero.CompareTo(value) <= 0, "value");
        m_typicalDurationPerWork = value;
      }
    }

    public void AddTotalWork(long totalWork)
    {
      // Adding to an unknown (-1) total starts from 0.
      TotalWork = Math.Max(0L, TotalWork) + totalWork;
    }

    public long CurrentWork
    {
      get { return m_currentWork; }
    }

    public void Worked(long work)
    {
      if (work < 0L)
      {
        throw new ArgumentException("negative work is not supported!");
      }

      lock(this)
      { 
        long currentWork = m_currentWork + work;
      
        // A negative total means unknown, so work is then not capped.
        if ((m_totalWork >= 0L) && (currentWork > m_totalWork))
        {
          currentWork = m_totalWork;
        }
        m_currentWork = currentWork;
      }
    }

    /// <summary>
    /// Berechnet den zurückgelegte Fortschritt für einen Teilbereich auf der Grundlage des zurückgelegYtem Fortschritts des Teilbereichs anhand der Länge des gesamten Prozesses und der Teilbereichslänge.
    /// </summary>
    /// <param name="progress">Anhand dieser Angabe wird von allen möglichen Fortschritten der bereits erreichte Fortschritt des Teilbereichs bestimmt. Der Wert muss im Bereich 0 bis einschließlich 1 liegen.</param>
    /// <param name="totalSubWork">Die Arbeitseinheiten des von aufgerufenden Worker verarbeiteten Teilbereich. Der Wert muss im Bereich größer als 0 liegen.</param>
    /// <param name="lastCallWork">Die Arbeitseinheiten, die bereits bei einem früheren Aufruf dem Fortschritt des Worker zugeschlagen wurden.</param>
    /// <returns>Der neuen, vom Aufrufer zurückgelegte Fortschritt, um den der Aufrufer den Fortschritt des Teilbereichs weitergehen darf.</returns>
    public long UpdateProgress(double progress, long totalSubWork, long lastCallWork = 0L)
    {
      // Both values are limited to the int range even though they are long.
      ArgumentChecker.CheckRange(lastCallWork, 0L, int.MaxValue);
      ArgumentChecker.CheckRange(totalSubWork, 0L, int.MaxValue);
      ArgumentChecker.CheckTrue(0.0d <= progress && progress <= 1.0d, "progress");

      lock(this)
      {
      long currentWork = CurrentWork;

      // !!!Vorsicht!!!: dieser Trick klappt nur, wenn der gesamte Bereich von Workern aufgeteilt wird, welche jeweils einen WorkProgressCalculator verwenden.
      // Wenn sich ein Worker per SetHandledWork komplett explizit um seinen Anteil an der gesamte Arbeit kümmert, so ergeben die Aufrufe einen
      // insgesamt falschen Wert für die Fortschrittsmeldung. Was übrigens damit auch richtig ist. :-)
      m_currentWork = currentWork - lastCallWork + (long)(progress * totalSubWork);
      // Returns the new running contribution for the sub-range, which the caller passes back as
      // lastCallWork.
      return (long)(progress * totalSubWork);
      }
    }

    public IProgressMonitor CreateProgressMonitor(long work = -1)
    {
      long currentWork = CurrentWork;
      if (work < 0)
      {
        // restliche Arbeit
        work = TotalWork - currentWork;
      }
      else if (TotalWork - currentWork < work)
      {
        work = TotalWork - currentWork;
      }

      long workSoFar = 0L;

      DefaultProgressMonitor progressMonitor = new DefaultProgressMonitor();
      progressMonitor.UpdateProgress += delegate(double workRatio, IProgressMonitorTask progressMonitorTask, IProgressMonitor unused)
      {
        if ((workRatio >= 0.0) && (work >= 0))
        {
          // The return value carries this monitor's share into the next call, so repeated ratios
          // replace rather than accumulate.
          workSoFar = UpdateProgress(workRatio, work, workSoFar);
        }
        if (progressMonitorTask != null)
        {
          IWorkTask workTask = GetCurrentWorkTask(progressMonitorTask.ID);
          if (workTask != null)
          {
            foreach (string name in progressMonitorTask.ArgumentNames)
            {
              workTask[name] = progressMonitorTask[name];
            }
          }
        }
      };

      return progressMonitor;
    }

    protected override void ReportTaskProgress(IWorkTask workTask, long worked, long sizeChanged, TimeSpan runDuration)
    {
      Worked(worked);
    }

    protected override double CalculateProgress(IProgress currentProgress, out TimeSpan remaingingTime)
    {
      double progress = 0;

      lock(this)
      {
        if (m_totalWork < 0)
        {
          progress = -1;
        }
        else
        {        
          // Treats an empty total as complete, so the division below never divides by zero.
          if ((m_currentWork >= m_totalWork) || (m_totalWork == 0))
          {
            progress = 1;
          }
          else
          {
            progress = ((double) m_currentWork) / m_totalWork;
            progress = (progress > 1.0) ? 1.0 : progress;
          }
        }
      }

      if (progress < 0)
      {
        remaingingTime = TimeSpan.MaxValue;
      }
      else if (progress < MEASUREMENT_LIMIT)
      {
        remaingingTime = TypicalDuration;
      }
      else if (progress >= 1.0)
      {
        remaingingTime = TimeSpan.Zero;
      }
      else
      {
        double durationTicks = currentProgress.RunDuration.Ticks;
        // Extrapolates from run time; 30 s at 60% gives 20 s remaining.
        double remainingDurationTicks = (1.0 - progress)*durationTicks/progress;

        remaingingTime = TimeSpan.FromTicks((long)remainingDurationTicks);
      }

      return progress;
    }
  }
}
