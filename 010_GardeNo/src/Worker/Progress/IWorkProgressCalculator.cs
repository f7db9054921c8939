/*
 * Adds counted work to the progress calculator. A settable or incrementally added total is paired
 * with a current amount advanced by Worked, and there is a typical duration per unit of work. It
 * also creates progress monitors and attaches operation statistics to one or more work task ids.
 */
namespace GardeNo.Worker.Progress
{
    using System; // TimeSpan
    using GardeNo.Progress; // IWorkTaskRecorder, IProgressMonitor
    using GardeNo.Worker.Statistics; // OperationStatisticsTO

    public interface IWorkProgressCalculator : IProgressCalculator, IProgressReportable,
         IWorkTaskRecorder
    {
        void RegisterWorkTaskOperationStatistics(OperationStatisticsTO operationStatistics,
            params String[] workTaskIds);

        Int64 TotalWork { get; set; }
        TimeSpan TypicalDurationPerWork { get; set; }

        Int64 CurrentWork { get; }

        void AddTotalWork(long totalWork);
        void Worked(long work);
        /// <summary>
        /// work defaults to -1 when the caller gives no amount.
        /// </summary>
        IProgressMonitor CreateProgressMonitor(long work = -1);
    }
}
