/*
 * Session contract for a running worker that exposes its state and progress and lets a caller
 * pause, resume, query or abort it.
 */
using GardeNo.Worker;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Service;

public interface IWorkerSession : ISession {
    WorkerState WorkerState { get; }

    IProgress Progress { get; }

    void PauseExecution(string stopReason);

    void ResumeExecution();

    WorkerStatus QueryWorkerStatus();

    bool CancelEnabled { get; }

    void Abort(string abortReason);
}
