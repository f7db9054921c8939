using System.Linq;
using GardeNo.Progress;

namespace GardeNo.Worker.Progress
{
  /// <summary>
  /// Klasse zur Fortschrittsberechnung, wenn zwei oder mehrere Worker parallel arbeiten und von einem Manager-Worker gesteuert werden.
  /// 
  /// Der Fortschritt wird aus den ProgressCalculators der einzelnen sich parallel ausführenden Worker zusammengesetzt.
  /// </summary>
  public class ParallelProgressCalculator : SumProgessCalculator
  {
    public ParallelProgressCalculator(IManagerWorker worker) : base(worker)
    {
    }

    /// <summary>
    /// Parallel workers finish together with the slowest one, so remaining time is the maximum, not
    /// the sum.
    /// </summary>
    protected override double CalculateProgress(IProgress currentProgress, out System.TimeSpan remaingingTime)
    {
      remaingingTime = ProgressHelper.CalculateRemainingDurationMaximum(Workers.Select(e => e.ProgressCalculator));

      return ProgressHelper.CalculateProgress(Workers.Select(e => e.ProgressCalculator));
    }
  }
}
