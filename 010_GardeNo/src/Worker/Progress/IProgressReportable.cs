/*
 * Smallest progress contract: a current WorkerState paired with its IProgress.
 */
namespace GardeNo.Worker.Progress
{
    public interface IProgressReportable
    {
        WorkerState WorkerState { get; }
        IProgress Progress { get; }
    }
}
