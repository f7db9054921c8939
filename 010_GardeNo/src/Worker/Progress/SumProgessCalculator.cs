/*
 * Derives a manager worker's progress from its child workers and skips any child that is null. The
 * children are read on demand through the worker's count and index delegates. Remaining time is
 * the sum of the children's remainders. Unless a typical duration was set explicitly, it is the
 * sum of the children's typical durations.
 */
using System;
using System.Linq;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.Worker.Progress
{
  public class SumProgessCalculator : AbstractProgressCalculator
  {
    private readonly DelegateIndexedProperty<IWorker> m_childs;

    public SumProgessCalculator(IManagerWorker worker) : base(worker)
    {
      base.TypicalDuration = TimeSpan.Zero;
      m_childs = new DelegateIndexedProperty<IWorker>(worker.CountWorkers, worker.GetWorker, null);
    }

    public IIndexedReadOnlyProperty<IWorker> Workers
    {
      get { return m_childs; }
    }

    public override TimeSpan TypicalDuration
    {
      get
      {
        return HasTypicalDurationSet ? base.TypicalDuration : CalculateTypicalDuration();
      }
      set
      {
        TimeSpan zero = TimeSpan.Zero;
        // Negative durations are rejected; zero is allowed.
        ArgumentChecker.CheckTrue(zero.CompareTo(value) <= 0, nameof(value));

        base.TypicalDuration = value;
      }
    }

    protected override double CalculateProgress(IProgress currentProgress, out TimeSpan remaingingTime)
    {
      remaingingTime = ProgressHelper.CalculateRemainingDurationSum(Workers.Where(e => e != null).Select(e => e.ProgressCalculator));

      return ProgressHelper.CalculateProgress(Workers.Where(e => e != null).Select(e => e.ProgressCalculator));
    }

    protected virtual TimeSpan CalculateTypicalDuration()
    {
      // Adds up the typical durations of all child workers that are not null; if there are none,
      // the result is zero.
      return TimeSpan.FromTicks((from e in Workers
        where e != null
        select e.ProgressCalculator.TypicalDuration.Ticks).Sum());
    }
  }
}
