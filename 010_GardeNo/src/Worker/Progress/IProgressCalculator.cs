/*
 * Extends IProgressReportable for calculators bound to one worker. They record time intervals per
 * WorkerState, keep a typical duration, can point to a dependent reportable, write progress into a
 * WorkerStatus, and can be cleared.
 */
using System;
using GardeNo.Progress;

namespace GardeNo.Worker.Progress
{
    public interface IProgressCalculator : IProgressReportable
    {
        IWorker Worker { get; }
        DateTime CurrentStateStartTime { get; }
        TimeSpan TypicalDuration { get; set; }
        IProgressReportable DependentProgressReportable { get; set; }
        void Clear();
        void RecordInterval(WorkerState state);
        void QueryWorkerProgress(WorkerStatus workerStatus);
    }
}
